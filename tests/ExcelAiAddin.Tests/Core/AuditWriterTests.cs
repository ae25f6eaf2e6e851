/*
 * Tests PiaAuditLogWriter, which appends audit events as NDJSON lines and renders an HTML page per
 * submission, with keys, bearer tokens and private addresses masked in both. It also tests
 * ModelStreamDiagnostics, whose disposable BeginCapture scopes route published events to a sink
 * with the endpoint and data masked, and restores the outer sink on disposal. Finally it checks
 * how PiaBusinessSummaryFormatter flattens nested values into one line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExcelAiAddin.Tests.Core
{
    public sealed class AuditWriterTests : IDisposable
    {
        private const string Secret = "sk-live-secret";
        private readonly TempFolder _temp = new TempFolder();

        public void Dispose()
        {
            _temp.Dispose();
        }

        [Fact]
        public void WriterAppendsNdjsonLinesAndRendersHtmlWithoutSecrets()
        {
            // The submission id "sub/1" is stored as "sub_1".
            var writer = new PiaAuditLogWriter("sub/1", _temp.Path);
            // The secret appears twice, as api_key and in the Authorization header, and a private
            // 10.x address is the endpoint.
            var payload = "{\"model\":\"glm-5.1\",\"api_key\":\"" + Secret + "\",\"headers\":{\"Authorization\":\"Bearer " + Secret + "\"},"
                + "\"messages\":[{\"role\":\"user\",\"content\":\"sum sales\"}]}";
            writer.Append(new PiaAuditEvent
            {
                EventType = "ai_request",
                Request = new PiaAuditRequestSnapshot { Prompt = "【用户提示词】sum sales by region", HttpEndpoint = "http://10.20.30.40:8080/v1/chat/completions", HttpPayloadJson = payload }
            });
            // The closing event's summary is given the path of the HTML page.
            writer.Append(new PiaAuditEvent { EventType = "flow_end", Status = "success", Summary = new PiaAuditSubmissionSummary { FinalStatus = "finished-ok" } });

            Assert.Equal("sub_1", writer.SubmissionId);
            var lines = File.ReadAllLines(writer.NdjsonPath);
            Assert.Equal(2, lines.Length);
            var first = JObject.Parse(lines[0]);
            var last = JObject.Parse(lines[1]);
            // The first event is numbered S001.
            Assert.Equal("S001", (string)first["stepId"]);
            Assert.Equal("【用户提示词】sum sales by region", (string)first["request"]["prompt"]);
            Assert.Equal(writer.HtmlPath, (string)last["summary"]["auditHtmlPath"]);

            var html = File.ReadAllText(writer.HtmlPath);
            Assert.Contains("finished-ok", html);
            Assert.Contains("***REDACTED***", html);
            // Neither the NDJSON lines nor the HTML may hold the secret or the private address.
            foreach (var text in new[] { string.Join("\n", lines), html })
            {
                Assert.DoesNotContain(Secret, text);
                Assert.DoesNotContain("10.20.30.40", text);
            }
        }

        [Fact]
        public void RedactionMasksPrivateEndpointsButKeepsLoopbackAndPlainWords()
        {
            var writer = new PiaAuditLogWriter("sub2", _temp.Path);
            writer.Append(new PiaAuditEvent
            {
                EventType = "ai_error",
                Message = "connect 192.168.1.5:443 failed; stand-in at http://127.0.0.2:5100/v1",
                Response = new PiaAuditResponseSnapshot { UsageJson = "{\"usage\":{\"total_tokens\":12},\"password\":{\"nested\":1}}" }
            });

            var line = File.ReadAllText(writer.NdjsonPath);
            Assert.Contains("[redacted-endpoint]", line);
            Assert.DoesNotContain("192.168.1.5", line);
            Assert.Contains("http://127.0.0.2:5100/v1", line);
            Assert.Contains("total_tokens", line);
            Assert.DoesNotContain("nested", line);
        }

        [Fact]
        public void CapturedStreamEventsAreSanitizedAndStopAtTheEndOfTheCapture()
        {
            var events = new List<ModelStreamDiagnosticEvent>();
            var request = new ChatTaskRequest
            {
                TaskId = "t1",
                ModelConfig = new AIModelConfig { ProviderName = "ChatGLM", Model = "glm-5.1", BaseUrl = "https://api.example.test/v4?key=abc123", ApiKey = Secret }
            };

            // Only events published while the capture scope is open reach the sink; "after" is
            // published once it is disposed and is not recorded.
            using (ModelStreamDiagnostics.BeginCapture(events.Add))
            {
                Assert.True(ModelStreamDiagnostics.IsCaptureEnabled);
                ModelStreamDiagnostics.Publish("request", request, data: "{\"api_key\":\"" + Secret + "\"} Authorization: Bearer " + Secret);
            }
            ModelStreamDiagnostics.Publish("after", request);

            Assert.False(ModelStreamDiagnostics.IsCaptureEnabled);
            var evt = Assert.Single(events);
            Assert.Equal("t1", evt.TaskId);
            // The key value in the endpoint query is masked to ***, and so are api_key and the
            // bearer token in the data.
            Assert.Equal("https://api.example.test/v4?key=***", evt.Endpoint);
            Assert.DoesNotContain(Secret, evt.Data);
            Assert.Contains("Authorization: Bearer ***", evt.Data);
        }

        [Fact]
        public void NestedCapturesRestoreTheOuterSinkAndSinkErrorsStayInside()
        {
            var outer = new List<string>();
            using (ModelStreamDiagnostics.BeginCapture(e => outer.Add(e.EventType)))
            {
                // A sink that throws does not make Publish throw, and its event does not reach the
                // outer sink.
                using (ModelStreamDiagnostics.BeginCapture(e => throw new InvalidOperationException("sink failed")))
                {
                    ModelStreamDiagnostics.Publish("inner", null);
                }

                // Under a null capture, the event still reaches the outer sink, so only "outer" is
                // recorded.
                using (ModelStreamDiagnostics.BeginCapture(null))
                {
                    ModelStreamDiagnostics.Publish("outer", null);
                }
            }

            Assert.Equal(new[] { "outer" }, outer);
        }

        [Fact]
        public void SummaryFormatterFlattensNestedValuesIntoOneLine()
        {
            var value = JObject.Parse("{\"sheet\":\"汇总\",\"rows\":3,\"total\":2.50,\"empty\":\"  \",\"tags\":[\"a\",null,\"b\"]}");

            // Object entries are joined with a full-width semicolon, 2.50 prints as 2.5, and a
            // whitespace-only value is dropped. Array items are joined with the same separator,
            // with nulls skipped.
            Assert.Equal("sheet: 汇总；rows: 3；total: 2.5；tags: a；b", PiaBusinessSummaryFormatter.FormatValue(value));
        }

        [Fact]
        public void SummaryFormatterHandlesBytesDatesDictionariesAndDepth()
        {
            // Eight nested arrays around a leaf format to an empty string.
            object deep = "leaf";
            for (var i = 0; i < 8; i++)
            {
                deep = new[] { deep };
            }

            Assert.Equal("Binary data 3 bytes", PiaBusinessSummaryFormatter.FormatValue(new byte[3]));
            Assert.Equal("2024-01-02 03:04:05", PiaBusinessSummaryFormatter.FormatValue(new DateTime(2024, 1, 2, 3, 4, 5)));
            // Doubles are rounded to four decimals (1.23456 gives 1.2346), and a blank key or a
            // null value is dropped.
            Assert.Equal("a: 1.2346", PiaBusinessSummaryFormatter.FormatValue(new Dictionary<string, object> { ["a"] = 1.23456, [" "] = "x", ["b"] = null }));
            Assert.Equal(string.Empty, PiaBusinessSummaryFormatter.FormatValue(deep));
        }
    }
}
