/*
 * Runs one AI script-generation call for the task pane and records it in several places: the audit
 * writer, an appended conversation log file, prompt history and the pane's UI log. The main method
 * records the request and streams chunks into one keyed UI entry, which it updates at a limited
 * rate and then finalizes. It then records the response or failure and returns the result or
 * rethrows. Failures split into user interruption, timeout and other errors. Other errors from
 * gateway-configured models whose text matches known connection-drop markers are rewrapped as a
 * gateway interruption with a readable detail. Helpers resolve the log path and build the
 * sectioned UI text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.CSharp;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Core.Models;
using ExcelAiAddin.Core.Providers;
using ExcelAiAddin.Core.Services;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Two tokens drive cancellation: userCancellationToken marks a user interruption, and
        /// cancellationToken is the one passed to the model call. If cancellationToken fires
        /// without the user token, the call is reported as a timeout. The result is returned
        /// unchanged from the gateway call; every failure path logs first and then throws.
        /// </summary>
        private async Task<PythonScriptGenerationResponse> GenerateScriptWithPiaConversationLogAsync(
            ChatTaskRequest request,
            string modelDisplayName,
            string stage,
            string flowId,
            int attemptInFlow,
            int aiApiTimeoutMilliseconds,
            CancellationToken cancellationToken,
            CancellationToken userCancellationToken,
            PiaAuditLogWriter auditWriter)
        {
            // The shared counter field is incremented atomically, so concurrent calls each get a
            // distinct global serial. That serial tells apart retries that share the same flowId
            // and attemptInFlow.
            var callSerial = Interlocked.Increment(ref _piaAiGlobalCallSerial);
            // Runs before any logging so that the audit and log entries below are written after
            // the request and writer have been prepared for the gateway.
            EnsurePiaGatewayTraceContext(request, auditWriter);
            // The path is resolved on every call, so a legacy-log copy can happen on the first
            // call that finds the target file missing.
            var logPath = ResolvePiaAiConversationLogPath();
            // The same sentAt value stamps both the conversation-log request entry and the
            // prompt-history record, so the two can be matched.
            var sentAt = DateTime.Now;
            TryAppendPiaAudit(auditWriter, new PiaAuditEvent
            {
                FlowId = flowId ?? string.Empty,
                Stage = stage ?? string.Empty,
                AttemptInFlow = attemptInFlow,
                EventType = "ai_request",
                Status = "info",
                Message = "模型请求已提交。",
                Model = BuildPiaAuditModelSnapshot(request?.ModelConfig, request?.Temperature, request?.EnableThinking ?? false),
                Request = BuildPiaAuditRequestSnapshot(request, null)
            });
            // The request entry stores the compact Excel context as JSON, the same context shown
            // later in the UI request log.
            AppendPiaAiConversationLog(new PiaAiConversationLogEntry
            {
                Timestamp = sentAt.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                FlowId = flowId ?? string.Empty,
                Stage = stage ?? string.Empty,
                AttemptInFlow = attemptInFlow,
                CallSerial = callSerial,
                Direction = "request",
                TaskId = request?.TaskId ?? string.Empty,
                ModelDisplayName = modelDisplayName ?? string.Empty,
                ProviderName = request?.ModelConfig?.ProviderName ?? string.Empty,
                ProviderType = request?.ModelConfig?.ProviderType ?? string.Empty,
                Model = request?.ModelConfig?.Model ?? string.Empty,
                Prompt = request?.UserPrompt ?? string.Empty,
                ContextJson = SafeJson(ExcelAIPromptBuilder.BuildPiaCompactContext(request?.Context, request?.UserPrompt, request?.TaskId)),
                GenerationMode = request?.GenerationMode ?? string.Empty,
                Temperature = request?.Temperature,
                EnableThinking = request?.EnableThinking ?? false,
                ThinkingEffort = request?.ThinkingEffort ?? string.Empty,
                LogPath = logPath
            });
            TrySavePiaPromptHistoryRequest(sentAt, flowId, request, modelDisplayName);

            // Temperature is shown after NormalizePiaTemperature, so a null request temperature
            // still prints a number with two decimals in invariant culture.
            AddLog("info", "请求已记录。",
                "阶段: " + (stage ?? string.Empty) + Environment.NewLine +
                "流程ID: " + (flowId ?? string.Empty) + Environment.NewLine +
                "流程内第 " + attemptInFlow.ToString() + " 次 / 全局第 " + callSerial.ToString() + " 次" + Environment.NewLine +
                "TaskId: " + (request?.TaskId ?? string.Empty) + Environment.NewLine +
                "温度: " + NormalizePiaTemperature(request?.Temperature).ToString("0.00", CultureInfo.InvariantCulture) + Environment.NewLine +
                "思考模式: " + (request?.EnableThinking == true ? "开启" : "关闭") + Environment.NewLine +
                "输入预览: " + BuildPreview(ExtractUserPromptFromMergedPrompt(request?.UserPrompt)));

            // This full request text goes into a separate UI entry; the preview above only carries
            // the user part taken out of the merged prompt.
            AddLog("info", "AI 提交内容。", BuildPiaInlineAiRequestLog(
                request,
                modelDisplayName,
                stage,
                flowId,
                attemptInFlow,
                callSerial));

            // One streaming log entry per AI call (avoid one log entry per delta).
            // Keep the UI updated with the latest accumulated content.
            var streamLogKey = "pia_ai_stream_" + (flowId ?? string.Empty) + "_" +
                              attemptInFlow.ToString(CultureInfo.InvariantCulture) + "_" +
                              callSerial.ToString(CultureInfo.InvariantCulture);
            // The buffer, the lock object and the flush timestamp are captured by both lambdas
            // below. The lock keeps appends, the elapsed-time check and reads of the buffer
            // consistent even if chunks arrive on another thread.
            var streamBuffer = new StringBuilder();
            var streamLogSync = new object();
            var streamWatch = Stopwatch.StartNew();
            // Starting at -1000 guarantees the first chunk flushes, because elapsed minus -1000 is
            // always at least 200.
            var lastStreamFlushMilliseconds = -1000L;
            // Each chunk is appended. The whole buffer is pushed to the UI entry only when at
            // least 200 ms have passed since the last flush, or when the chunk itself has 256 or
            // more characters. Example: chunks at 50, 120 and 260 ms flush at 50 (50+1000 ≥ 200),
            // skip 120 (70 < 200), and flush at 260 (210 ≥ 200).
            Action<string> onStreamChunk = chunk =>
            {
                // Null or empty chunks are dropped before the lock, so they neither reset the
                // flush timer nor trigger an update.
                if (string.IsNullOrEmpty(chunk)) return;
                var shouldFlush = false;
                var text = string.Empty;
                lock (streamLogSync)
                {
                    streamBuffer.Append(chunk);
                    var now = streamWatch.ElapsedMilliseconds;
                    if (now - lastStreamFlushMilliseconds >= 200 || chunk.Length >= 256)
                    {
                        lastStreamFlushMilliseconds = now;
                        shouldFlush = true;
                    }

                    text = streamBuffer.ToString();
                }

                // UpsertLog runs outside the lock, so the UI update never holds streamLogSync
                // while the next chunk waits to append.
                if (!shouldFlush) return;
                UpsertLog(
                    streamLogKey,
                    "info",
                    "AI 返回流。",
                    BuildPiaInlineAiStreamLog(modelDisplayName, stage, flowId, attemptInFlow, callSerial, text, false, "接收中"));
            };
            // Finalization always writes the complete buffer, including any chunks skipped by the
            // throttle. It is called once on each exit path, with a level and status matching that
            // path.
            Action<string, string, string> finalizeStreamLog = (level, message, status) =>
            {
                string streamedText;
                lock (streamLogSync)
                {
                    streamedText = streamBuffer.ToString();
                }

                UpsertLog(
                    streamLogKey,
                    level,
                    message,
                    BuildPiaInlineAiStreamLog(modelDisplayName, stage, flowId, attemptInFlow, callSerial, streamedText, true, status));
            };

            // Creates the keyed entry before the call starts, so the pane shows a waiting state
            // even if no chunk ever arrives.
            UpsertLog(
                streamLogKey,
                "info",
                "AI 返回流。",
                BuildPiaInlineAiStreamLog(modelDisplayName, stage, flowId, attemptInFlow, callSerial, string.Empty, false, "等待模型返回"));
            // The using statement wraps the whole try statement, so the diagnostics capture stays
            // open while each catch block logs. It is disposed only after the return or rethrow.
            using (var streamDiagnosticsCapture = BeginPiaModelStreamDiagnosticsCapture(
                request,
                modelDisplayName,
                stage,
                flowId,
                attemptInFlow,
                callSerial))
            try
            {
                // ConfigureAwait(true) resumes on the captured context, which for a WinForms
                // control is normally the UI thread, so the logging after the await runs there.
                var output = await GenerateScriptWithPiaGatewayEntitlementRefreshAsync(
                    request,
                    cancellationToken,
                    onStreamChunk).ConfigureAwait(true);
                string streamStatus;
                lock (streamLogSync)
                {
                    // An empty buffer after success means the provider streamed nothing, so the
                    // final stream entry points the reader to the final response instead.
                    streamStatus = streamBuffer.Length > 0 ? "完成" : "未收到实时流片段，查看最终返回内容";
                }

                finalizeStreamLog("success", "AI 返回流。", streamStatus);

                var receivedAt = DateTime.Now;
                AppendPiaAiConversationLog(new PiaAiConversationLogEntry
                {
                    Timestamp = receivedAt.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    FlowId = flowId ?? string.Empty,
                    Stage = stage ?? string.Empty,
                    AttemptInFlow = attemptInFlow,
                    CallSerial = callSerial,
                    Direction = "response",
                    TaskId = request?.TaskId ?? string.Empty,
                    ModelDisplayName = modelDisplayName ?? string.Empty,
                    ProviderName = request?.ModelConfig?.ProviderName ?? string.Empty,
                    ProviderType = request?.ModelConfig?.ProviderType ?? string.Empty,
                    Model = request?.ModelConfig?.Model ?? string.Empty,
                    Output = output?.PythonScript ?? string.Empty,
                    RawResponse = output?.RawResponse ?? string.Empty,
                    Explanation = output?.Explanation ?? string.Empty,
                    GenerationMode = request?.GenerationMode ?? string.Empty,
                    LogPath = logPath
                });
                AddLog("info", "PIA AI 响应已记录。",
                    "阶段: " + (stage ?? string.Empty) + Environment.NewLine +
                    "流程ID: " + (flowId ?? string.Empty) + Environment.NewLine +
                    "流程内第 " + attemptInFlow.ToString() + " 次 / 全局第 " + callSerial.ToString() + " 次" + Environment.NewLine +
                    "输出长度: " + (output?.PythonScript ?? string.Empty).Length + " 字符" + Environment.NewLine +
                    "输出预览: " + BuildPreview(output?.PythonScript));
                AddLog("info", "AI 返回内容。", BuildPiaInlineAiResponseLog(
                    output,
                    modelDisplayName,
                    stage,
                    flowId,
                    attemptInFlow,
                    callSerial));

                // A case-insensitive "thinking_fallback" marker in the explanation triggers an
                // extra warning. It records that the request was resent without thinking or
                // reasoning parameters.
                var rawExplanation = output?.Explanation ?? string.Empty;
                if (rawExplanation.IndexOf("thinking_fallback", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AddLog("warning", "模型不支持思考/推理参数，已自动降级重试。",
                        "本次已改为不携带 thinking/reasoning_effort 参数继续请求。");
                }

                // The success audit includes the call diagnostics from the output, unlike the
                // request audit at the start, which passed null.
                TryAppendPiaAudit(auditWriter, new PiaAuditEvent
                {
                    FlowId = flowId ?? string.Empty,
                    Stage = stage ?? string.Empty,
                    AttemptInFlow = attemptInFlow,
                    EventType = "ai_response",
                    Status = "success",
                    Message = "模型响应已返回。",
                    Model = BuildPiaAuditModelSnapshot(request?.ModelConfig, request?.Temperature, request?.EnableThinking ?? false),
                    Request = BuildPiaAuditRequestSnapshot(request, output?.ModelCallDiagnostics),
                    Response = BuildPiaAuditResponseSnapshot(output)
                });

                return output;
            }
            catch (TaskCanceledException userCancelEx) when (userCancellationToken.IsCancellationRequested)
            {
                // The cancellation is rethrown as OperationCanceledException tied to the user
                // token, with the original exception kept as inner. Unlike the other failure
                // paths, no conversation-log entry is written here.
                var cancel = new OperationCanceledException("PIA 提交任务已中断。", userCancelEx, userCancellationToken);
                finalizeStreamLog("warning", "AI 返回流（已中断）。", "已中断");
                AddLog("warning", "PIA AI 调用已中断。",
                    "阶段: " + (stage ?? string.Empty) + Environment.NewLine +
                    "流程ID: " + (flowId ?? string.Empty) + Environment.NewLine +
                    "流程内第 " + attemptInFlow.ToString() + " 次 / 全局第 " + callSerial.ToString() + " 次");
                TryAppendPiaAudit(auditWriter, new PiaAuditEvent
                {
                    FlowId = flowId ?? string.Empty,
                    Stage = stage ?? string.Empty,
                    AttemptInFlow = attemptInFlow,
                    EventType = "ai_error",
                    Status = "warning",
                    Message = "PIA AI 调用已中断。",
                    Exception = cancel.ToString(),
                    Model = BuildPiaAuditModelSnapshot(request?.ModelConfig, request?.Temperature, request?.EnableThinking ?? false),
                    Request = BuildPiaAuditRequestSnapshot(request, null)
                });
                throw cancel;
            }
            catch (TaskCanceledException timeoutEx) when (cancellationToken.IsCancellationRequested)
            {
                // The message quotes the configured timeout, not the actual time taken, formatted
                // by FormatElapsed.
                var timeout = new TimeoutException(
                    "AI API 调用超时（>" + FormatElapsed(aiApiTimeoutMilliseconds) + "）。",
                    timeoutEx);
                finalizeStreamLog("error", "AI 返回流（超时）。", "超时");
                AppendPiaAiConversationLog(new PiaAiConversationLogEntry
                {
                    Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    FlowId = flowId ?? string.Empty,
                    Stage = stage ?? string.Empty,
                    AttemptInFlow = attemptInFlow,
                    CallSerial = callSerial,
                    Direction = "error",
                    TaskId = request?.TaskId ?? string.Empty,
                    ModelDisplayName = modelDisplayName ?? string.Empty,
                    ProviderName = request?.ModelConfig?.ProviderName ?? string.Empty,
                    ProviderType = request?.ModelConfig?.ProviderType ?? string.Empty,
                    Model = request?.ModelConfig?.Model ?? string.Empty,
                    Exception = timeout.ToString(),
                    GenerationMode = request?.GenerationMode ?? string.Empty,
                    LogPath = logPath
                });
                AddLog("error", "PIA AI 调用超时。",
                    "阶段: " + (stage ?? string.Empty) + Environment.NewLine +
                    "流程ID: " + (flowId ?? string.Empty) + Environment.NewLine +
                    "流程内第 " + attemptInFlow.ToString() + " 次 / 全局第 " + callSerial.ToString() + " 次" + Environment.NewLine +
                    "AI API 调用超时阈值: " + FormatElapsed(aiApiTimeoutMilliseconds) + Environment.NewLine +
                    "异常: " + timeout);
                TryAppendPiaAudit(auditWriter, new PiaAuditEvent
                {
                    FlowId = flowId ?? string.Empty,
                    Stage = stage ?? string.Empty,
                    AttemptInFlow = attemptInFlow,
                    EventType = "ai_error",
                    Status = "error",
                    Message = "AI API 调用超时。",
                    Exception = timeout.ToString(),
                    Model = BuildPiaAuditModelSnapshot(request?.ModelConfig, request?.Temperature, request?.EnableThinking ?? false),
                    Request = BuildPiaAuditRequestSnapshot(request, null)
                });
                throw timeout;
            }
            catch (Exception ex)
            {
                var providerEx = ex as ModelProviderRequestException;
                // Returns null unless the model config is a gateway config and the exception text
                // matches a connection-drop marker. Null selects the generic messages below.
                var gatewayInterruption = TryCreatePiaGatewayInterruptionException(ex, request, providerEx);
                finalizeStreamLog(
                    "error",
                    gatewayInterruption == null ? "AI 返回流（异常结束）。" : "AI 返回流（Gateway 中断）。",
                    gatewayInterruption == null ? "异常结束" : "Gateway 中断");
                AppendPiaAiConversationLog(new PiaAiConversationLogEntry
                {
                    Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    FlowId = flowId ?? string.Empty,
                    Stage = stage ?? string.Empty,
                    AttemptInFlow = attemptInFlow,
                    CallSerial = callSerial,
                    Direction = "error",
                    TaskId = request?.TaskId ?? string.Empty,
                    ModelDisplayName = modelDisplayName ?? string.Empty,
                    ProviderName = request?.ModelConfig?.ProviderName ?? string.Empty,
                    ProviderType = request?.ModelConfig?.ProviderType ?? string.Empty,
                    Model = request?.ModelConfig?.Model ?? string.Empty,
                    Exception = ex.ToString(),
                    GenerationMode = request?.GenerationMode ?? string.Empty,
                    LogPath = logPath
                });
                // For gateway interruptions the UI shows the prepared detail text instead of the
                // full exception dump; the conversation log above still keeps ex.ToString().
                AddLog(
                    "error",
                    gatewayInterruption == null ? "PIA AI 调用异常已记录。" : "Gateway 流式连接中断。",
                    gatewayInterruption == null
                        ? "阶段: " + (stage ?? string.Empty) + Environment.NewLine +
                          "流程ID: " + (flowId ?? string.Empty) + Environment.NewLine +
                          "流程内第 " + attemptInFlow.ToString() + " 次 / 全局第 " + callSerial.ToString() + " 次" + Environment.NewLine +
                          "异常: " + ex
                        : gatewayInterruption.Detail);
                // The submitted request and the error body are shown only when the provider
                // exception carries diagnostics.
                if (providerEx?.Diagnostics != null)
                {
                    AddLog("error", "AI 提交/错误返回内容。", BuildPiaInlineAiProviderErrorLog(
                        providerEx.Diagnostics,
                        modelDisplayName,
                        stage,
                        flowId,
                        attemptInFlow,
                        callSerial));
                }

                TryAppendPiaAudit(auditWriter, new PiaAuditEvent
                {
                    FlowId = flowId ?? string.Empty,
                    Stage = stage ?? string.Empty,
                    AttemptInFlow = attemptInFlow,
                    EventType = "ai_error",
                    Status = "error",
                    Message = gatewayInterruption == null ? "AI API 调用异常。" : "Gateway 流式连接中断。",
                    Exception = ex.ToString(),
                    Model = BuildPiaAuditModelSnapshot(request?.ModelConfig, request?.Temperature, request?.EnableThinking ?? false),
                    Request = BuildPiaAuditRequestSnapshot(request, providerEx?.Diagnostics),
                    Response = BuildPiaAuditResponseSnapshot(providerEx?.Diagnostics)
                });
                // The replacement keeps ex as its inner exception. In every other case, throw;
                // rethrows the original exception with its stack trace kept.
                if (gatewayInterruption != null)
                {
                    throw gatewayInterruption;
                }

                throw;
            }
        }

        /// <summary>
        /// Checks run in order: gateway config, then a non-null exception, then the text match. The
        /// detail is built only when all three pass.
        /// </summary>
        private static PiaGatewayInterruptionException TryCreatePiaGatewayInterruptionException(
            Exception exception,
            ChatTaskRequest request,
            ModelProviderRequestException providerException)
        {
            if (!IsPiaGatewayModelConfig(request?.ModelConfig))
            {
                return null;
            }

            if (exception == null)
            {
                return null;
            }

            // The searched text joins exception.ToString(), which includes inner exceptions, with
            // the error body, the endpoint and an "HTTP nnn" line.
            var searchableText = BuildGatewayExceptionSearchText(exception, providerException?.Diagnostics);
            if (!LooksLikeGatewayInterruption(searchableText))
            {
                return null;
            }

            var detail = BuildGatewayInterruptionDetail(exception, request, providerException?.Diagnostics);
            return new PiaGatewayInterruptionException(
                "Gateway 流式连接中断。",
                detail,
                exception);
        }

        /// <summary>
        /// The status line is written as "HTTP 504" so that the "http 504" and "http 502" markers
        /// in LooksLikeGatewayInterruption can match it after lowercasing. A missing status code
        /// adds no line.
        /// </summary>
        private static string BuildGatewayExceptionSearchText(Exception exception, ModelCallDiagnostics diagnostics)
        {
            var builder = new StringBuilder();
            builder.AppendLine(exception?.ToString() ?? string.Empty);
            builder.AppendLine(diagnostics?.ErrorResponseBody ?? string.Empty);
            builder.AppendLine(diagnostics?.Endpoint ?? string.Empty);
            if (diagnostics?.HttpStatusCode.HasValue == true)
            {
                builder.AppendLine("HTTP " + diagnostics.HttpStatusCode.Value.ToString(CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Any substring match counts, anywhere in the text, with case ignored. For example, a 504
        /// status produces "HTTP 504", which lowercases to "http 504" and matches. Null text
        /// becomes empty and never matches.
        /// </summary>
        private static bool LooksLikeGatewayInterruption(string text)
        {
            var normalized = (text ?? string.Empty).ToLowerInvariant();
            return normalized.IndexOf("upstream_stream_interrupted", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("gateway_timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("gateway_error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("transport connection", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("forcibly closed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("connection was aborted", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("远程主机强迫关闭", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("请求被中止", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("请求已被取消", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("http 502", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("http 504", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the line-based message shown in the UI for a gateway interruption. Only
        /// exception.Message is included, not the full stack.
        /// </summary>
        private static string BuildGatewayInterruptionDetail(
            Exception exception,
            ChatTaskRequest request,
            ModelCallDiagnostics diagnostics)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Gateway 流式连接中断或上游模型请求被网关终止。");
            builder.AppendLine("Provider: " + (request?.ModelConfig?.ProviderName ?? string.Empty));
            builder.AppendLine("ProviderType: " + (request?.ModelConfig?.ProviderType ?? string.Empty));
            builder.AppendLine("Model: " + (request?.ModelConfig?.Model ?? string.Empty));
            // Falls back to the configured BaseUrl only when diagnostics or its Endpoint is null;
            // an empty Endpoint string is kept as is.
            builder.AppendLine("Endpoint: " + (diagnostics?.Endpoint ?? request?.ModelConfig?.BaseUrl ?? string.Empty));
            if (diagnostics?.HttpStatusCode.HasValue == true)
            {
                builder.AppendLine("HTTP Status: " + diagnostics.HttpStatusCode.Value.ToString(CultureInfo.InvariantCulture));
            }

            var errorCode = TryReadGatewayErrorCode(diagnostics?.ErrorResponseBody);
            if (!string.IsNullOrWhiteSpace(errorCode))
            {
                builder.AppendLine("Gateway ErrorCode: " + errorCode);
            }

            builder.AppendLine("异常: " + (exception?.Message ?? string.Empty));
            // Trim removes the trailing newline left by the last AppendLine.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Accepts {"error":{"code":"X"}}, giving X, or {"error":"X"}, giving X. A blank body, no
        /// "error" key, invalid JSON or any failure while reading returns an empty string.
        /// </summary>
        private static string TryReadGatewayErrorCode(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }

            try
            {
                var root = JToken.Parse(body);
                var error = root["error"];
                if (error == null)
                {
                    return string.Empty;
                }

                if (error.Type == JTokenType.Object)
                {
                    var code = error["code"];
                    return code == null ? string.Empty : (code.Value<string>() ?? string.Empty);
                }

                return error.Value<string>() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses the configured logs directory, or a folder under roaming AppData when that is
        /// blank, and creates it. If any step throws, it falls back to a file next to the add-in
        /// assembly without creating a directory or migrating.
        /// </summary>
        private static string ResolvePiaAiConversationLogPath()
        {
            try
            {
                var paths = new AppPaths(null);
                var logsDir = string.IsNullOrWhiteSpace(paths.LogsDir)
                    ? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "ExcelAiAddin",
                        "logs")
                    : paths.LogsDir;
                Directory.CreateDirectory(logsDir);
                var targetPath = Path.Combine(logsDir, PiaAiConversationLogFileName);
                // Runs on each resolve; it copies at most once in practice, because it skips
                // whenever the target file already exists.
                TryMigrateLegacyPiaAiConversationLog(targetPath);
                return targetPath;
            }
            catch
            {
                return Path.Combine(GetAddinAssemblyDirectory(), PiaAiConversationLogFileName);
            }
        }

        /// <summary>
        /// Copies rather than moves, so the old file beside the assembly stays in place. It skips
        /// when the target is blank, the legacy file is missing, the target exists, or both paths
        /// resolve to the same file with case ignored.
        /// </summary>
        private static void TryMigrateLegacyPiaAiConversationLog(string targetPath)
        {
            try
            {
                var legacyPath = Path.Combine(GetAddinAssemblyDirectory(), PiaAiConversationLogFileName);
                if (string.IsNullOrWhiteSpace(targetPath) ||
                    !File.Exists(legacyPath) ||
                    File.Exists(targetPath) ||
                    string.Equals(
                        Path.GetFullPath(legacyPath),
                        Path.GetFullPath(targetPath),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var directory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // overwrite false makes a file created in between cause an exception, which the
                // empty catch swallows so logging never fails a call.
                File.Copy(legacyPath, targetPath, overwrite: false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Folds line breaks into spaces so the preview stays on one line; for example, "a\r\nb"
        /// becomes "a b". Text longer than PiaAiLogPreviewMaxLength is cut to that length plus
        /// "...", so the result is at most three characters longer than the limit.
        /// </summary>
        private static string BuildPreview(string text)
        {
            // \r\n is replaced before lone \r, so a Windows line break becomes one space rather
            // than two.
            var normalized = (text ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace('\n', ' ')
                .Trim();
            if (normalized.Length <= PiaAiLogPreviewMaxLength)
            {
                return normalized;
            }

            return normalized.Substring(0, PiaAiLogPreviewMaxLength) + "...";
        }

        /// <summary>
        /// The system prompt section appears only when it is non-blank. The user prompt and the
        /// compact context JSON sections are always added, even when empty.
        /// </summary>
        private static string BuildPiaInlineAiRequestLog(
            ChatTaskRequest request,
            string modelDisplayName,
            string stage,
            string flowId,
            int attemptInFlow,
            int callSerial)
        {
            var builder = new StringBuilder();
            AppendPiaInlineAiHeader(builder, modelDisplayName, stage, flowId, attemptInFlow, callSerial);
            builder.AppendLine("TaskId: " + (request?.TaskId ?? string.Empty));
            builder.AppendLine("Provider: " + (request?.ModelConfig?.ProviderName ?? string.Empty) +
                               " / " + (request?.ModelConfig?.ProviderType ?? string.Empty));
            builder.AppendLine("Model: " + (request?.ModelConfig?.Model ?? string.Empty));
            builder.AppendLine("GenerationMode: " + (request?.GenerationMode ?? string.Empty));
            builder.AppendLine("Temperature: " + NormalizePiaTemperature(request?.Temperature).ToString("0.00", CultureInfo.InvariantCulture));
            builder.AppendLine("Thinking: " + (request?.EnableThinking == true ? "enabled" : "disabled"));
            builder.AppendLine();

            if (!string.IsNullOrWhiteSpace(request?.SystemPrompt))
            {
                AppendPiaInlineAiSection(builder, "系统提示词", request.SystemPrompt);
            }

            AppendPiaInlineAiSection(builder, "用户提示词", request?.UserPrompt ?? string.Empty);
            AppendPiaInlineAiSection(builder, "Excel 上下文 JSON", SafeJson(
                ExcelAIPromptBuilder.BuildPiaCompactContext(
                    request?.Context,
                    request?.UserPrompt,
                    request?.TaskId)));
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Rebuilt from the full buffer on every update rather than appended to. Byte and character
        /// counts differ for non-ASCII text: for example, two Chinese characters count as 2
        /// characters and 6 UTF-8 bytes.
        /// </summary>
        private static string BuildPiaInlineAiStreamLog(
            string modelDisplayName,
            string stage,
            string flowId,
            int attemptInFlow,
            int callSerial,
            string streamedContent,
            bool completed,
            string status)
        {
            var normalizedText = streamedContent ?? string.Empty;
            var builder = new StringBuilder();
            AppendPiaInlineAiHeader(builder, modelDisplayName, stage, flowId, attemptInFlow, callSerial);
            builder.AppendLine("状态: " + (status ?? string.Empty));
            builder.AppendLine("完成: " + (completed ? "true" : "false"));
            builder.AppendLine("已接收字节数: " + Encoding.UTF8.GetByteCount(normalizedText).ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("已接收字符数: " + normalizedText.Length.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();
            // An empty buffer shows a placeholder, so the section never appears blank while the
            // pane waits for the model.
            AppendPiaInlineAiSection(builder, "实时返回内容", string.IsNullOrEmpty(normalizedText)
                ? "(等待模型返回流片段...)"
                : normalizedText);
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Shows the final response with HTTP diagnostics. A missing elapsed time prints as zero
        /// and a missing fallback count as 0.
        /// </summary>
        private static string BuildPiaInlineAiResponseLog(
            PythonScriptGenerationResponse response,
            string modelDisplayName,
            string stage,
            string flowId,
            int attemptInFlow,
            int callSerial)
        {
            var diagnostics = response?.ModelCallDiagnostics;
            var builder = new StringBuilder();
            AppendPiaInlineAiHeader(builder, modelDisplayName, stage, flowId, attemptInFlow, callSerial);
            builder.AppendLine("说明: 本区记录模型最终返回；实时流片段请查看同轮次的 AI 返回流日志。");
            builder.AppendLine("HTTP Endpoint: " + (diagnostics?.Endpoint ?? string.Empty));
            builder.AppendLine("HTTP Status: " + (diagnostics?.HttpStatusCode?.ToString(CultureInfo.InvariantCulture) ?? string.Empty));
            builder.AppendLine("HTTP Elapsed: " + FormatElapsed(diagnostics?.ElapsedMilliseconds ?? 0));
            builder.AppendLine("FallbackCount: " + (diagnostics?.FallbackCount ?? 0).ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("ThinkingFallback: " + (diagnostics?.ThinkingFallbackTriggered == true ? "true" : "false"));
            builder.AppendLine();

            AppendPiaInlineAiSection(builder, "请求负载", BuildHiddenInlinePayloadDisplay(diagnostics?.RequestPayloadJson));
            // The final payload section is added only when it differs ordinally from the first
            // payload, for example after a thinking fallback changed the request. Two null
            // payloads compare equal and are skipped.
            if (!string.Equals(
                    diagnostics?.RequestPayloadJson ?? string.Empty,
                    diagnostics?.FinalRequestPayloadJson ?? string.Empty,
                    StringComparison.Ordinal))
            {
                AppendPiaInlineAiSection(builder, "最终请求负载", BuildHiddenInlinePayloadDisplay(diagnostics?.FinalRequestPayloadJson));
            }

            AppendPiaInlineAiSection(builder, "AI 返回源码/内容", response?.PythonScript ?? string.Empty);
            AppendPiaInlineAiSection(builder, "Raw Response", response?.RawResponse ?? string.Empty);
            // Usage is written as stored in diagnostics, with no parsing.
            AppendPiaInlineAiSection(builder, "Usage", diagnostics?.UsageJson ?? string.Empty);

            return builder.ToString().Trim();
        }
    }
}
