/*
 * Records one submission's audit trail as two files in a per-day folder: an NDJSON stream with one
 * JSON object per event, and an HTML report that is rebuilt in full after every event. Append
 * fills each event's blank fields from the writer's defaults, keeps the event in an in-memory
 * list, appends its redacted JSON line, then passes the whole list to the static RenderHtml.
 * RenderHtml builds summary and statistics grids, a timeline of key events and a detail block per
 * event, then the full event list as JSON. Text reaching either file goes through key-based JSON
 * redaction, RedactPlainText, or both; the HTML also encodes every value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ExcelAiAddin.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ExcelAiAddin.Core.Services
{
    /// <summary>
    /// PIA single-submit audit writer.
    ///
    /// Writes two artifacts per submit:
    ///   1. &lt;submit_id&gt;.ndjson   — incremental, lossless, JSON-per-line stream (full prompt text).
    ///   2. &lt;submit_id&gt;.html     — re-rendered after each step, big data behind &lt;details&gt;.
    ///
    /// Appends are serialized with a lock, so one instance can be shared across threads.
    /// </summary>
    public sealed class PiaAuditLogWriter
    {
        /// <summary>
        /// Stamped into any appended event whose SchemaVersion is blank; a caller-supplied value is
        /// kept.
        /// </summary>
        public const string SchemaVersion = "pia-audit-v1";

        /// <summary>
        /// Trimmed defaults from the constructor, copied into events whose Host, Engine or
        /// GenerationMode is blank.
        /// </summary>
        private readonly string _host;
        private readonly string _engine;
        private readonly string _generationMode;
        /// <summary>
        /// Counter behind the generated "S001"-style step ids. It is advanced only inside Append
        /// under _sync, and only for events that arrive without a StepId.
        /// </summary>
        private int _stepSerial;

        // Serialization is cheap for a single submit (tens of events); keeping the whole
        // history in memory lets RenderHtml re-emit the complete page on every Append
        // without re-reading the file.
        private readonly object _sync = new object();
        /// <summary>
        /// Holds the same objects callers passed to Append, after their defaults were filled in. It
        /// is read and changed only under _sync.
        /// </summary>
        private readonly List<PiaAuditEvent> _events = new List<PiaAuditEvent>();

        /// <summary>
        /// Fixes the submission id and both file paths for the writer's lifetime. It also creates
        /// the day folder, so an unwritable root fails here rather than on the first Append.
        /// Neither file exists until the first Append.
        /// </summary>
        public PiaAuditLogWriter(string submissionId, string auditRoot = null, string host = "office", string engine = "office_pia_csharp", string generationMode = "office_pia_csharp_class")
        {
            _host = NormalizeAuditValue(host, "office");
            _engine = NormalizeAuditValue(engine, "office_pia_csharp");
            _generationMode = NormalizeAuditValue(generationMode, "office_pia_csharp_class");

            // A blank id becomes "submit_" plus a 32-digit hex GUID. Otherwise the trimmed id is
            // used, with each invalid file-name character replaced by '_', so "a/b" becomes "a_b".
            SubmissionId = SanitizeFileName(string.IsNullOrWhiteSpace(submissionId)
                ? "submit_" + Guid.NewGuid().ToString("N")
                : submissionId.Trim());

            var root = string.IsNullOrWhiteSpace(auditRoot)
                ? ResolveDefaultAuditRoot()
                : auditRoot;
            // Local date at construction time. A writer that lives past midnight keeps writing
            // into the folder of the day it was created.
            var folder = DateTime.Now.ToString("yyyyMMdd");

            DirectoryPath = Path.Combine(root, folder);
            // Creates missing parent folders as well and does nothing if the folder already
            // exists.
            Directory.CreateDirectory(DirectoryPath);

            // Both files share the sanitized id as their base name, so the NDJSON and HTML of one
            // submission sit side by side.
            NdjsonPath = Path.Combine(DirectoryPath, SubmissionId + ".ndjson");
            HtmlPath = Path.Combine(DirectoryPath, SubmissionId + ".html");
        }

        public string SubmissionId { get; }
        public string DirectoryPath { get; }
        public string NdjsonPath { get; }
        public string HtmlPath { get; }

        /// <summary>
        /// Append an event. Safe to call multiple times per submit. Each call:
        ///   - fills defaults (SchemaVersion / Host / Engine / GenerationMode / SubmissionId / TimestampLocal / StepId)
        ///   - writes one line to NDJSON
        ///   - re-renders the HTML (full rewrite, small file)
        /// </summary>
        public void Append(PiaAuditEvent auditEvent)
        {
            // A null event is dropped silently: nothing is written and no step serial is used.
            if (auditEvent == null)
            {
                return;
            }

            // Holding the lock across the file writes keeps the NDJSON line order the same as
            // _events. It also stops two threads from rewriting the HTML at the same time.
            lock (_sync)
            {
                if (string.IsNullOrWhiteSpace(auditEvent.SchemaVersion))
                {
                    auditEvent.SchemaVersion = SchemaVersion;
                }

                // These three assignments change the caller's event object, not a copy. Blank
                // values fall back to the writer's defaults, and other values are stored trimmed.
                auditEvent.Host = string.IsNullOrWhiteSpace(auditEvent.Host) ? _host : auditEvent.Host.Trim();
                auditEvent.Engine = string.IsNullOrWhiteSpace(auditEvent.Engine) ? _engine : auditEvent.Engine.Trim();
                auditEvent.GenerationMode = string.IsNullOrWhiteSpace(auditEvent.GenerationMode) ? _generationMode : auditEvent.GenerationMode.Trim();
                // Always overwritten, so every event in both files carries this writer's id
                // whatever the caller set.
                auditEvent.SubmissionId = SubmissionId;
                if (string.IsNullOrWhiteSpace(auditEvent.TimestampLocal))
                {
                    // Local time with milliseconds, in the form year-month-day
                    // hours:minutes:seconds.fff. It is set only when the caller left it blank.
                    auditEvent.TimestampLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                if (string.IsNullOrWhiteSpace(auditEvent.StepId))
                {
                    // Generated ids run S001, S002 and so on. "000" is only a minimum width, so
                    // the 1000th becomes S1000. Events with their own StepId do not use up a
                    // number.
                    auditEvent.StepId = "S" + (++_stepSerial).ToString("000");
                }

                // Runs before serialization so the NDJSON line and the HTML summary both show
                // where the audit files live.
                AttachPaths(auditEvent);

                // The event is buffered before either write. If a write throws, the event stays in
                // the list and shows up in the next HTML render.
                _events.Add(auditEvent);

                // Formatting.None keeps each event on one line; newlines inside strings are
                // escaped by the serializer, so the file stays one JSON object per line.
                var ndjsonLine = SerializeRedactedJson(auditEvent, Formatting.None);
                File.AppendAllText(NdjsonPath, ndjsonLine + Environment.NewLine, Encoding.UTF8);

                // Rebuilds the whole page from every buffered event and replaces the file, so the
                // HTML always shows the full history up to this event.
                var html = RenderHtml(_events);
                File.WriteAllText(HtmlPath, html, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Full HTML snapshot built from the given event list; the writer
        /// calls it with its own buffered events.
        /// </summary>
        public static string RenderHtml(IEnumerable<PiaAuditEvent> events)
        {
            // A null sequence or null items give a page with empty sections rather than an
            // exception.
            var list = (events ?? Enumerable.Empty<PiaAuditEvent>()).Where(x => x != null).ToList();
            var first = list.FirstOrDefault();
            // Summary source: the last "flow_end" event (case-insensitive), then the first event's
            // summary, then an empty summary whose fields show as "-". Host, engine and mode are
            // always read from the first event.
            var last = list.LastOrDefault(x => string.Equals(x.EventType, "flow_end", StringComparison.OrdinalIgnoreCase));
            var summary = last?.Summary ?? first?.Summary ?? new PiaAuditSubmissionSummary();
            // Counts are taken over the same filtered list shown on the page.
            var stats = BuildStats(list);

            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html>");
            sb.AppendLine("<html lang=\"zh-CN\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"utf-8\" />");
            sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
            // The id is HTML-encoded, here and everywhere else, so text from events cannot inject
            // markup.
            sb.AppendLine("<title>PIA Audit " + HtmlEncode(first?.SubmissionId ?? "unknown") + "</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:Segoe UI,Microsoft YaHei,Arial,sans-serif;margin:0;background:#f6f7f9;color:#1f2328;line-height:1.45}");
            sb.AppendLine("header{background:#20242b;color:#fff;padding:18px 24px}main{max-width:1280px;margin:0 auto;padding:18px 20px 36px}");
            sb.AppendLine("h1{font-size:20px;margin:0 0 8px}h2{font-size:16px;margin:24px 0 10px}h3{font-size:14px;margin:14px 0 8px}");
            sb.AppendLine(".muted,.k{color:#656d76}.grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(210px,1fr));gap:8px}.kv,.event,.why{background:#fff;border:1px solid #d8dee4;border-radius:6px;padding:10px 12px}.k{font-size:12px}.v{font-weight:600;word-break:break-word}");
            sb.AppendLine(".event{margin:10px 0}.eventHead{display:flex;gap:8px;align-items:center;flex-wrap:wrap;margin-bottom:6px}.badge{font-size:12px;border-radius:999px;padding:2px 8px;background:#eaeef2;color:#24292f}.success{background:#dafbe1}.error{background:#ffebe9}.warning{background:#fff8c5}.info{background:#ddf4ff}");
            sb.AppendLine(".timeline{display:grid;gap:8px}.why{display:grid;grid-template-columns:76px 150px 1fr;gap:8px;align-items:start}.why strong{font-size:13px}.why .reason{word-break:break-word}");
            sb.AppendLine("details{margin-top:8px}summary{cursor:pointer;color:#0969da;font-weight:600}.section{margin:8px 0}.sectionTitle{font-size:12px;font-weight:700;color:#57606a;margin:8px 0 4px}");
            sb.AppendLine("pre{white-space:pre-wrap;word-break:break-word;background:#f6f8fa;border:1px solid #d8dee4;border-radius:6px;padding:10px;overflow:auto;max-height:520px}.code{background:#0f1720;color:#dbeafe;border-color:#243244}.danger{color:#cf222e}.ok{color:#116329}");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<header>");
            sb.AppendLine("<h1>PIA 全链路审计日志</h1>");
            sb.AppendLine("<div>" + HtmlEncode(first?.SubmissionId ?? string.Empty) + "</div>");
            sb.AppendLine("</header>");
            sb.AppendLine("<main>");

            sb.AppendLine("<h2>提交摘要</h2>");
            sb.AppendLine("<section class=\"grid\">");
            AddKv(sb, "最终状态", summary.FinalStatus);
            AddKv(sb, "宿主", first?.Host);
            AddKv(sb, "执行引擎", first?.Engine);
            AddKv(sb, "生成模式", first?.GenerationMode);
            AddKv(sb, "模型", summary.ModelDisplayName);
            // Formatted with two decimals in the current culture, so 0.7 shows as "0.70".
            AddKv(sb, "温度", summary.Temperature.ToString("0.00"));
            AddKv(sb, "思考模式", summary.ThinkingEnabled ? "开启" : "关闭");
            // Zero or negative limits become an empty string, which AddKv shows as "-". Positive
            // values carry a unit suffix.
            AddKv(sb, "自动思考阈值", summary.AutoThinkingFailureThreshold > 0 ? summary.AutoThinkingFailureThreshold + " 次" : string.Empty);
            AddKv(sb, "AI 超时", summary.AiApiTimeoutSeconds > 0 ? summary.AiApiTimeoutSeconds + " 秒" : string.Empty);
            AddKv(sb, "编译/执行超时", summary.RunTimeoutSeconds > 0 ? summary.RunTimeoutSeconds + " 秒" : string.Empty);
            AddKv(sb, "提交后自动执行", summary.AutoRunEnabled ? "开启" : "关闭");
            AddKv(sb, "自动编译修正上限", summary.AutoCompileMaxAttempts > 0 ? summary.AutoCompileMaxAttempts + " 次" : string.Empty);
            AddKv(sb, "运行修正上限", summary.AutoRunRepairMaxAttempts > 0 ? summary.AutoRunRepairMaxAttempts + " 次" : string.Empty);
            AddKv(sb, "Auto backup", summary.AutoBackupEnabled ? "on" : "off");
            AddKv(sb, "Latest backup", summary.LatestBackupPath);
            AddKv(sb, "NDJSON", summary.AuditNdjsonPath);
            AddKv(sb, "HTML", summary.AuditHtmlPath);
            sb.AppendLine("</section>");

            sb.AppendLine("<h2>执行统计</h2>");
            sb.AppendLine("<section class=\"grid\">");
            // Figures from BuildStats; see its comment for what each counter includes.
            AddKv(sb, "AI 请求", stats.AiRequestCount.ToString());
            AddKv(sb, "AI 返回", stats.AiResponseCount.ToString());
            AddKv(sb, "AI 错误", stats.AiErrorCount.ToString());
            AddKv(sb, "Provider fallback", stats.ProviderFallbackCount.ToString());
            AddKv(sb, "Reasoning fallback", stats.ThinkingFallbackCount.ToString());
            AddKv(sb, "编译次数", stats.CompileCount.ToString());
            AddKv(sb, "编译成功", stats.CompileSuccessCount.ToString());
            // Shown as "failures / timeouts". One compile that timed out with Success false is
            // counted in both numbers.
            AddKv(sb, "编译失败/超时", stats.CompileFailureCount + " / " + stats.CompileTimeoutCount);
            AddKv(sb, "运行次数", stats.RunCount.ToString());
            AddKv(sb, "运行失败/超时", stats.RunFailureCount + " / " + stats.RunTimeoutCount);
            AddKv(sb, "修正决策", stats.RepairDecisionCount.ToString());
            AddKv(sb, "运行修正", stats.RuntimeRepairCount.ToString());
            sb.AppendLine("</section>");

            // Short per-step explanations go first, above the full event details.
            AppendWhyTimeline(sb, list);

            sb.AppendLine("<h2>事件详情</h2>");
            // Every event gets a detail block, not only the timeline types.
            foreach (var item in list)
            {
                AppendEvent(sb, item);
            }

            sb.AppendLine("<h2>原文区</h2>");
            // The JSON is already key-redacted by SerializeRedactedJson, and AppendPre applies
            // RedactPlainText again. The block is collapsed by default.
            AppendDetails(sb, "完整事件 JSON", SerializeRedactedJson(list, Formatting.Indented));

            sb.AppendLine("</main>");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Lists only the event types accepted by IsImportantTimelineEvent, in buffer order, one
        /// row each with step id, type badge and DescribeReason text.
        /// </summary>
        private static void AppendWhyTimeline(StringBuilder sb, IReadOnlyCollection<PiaAuditEvent> events)
        {
            sb.AppendLine("<h2>为什么会多次修正/编译</h2>");
            sb.AppendLine("<section class=\"timeline\">");
            foreach (var item in events.Where(IsImportantTimelineEvent))
            {
                var reason = DescribeReason(item);
                sb.AppendLine("<div class=\"why\">");
                sb.AppendLine("<strong>" + HtmlEncode(item.StepId) + "</strong>");
                // NormalizeStatus limits the badge class to success, error, warning or info,
                // matching the stylesheet rules.
                sb.AppendLine("<span><span class=\"badge " + HtmlEncode(NormalizeStatus(item.Status)) + "\">" + HtmlEncode(item.EventType) + "</span></span>");
                sb.AppendLine("<div class=\"reason\">" + HtmlEncode(RedactPlainText(reason)) + "</div>");
                sb.AppendLine("</div>");
            }
            sb.AppendLine("</section>");
        }

        /// <summary>
        /// Header badges come first, then the message, then one block per non-null snapshot in a
        /// fixed order. Each Append... helper returns early on null, so an event may show none of
        /// them.
        /// </summary>
        private static void AppendEvent(StringBuilder sb, PiaAuditEvent item)
        {
            var status = NormalizeStatus(item.Status);
            sb.AppendLine("<section class=\"event\">");
            sb.AppendLine("<div class=\"eventHead\">");
            sb.AppendLine("<strong>" + HtmlEncode(item.StepId) + "</strong>");
            sb.AppendLine("<span class=\"badge " + HtmlEncode(status) + "\">" + HtmlEncode(item.EventType) + "</span>");
            if (!string.IsNullOrWhiteSpace(item.Stage))
            {
                sb.AppendLine("<span class=\"badge\">" + HtmlEncode(item.Stage) + "</span>");
            }
            // Zero or negative attempt numbers are not shown.
            if (item.AttemptInFlow > 0)
            {
                sb.AppendLine("<span class=\"badge\">attempt " + item.AttemptInFlow + "</span>");
            }
            sb.AppendLine("<span class=\"k\">" + HtmlEncode(item.TimestampLocal) + "</span>");
            sb.AppendLine("</div>");

            if (!string.IsNullOrWhiteSpace(item.Message))
            {
                sb.AppendLine("<div>" + HtmlEncode(RedactPlainText(item.Message)) + "</div>");
            }

            AppendModelDetails(sb, item.Model);
            AppendRequestDetails(sb, item.Request);
            AppendResponseDetails(sb, item.Response);
            AppendCompileDetails(sb, item.Compile);
            AppendBackupDetails(sb, item.Backup);
            AppendRunDetails(sb, item.Run);

            if (!string.IsNullOrWhiteSpace(item.Exception))
            {
                // Exception text goes into a collapsed block; AppendPre redacts and encodes it.
                AppendDetails(sb, "异常", item.Exception);
            }

            sb.AppendLine("</section>");
        }

        /// <summary>
        /// Collapsed by default, unlike the request, response, compile, run and backup blocks,
        /// which open expanded.
        /// </summary>
        private static void AppendModelDetails(StringBuilder sb, PiaAuditModelSnapshot model)
        {
            if (model == null)
            {
                return;
            }

            BeginDetails(sb, "模型参数");
            sb.AppendLine("<section class=\"grid\">");
            AddKv(sb, "Provider", model.ProviderName);
            AddKv(sb, "ProviderType", model.ProviderType);
            AddKv(sb, "Model", model.Model);
            // A null temperature shows as "-", not as zero.
            AddKv(sb, "Temperature", model.Temperature.HasValue ? model.Temperature.Value.ToString("0.00") : string.Empty);
            AddKv(sb, "Thinking", model.EnableThinking ? "开启" : "关闭");
            AddKv(sb, "ThinkingEffort", model.ThinkingEffort);
            AddKv(sb, "ThinkingTrigger", model.ThinkingTrigger);
            sb.AppendLine("</section>");
            EndDetails(sb);
        }

        /// <summary>
        /// Shows the task id and endpoint, then the prompt split into titled sections, then the
        /// context JSON and both HTTP payloads.
        /// </summary>
        private static void AppendRequestDetails(StringBuilder sb, PiaAuditRequestSnapshot request)
        {
            if (request == null)
            {
                return;
            }

            BeginDetails(sb, "AI 请求 / 提交给模型的内容", true);
            sb.AppendLine("<section class=\"grid\">");
            AddKv(sb, "TaskId", request.TaskId);
            AddKv(sb, "HTTP Endpoint", request.HttpEndpoint);
            sb.AppendLine("</section>");

            // Splitting on the known markers lets each part of a long prompt be read under its own
            // heading.
            AppendPromptSections(sb, request.Prompt);

            AppendJsonBlock(sb, "WorkbookContext / metadata / sample rows", request.ContextJson);
            // Both the initial payload and the final payload are shown when present, each in its
            // own collapsed block.
            AppendHttpPayload(sb, "HTTP payload", request.HttpPayloadJson);
            AppendHttpPayload(sb, "Final HTTP payload", request.FinalHttpPayloadJson);
            EndDetails(sb);
        }

        /// <summary>
        /// Shows response metrics, then the generated code, explanation, usage JSON, raw response
        /// and error body. Empty pieces are skipped.
        /// </summary>
        private static void AppendResponseDetails(StringBuilder sb, PiaAuditResponseSnapshot response)
        {
            if (response == null)
            {
                return;
            }

            BeginDetails(sb, "AI 返回 / 生成结果", true);
            sb.AppendLine("<section class=\"grid\">");
            // A missing HTTP status shows as "-"; elapsed time shows only when positive.
            AddKv(sb, "HTTP Status", response.HttpStatusCode.HasValue ? response.HttpStatusCode.Value.ToString() : string.Empty);
            AddKv(sb, "Elapsed", response.ElapsedMilliseconds > 0 ? response.ElapsedMilliseconds + " ms" : string.Empty);
            AddKv(sb, "FallbackCount", response.FallbackCount.ToString());
            AddKv(sb, "ThinkingFallback", response.ThinkingFallbackTriggered ? "是" : "否");
            sb.AppendLine("</section>");

            // Rendered in the dark code style. Like other text, it passes through RedactPlainText
            // before encoding.
            AppendCodeBlock(sb, "生成的 C# 源码 / Output", response.Output);
            AppendTextBlock(sb, "Explanation", response.Explanation);
            AppendJsonBlock(sb, "Usage JSON", response.UsageJson);
            AppendJsonBlock(sb, "Raw response", response.RawResponse);
            AppendTextBlock(sb, "Error response body", response.ErrorResponseBody);
            EndDetails(sb);
        }

        /// <summary>
        /// The hash, flags and timing sit in a grid, followed by the diagnostics and the full
        /// compiled source.
        /// </summary>
        private static void AppendCompileDetails(StringBuilder sb, PiaAuditCompileSnapshot compile)
        {
            if (compile == null)
            {
                return;
            }

            BeginDetails(sb, "编译结果", true);
            sb.AppendLine("<section class=\"grid\">");
            AddKv(sb, "Source SHA256", compile.SourceSha256);
            AddKv(sb, "Success", compile.Success ? "是" : "否");
            AddKv(sb, "TimedOut", compile.TimedOut ? "是" : "否");
            AddKv(sb, "Elapsed", compile.ElapsedMilliseconds > 0 ? compile.ElapsedMilliseconds + " ms" : string.Empty);
            sb.AppendLine("</section>");
            AppendTextBlock(sb, "编译诊断", compile.Diagnostics);
            AppendCodeBlock(sb, "参与编译的完整源码", compile.Source);
            EndDetails(sb);
        }

        /// <summary>
        /// The return value goes through AppendJsonBlock, so JSON values are key-redacted and
        /// pretty-printed while other text passes through RedactPlainText.
        /// </summary>
        private static void AppendRunDetails(StringBuilder sb, PiaAuditRunSnapshot run)
        {
            if (run == null)
            {
                return;
            }

            BeginDetails(sb, "运行结果", true);
            sb.AppendLine("<section class=\"grid\">");
            AddKv(sb, "Success", run.Success ? "是" : "否");
            AddKv(sb, "TimedOut", run.TimedOut ? "是" : "否");
            AddKv(sb, "Elapsed", run.ElapsedMilliseconds > 0 ? run.ElapsedMilliseconds + " ms" : string.Empty);
            sb.AppendLine("</section>");
            AppendJsonBlock(sb, "Return value JSON", run.ReturnValueJson);
            AppendTextBlock(sb, "运行异常 / 堆栈", run.Exception);
            EndDetails(sb);
        }

        /// <summary>
        /// The two path fields are written after the grid closes, so they render as separate
        /// key/value boxes below it.
        /// </summary>
        private static void AppendBackupDetails(StringBuilder sb, PiaAuditBackupSnapshot backup)
        {
            if (backup == null)
            {
                return;
            }

            BeginDetails(sb, "Workbook backup", true);
            sb.AppendLine("<section class=\"grid\">");
            AddKv(sb, "Enabled", backup.Enabled ? "yes" : "no");
            AddKv(sb, "Success", backup.Success ? "yes" : "no");
            AddKv(sb, "BackupId", backup.BackupId);
            AddKv(sb, "Workbook", backup.WorkbookName);
            AddKv(sb, "Elapsed", backup.ElapsedMilliseconds > 0 ? backup.ElapsedMilliseconds + " ms" : string.Empty);
            sb.AppendLine("</section>");
            AddKv(sb, "Workbook path", backup.WorkbookFullName);
            AddKv(sb, "Snapshot path", backup.SnapshotPath);
            AppendTextBlock(sb, "Reason", backup.Reason);
            EndDetails(sb);
        }

        /// <summary>
        /// Blank prompts add nothing. Otherwise each non-empty section becomes one titled text
        /// block.
        /// </summary>
        private static void AppendPromptSections(StringBuilder sb, string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return;
            }

            foreach (var section in SplitPromptSections(prompt))
            {
                AppendTextBlock(sb, section.Title, section.Content);
            }
        }

        /// <summary>
        /// Splits the prompt at every occurrence of the bracketed markers. For "intro【用户提示词】A【约束】B"
        /// it returns a leading-text section "intro", then "用户提示词" with "A" and "约束" with "B". With
        /// no marker found, the whole prompt becomes one section titled "Prompt".
        /// </summary>
        private static IReadOnlyList<PromptSection> SplitPromptSections(string prompt)
        {
            var markers = new[]
            {
                "【系统提示词】",
                "【用户提示词】",
                "【当前源码】",
                "【编译错误】",
                "【运行异常】",
                "【修正要求】",
                "【上下文】",
                "【约束】"
            };

            var hits = new List<PromptMarker>();
            // Each marker is searched for on its own, so the hits list is unordered until the sort
            // below.
            foreach (var marker in markers)
            {
                var index = prompt.IndexOf(marker, StringComparison.Ordinal);
                while (index >= 0)
                {
                    hits.Add(new PromptMarker(index, marker));
                    // The search restarts after the match, so repeated markers each give their own
                    // section.
                    index = prompt.IndexOf(marker, index + marker.Length, StringComparison.Ordinal);
                }
            }

            // Sorting by position makes each section run from one marker to the next, whatever
            // order the markers were found in.
            hits = hits.OrderBy(x => x.Index).ToList();
            if (hits.Count == 0)
            {
                return new[] { new PromptSection("Prompt", prompt) };
            }

            var sections = new List<PromptSection>();
            // Text before the first marker is kept under its own title instead of being lost.
            if (hits[0].Index > 0)
            {
                sections.Add(new PromptSection("Prompt 前置内容", prompt.Substring(0, hits[0].Index).Trim()));
            }

            for (var i = 0; i < hits.Count; i++)
            {
                // Content starts after the marker text and ends at the next marker or the end of
                // the prompt. Math.Max keeps the length from going negative.
                var start = hits[i].Index + hits[i].Marker.Length;
                var end = i + 1 < hits.Count ? hits[i + 1].Index : prompt.Length;
                var content = prompt.Substring(start, Math.Max(0, end - start)).Trim();
                // The title is the marker with its bracket characters trimmed.
                sections.Add(new PromptSection(hits[i].Marker.Trim('【', '】'), content));
            }

            // Markers with nothing but whitespace after them, such as two markers in a row, are
            // dropped here.
            return sections.Where(x => !string.IsNullOrWhiteSpace(x.Content)).ToList();
        }

        /// <summary>
        /// When the payload parses, the block shows the key-redacted JSON and then each message
        /// pulled out as readable text. Otherwise it shows the raw text through RedactPlainText.
        /// </summary>
        private static void AppendHttpPayload(StringBuilder sb, string title, string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            BeginDetails(sb, title);
            if (TryParseJson(json, out var token))
            {
                // Redaction works on a deep clone, so the token used by AppendHttpMessages below
                // keeps its original values.
                var redacted = RedactSensitiveValues(token);
                AppendPre(sb, redacted.ToString(Formatting.Indented));
                // Message text is read from the parsed token, not the redacted clone. Its only
                // filtering is the RedactPlainText step inside AppendTextBlock.
                AppendHttpMessages(sb, token);
            }
            else
            {
                AppendPre(sb, RedactPlainText(json));
            }
            EndDetails(sb);
        }

        /// <summary>
        /// Handles two payload shapes: a top-level "messages" array of role/content objects, and a
        /// top-level "contents" array with "parts" plus an optional "generationConfig". A payload
        /// with both gets both renderings.
        /// </summary>
        private static void AppendHttpMessages(StringBuilder sb, JToken token)
        {
            var messages = token.SelectToken("messages") as JArray;
            if (messages != null)
            {
                for (var i = 0; i < messages.Count; i++)
                {
                    var message = messages[i] as JObject;
                    // Non-object entries in "messages" are skipped, but the index in the titles
                    // still counts them.
                    if (message == null)
                    {
                        continue;
                    }

                    // A message without a "role" is titled "message".
                    var role = message.Value<string>("role") ?? "message";
                    var content = ExtractMessageContent(message["content"]);
                    AppendTextBlock(sb, "HTTP message[" + i + "] / " + role, content);
                }
            }

            var contents = token.SelectToken("contents") as JArray;
            if (contents != null)
            {
                for (var i = 0; i < contents.Count; i++)
                {
                    var content = ExtractGeminiContent(contents[i]);
                    AppendTextBlock(sb, "Gemini content[" + i + "]", content);
                }
            }

            // Shown compact, then pretty-printed again by AppendJsonBlock after key redaction.
            var generationConfig = token.SelectToken("generationConfig");
            if (generationConfig != null)
            {
                AppendJsonBlock(sb, "Gemini generationConfig", generationConfig.ToString(Formatting.None));
            }
        }

        /// <summary>
        /// A string content is returned as is. An array gives its non-blank "text" values joined by
        /// a blank line, so [{"text":"a"},{"text":"b"}] becomes "a", an empty line, "b". Any other
        /// shape, or an array with no text, falls back to indented JSON.
        /// </summary>
        private static string ExtractMessageContent(JToken content)
        {
            if (content == null)
            {
                return string.Empty;
            }

            if (content.Type == JTokenType.String)
            {
                return content.ToString();
            }

            var array = content as JArray;
            if (array != null)
            {
                var parts = new List<string>();
                foreach (var item in array)
                {
                    var text = item["text"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        parts.Add(text);
                    }
                }
                if (parts.Count > 0)
                {
                    return string.Join(Environment.NewLine + Environment.NewLine, parts);
                }
            }

            return content.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Joins the non-blank "text" values of a "parts" array with a blank line between them.
        /// Without "parts", or with no text in it, the whole entry is shown as indented JSON.
        /// </summary>
        private static string ExtractGeminiContent(JToken content)
        {
            var parts = content.SelectToken("parts") as JArray;
            if (parts == null)
            {
                return content.ToString(Formatting.Indented);
            }

            var texts = parts.Select(x => x["text"]?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            return texts.Count > 0
                ? string.Join(Environment.NewLine + Environment.NewLine, texts)
                : content.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Blank input adds nothing. JSON objects and arrays are key-redacted and pretty-printed;
        /// anything else, such as a bare value or malformed JSON, is passed through RedactPlainText
        /// as text.
        /// </summary>
        private static void AppendJsonBlock(StringBuilder sb, string title, string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var text = TryParseJson(json, out var token)
                ? RedactSensitiveValues(token).ToString(Formatting.Indented)
                : RedactPlainText(json);
            AppendTextBlock(sb, title, text);
        }

        /// <summary>
        /// Same layout as AppendTextBlock, but the pre element carries the "code" class for the
        /// dark styling.
        /// </summary>
        private static void AppendCodeBlock(StringBuilder sb, string title, string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }
            sb.AppendLine("<div class=\"section\"><div class=\"sectionTitle\">" + HtmlEncode(title) + "</div><pre class=\"code\">" + HtmlEncode(RedactPlainText(code)) + "</pre></div>");
        }

        /// <summary>
        /// Every titled text section on the page goes through here, so RedactPlainText and HTML
        /// encoding are applied in one place.
        /// </summary>
        private static void AppendTextBlock(StringBuilder sb, string title, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            sb.AppendLine("<div class=\"section\"><div class=\"sectionTitle\">" + HtmlEncode(title) + "</div><pre>" + HtmlEncode(RedactPlainText(text)) + "</pre></div>");
        }

        /// <summary>
        /// Blank text adds nothing, not even an empty collapsed block.
        /// </summary>
        private static void AppendDetails(StringBuilder sb, string title, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            BeginDetails(sb, title);
            AppendPre(sb, text);
            EndDetails(sb);
        }

        private static void AppendPre(StringBuilder sb, string text)
        {
            sb.AppendLine("<pre>" + HtmlEncode(RedactPlainText(text)) + "</pre>");
        }

        /// <summary>
        /// Must be paired with EndDetails. The open flag adds the HTML "open" attribute so the
        /// block starts expanded.
        /// </summary>
        private static void BeginDetails(StringBuilder sb, string title, bool open = false)
        {
            sb.AppendLine("<details" + (open ? " open" : string.Empty) + "><summary>" + HtmlEncode(title) + "</summary>");
        }

        private static void EndDetails(StringBuilder sb)
        {
            sb.AppendLine("</details>");
        }

        /// <summary>
        /// Each counter is its own pass over the list. A "compile" or "run" is any event carrying
        /// that snapshot, whatever its EventType. ProviderFallbackCount adds up FallbackCount
        /// values rather than counting events.
        /// </summary>
        private static AuditStats BuildStats(IReadOnlyCollection<PiaAuditEvent> events)
        {
            // RuntimeRepairCount matches "Run" without regard to case, so a Stage or Message
            // containing "runtime", "Running" or "rerun" makes a repair decision count.
            return new AuditStats
            {
                AiRequestCount = events.Count(x => IsEventType(x, "ai_request")),
                AiResponseCount = events.Count(x => IsEventType(x, "ai_response")),
                AiErrorCount = events.Count(x => IsEventType(x, "ai_error")),
                CompileCount = events.Count(x => x.Compile != null),
                CompileSuccessCount = events.Count(x => x.Compile != null && x.Compile.Success),
                CompileFailureCount = events.Count(x => x.Compile != null && !x.Compile.Success),
                CompileTimeoutCount = events.Count(x => x.Compile != null && x.Compile.TimedOut),
                RunCount = events.Count(x => x.Run != null),
                RunFailureCount = events.Count(x => x.Run != null && !x.Run.Success),
                RunTimeoutCount = events.Count(x => x.Run != null && x.Run.TimedOut),
                RepairDecisionCount = events.Count(x => IsEventType(x, "repair_decision")),
                ProviderFallbackCount = events.Sum(x => x.Response == null ? 0 : x.Response.FallbackCount),
                ThinkingFallbackCount = events.Count(x => x.Response != null && x.Response.ThinkingFallbackTriggered),
                RuntimeRepairCount = events.Count(x => IsEventType(x, "repair_decision") && (ContainsAny(x.Stage, "运行", "runtime", "Run") || ContainsAny(x.Message, "运行", "runtime", "Run")))
            };
        }

        /// <summary>
        /// The eight flow, AI, compile, repair and run event types shown in the timeline. Matching
        /// ignores case.
        /// </summary>
        private static bool IsImportantTimelineEvent(PiaAuditEvent item)
        {
            return IsEventType(item, "flow_start")
                || IsEventType(item, "ai_request")
                || IsEventType(item, "ai_response")
                || IsEventType(item, "ai_error")
                || IsEventType(item, "compile_result")
                || IsEventType(item, "repair_decision")
                || IsEventType(item, "run_result")
                || IsEventType(item, "flow_end");
        }

        /// <summary>
        /// The checks run in order and the first match wins. For compile and run results, a timeout
        /// is reported before success or failure, so a timed-out compile always gets the timeout
        /// text. Repair decisions show their own message. AI responses with a positive
        /// FallbackCount get a fixed note. Anything else shows its message, then its event type,
        /// then an empty string.
        /// </summary>
        private static string DescribeReason(PiaAuditEvent item)
        {
            if (IsEventType(item, "compile_result") && item.Compile != null)
            {
                if (item.Compile.TimedOut)
                {
                    return "编译超时，后续会进入编译修正循环，直到达到自动编译修正上限。";
                }
                if (!item.Compile.Success)
                {
                    return "编译失败，系统会把当前源码和编译诊断提交给 AI 生成修正版。";
                }
                return "编译成功，可以进入下一步运行或结束。";
            }
            if (IsEventType(item, "run_result") && item.Run != null)
            {
                if (item.Run.TimedOut)
                {
                    return "运行超时，自动执行开启时会进入运行修正循环。";
                }
                if (!item.Run.Success)
                {
                    return "运行异常，系统会把当前源码和运行异常提交给 AI 修正，再重新编译执行。";
                }
                return "运行成功，本次自动执行链路完成。";
            }
            if (IsEventType(item, "repair_decision"))
            {
                return string.IsNullOrWhiteSpace(item.Message) ? "系统记录了一次修正决策。" : item.Message;
            }
            if (IsEventType(item, "ai_response") && item.Response != null && item.Response.FallbackCount > 0)
            {
                return "模型返回成功，但 provider 内部发生了 fallback；通常是 reasoning/thinking 参数不被接口支持后重试。";
            }
            return string.IsNullOrWhiteSpace(item.Message) ? (item.EventType ?? string.Empty) : item.Message;
        }

        /// <summary>
        /// Null events never match; the type comparison ignores case.
        /// </summary>
        private static bool IsEventType(PiaAuditEvent item, string eventType)
        {
            return item != null && string.Equals(item.EventType, eventType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank value never matches; otherwise any needle found without regard to case gives
        /// true.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            return !string.IsNullOrWhiteSpace(value)
                && needles.Any(x => value.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Only trimmed text starting with '{' or '[' is parsed, so plain text, numbers and quoted
        /// strings count as non-JSON without paying for an exception.
        /// </summary>
        private static bool TryParseJson(string value, out JToken token)
        {
            token = null;
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0 || (text[0] != '{' && text[0] != '['))
            {
                return false;
            }

            try
            {
                token = JToken.Parse(text);
                return true;
            }
            catch
            {
                // Any parse error, such as truncated JSON starting with a brace, just means the
                // text is treated as plain text.
                return false;
            }
        }

        /// <summary>
        /// Works on a deep copy, so the caller's token is never changed.
        /// </summary>
        private static JToken RedactSensitiveValues(JToken token)
        {
            var clone = token.DeepClone();
            RedactSensitiveValuesInPlace(clone);
            return clone;
        }

        /// <summary>
        /// Walks the whole tree. A property whose name IsSensitiveKey accepts has its whole value
        /// replaced, even an object or array. String values holding JSON are redacted recursively
        /// and re-stored as compact JSON; other strings pass through RedactPlainText.
        /// </summary>
        private static void RedactSensitiveValuesInPlace(JToken token)
        {
            var obj = token as JObject;
            if (obj != null)
            {
                // ToList takes a snapshot of the properties before any value is replaced during
                // the loop.
                foreach (var property in obj.Properties().ToList())
                {
                    if (IsSensitiveKey(property.Name))
                    {
                        property.Value = "***REDACTED***";
                    }
                    else
                    {
                        RedactSensitiveValuesInPlace(property.Value);
                    }
                }
                return;
            }

            var array = token as JArray;
            if (array != null)
            {
                foreach (var item in array)
                {
                    RedactSensitiveValuesInPlace(item);
                }
                return;
            }

            var value = token as JValue;
            if (value != null && value.Type == JTokenType.String)
            {
                var text = value.Value<string>();
                JToken nested;
                // Handles JSON nested in strings: "{\"password\":\"p\"}" becomes
                // "{\"password\":\"***REDACTED***\"}".
                if (TryParseJson(text, out nested))
                {
                    value.Value = RedactSensitiveValues(nested).ToString(Formatting.None);
                }
                else
                {
                    value.Value = RedactPlainText(text);
                }
            }
        }

        /// <summary>
        /// Shared by the NDJSON lines and the HTML raw-JSON section, so both get the same
        /// camelCase, null-free, key-redacted form.
        /// </summary>
        private static string SerializeRedactedJson(object value, Formatting formatting)
        {
            var json = JsonConvert.SerializeObject(value, formatting, JsonSettings);
            JToken token;
            // Objects and arrays are re-parsed for key redaction in the requested formatting. A
            // value that serializes to something else, such as a bare string, falls back to
            // RedactPlainText.
            return TryParseJson(json, out token)
                ? RedactSensitiveValues(token).ToString(formatting)
                : RedactPlainText(json);
        }

        /// <summary>
        /// Dashes and underscores are removed and the name lower-cased before a whole-name
        /// comparison, so "Api-Key", "api_key" and "ACCESS_TOKEN" all match.
        /// </summary>
        private static bool IsSensitiveKey(string key)
        {
            var normalized = (key ?? string.Empty)
                .Replace("-", string.Empty)
                .Replace("_", string.Empty)
                .ToLowerInvariant();
            return normalized == "apikey"
                || normalized == "authorization"
                || normalized == "accesstoken"
                || normalized == "refreshtoken"
                || normalized == "bearertoken"
                || normalized == "secret"
                || normalized == "clientsecret"
                || normalized == "password";
        }

        /// <summary>
        /// Null becomes an empty string before SensitiveLogRedactor.RedactNetworkEndpoints is
        /// applied. Every HTML text path and every non-JSON value comes through here.
        /// </summary>
        private static string RedactPlainText(string text)
        {
            return SensitiveLogRedactor.RedactNetworkEndpoints(text ?? string.Empty);
        }

        /// <summary>
        /// Trims and lower-cases the status. Anything other than success, error or warning,
        /// including null, becomes "info", which keeps badge classes inside the stylesheet.
        /// </summary>
        private static string NormalizeStatus(string status)
        {
            var value = (status ?? "info").Trim().ToLowerInvariant();
            return value == "success" || value == "error" || value == "warning" ? value : "info";
        }

        /// <summary>
        /// Blank values show as "-", so every grid cell has visible content. Both key and value are
        /// HTML-encoded, and the value is redacted first.
        /// </summary>
        private static void AddKv(StringBuilder sb, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                value = "-";
            }
            sb.AppendLine("<div class=\"kv\"><div class=\"k\">" + HtmlEncode(key) + "</div><div class=\"v\">" + HtmlEncode(RedactPlainText(value)) + "</div></div>");
        }

        /// <summary>
        /// Changes the caller's summary object, so the paths stay on it after Append returns.
        /// Events without a summary are left alone.
        /// </summary>
        private void AttachPaths(PiaAuditEvent auditEvent)
        {
            var summary = auditEvent.Summary;
            if (summary == null)
            {
                return;
            }
            summary.AuditNdjsonPath = NdjsonPath;
            summary.AuditHtmlPath = HtmlPath;
        }

        /// <summary>
        /// Used when the constructor gets a blank audit root: an ExcelAiAddin\logs\ai-audit folder
        /// under the user's roaming application-data folder.
        /// </summary>
        private static string ResolveDefaultAuditRoot()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ExcelAiAddin",
                "logs",
                "ai-audit");
        }

        /// <summary>
        /// Trims the value and falls back to the default when nothing is left, so "  " and null
        /// both give the default.
        /// </summary>
        private static string NormalizeAuditValue(string value, string fallback)
        {
            var normalized = (value ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
        }

        /// <summary>
        /// Invalid characters are replaced one by one with '_', not removed, so the result keeps
        /// the same length.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                sb.Append(invalid.Contains(c) ? '_' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes an empty string, so callers never need a null check before encoding.
        /// </summary>
        private static string HtmlEncode(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        /// <summary>
        /// Counters filled by BuildStats and read only by RenderHtml's statistics grid.
        /// </summary>
        private sealed class AuditStats
        {
            public int AiRequestCount { get; set; }
            public int AiResponseCount { get; set; }
            public int AiErrorCount { get; set; }
            public int ProviderFallbackCount { get; set; }
            public int ThinkingFallbackCount { get; set; }
            public int CompileCount { get; set; }
            public int CompileSuccessCount { get; set; }
            public int CompileFailureCount { get; set; }
            public int CompileTimeoutCount { get; set; }
            public int RunCount { get; set; }
            public int RunFailureCount { get; set; }
            public int RunTimeoutCount { get; set; }
            public int RepairDecisionCount { get; set; }
            public int RuntimeRepairCount { get; set; }
        }

        /// <summary>
        /// One marker occurrence: its character position in the prompt and the marker text, whose
        /// length tells where the section content starts.
        /// </summary>
        private sealed class PromptMarker
        {
            public PromptMarker(int index, string marker)
            {
                Index = index;
                Marker = marker;
            }

            public int Index { get; }
            public string Marker { get; }
        }

        /// <summary>
        /// One titled part of a prompt, produced by SplitPromptSections and shown as one text
        /// block.
        /// </summary>
        private sealed class PromptSection
        {
            public PromptSection(string title, string content)
            {
                Title = title;
                Content = content;
            }

            public string Title { get; }
            public string Content { get; }
        }

        /// <summary>
        /// Camel-case names make the NDJSON keys camelCase. Null properties are left out, which
        /// keeps lines short, and reference loops are skipped instead of throwing.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
