/*
 * Routes a submitted request to a file import, to a pause for confirming which sheets a statistics
 * request covers, or to generation. Generation asks the model for a class, compiles it, feeds
 * compiler diagnostics back until it compiles or the attempt limit is reached, and with auto-run
 * backs up the workbook once and runs it, feeding run exceptions back the same way. Repair, manual
 * compile-and-run, and check reuse the same compile and run helpers. TryBeginPiaOperation opens
 * each of these operations and EndPiaOperation closes it in a finally block. The cancel handler
 * trips the shared cancellation sources, and model calls pick the gateway or plain provider per
 * config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Contracts.Intent;
using ExcelAiAddin.Core.Providers;
using ExcelAiAddin.Core.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAiAddin.Vsto.UI
{
    /// <summary>
    /// The generate/run flow: a request goes to the chosen model, the class in its answer is
    /// compiled in memory (asking the model again on compile errors) and, with auto-run, its Run
    /// is called on the UI thread against the open workbook (asking again on run errors).
    /// </summary>
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        private const string PiaTaskSupplementMarker = "【任务补充信息】";
        /// <summary>
        /// Heading placed between the user's prompt and the scope text they confirmed, so the model
        /// can tell the two apart.
        /// </summary>
        private const string PiaConfirmedScopeMarker = "【用户已确认的计算口径】";
        private const int PiaModelStreamDiagnosticsMaxEvents = 2000;

        // The running generate/compile/run operation; cancelPiaOperation cancels it.
        private CancellationTokenSource _piaOperationCancellation;

        // The stream events of the model calls, newest last, for the stream diagnostics view.
        private readonly List<ModelStreamDiagnosticEvent> _piaModelStreamDiagnosticEvents = new List<ModelStreamDiagnosticEvent>();

        // The last run's exception text, which repairGenerate sends when the source compiles.
        private string _lastPiaRunError = string.Empty;

        /// <summary>
        /// A file-import request goes to the import helper; a statistics request over several
        /// data sheets first asks the user to confirm its scope; everything else is generated.
        /// </summary>
        private async Task RoutePiaSubmittedPromptAsync(
            string prompt,
            bool? autoRunEnabled,
            IReadOnlyList<ChatImageAttachment> imageAttachments,
            IReadOnlyList<ChatFileAttachment> fileAttachments)
        {
            // Images always force the generation path; only an image-free request that the import
            // check accepts goes to the local file import.
            if (imageAttachments.Count == 0 && ShouldRouteToPiaLocalFileImport(prompt, fileAttachments))
            {
                // ConfigureAwait(true) resumes on the UI thread, where this control's state and
                // the Excel objects are used.
                await RunPiaLocalFileImportAsync(fileAttachments).ConfigureAwait(true);
                return;
            }

            PiaIntentRoutingDecision decision = DecidePiaIntentRoute(prompt);
            // Every route other than scope confirmation generates at once, so the decision is
            // passed straight through.
            if (decision.Route != PiaIntentRoutingDecision.ConfirmScopeRoute)
            {
                await GeneratePiaClassSourceAsync(prompt, autoRunEnabled, imageAttachments, fileAttachments, decision).ConfigureAwait(true);
                return;
            }

            // Paused until the page posts generate with scopeConfirmed, or cancelScopeConfirmation.
            _pendingBusinessScopeConfirmation = new ExcelAiAddin.Contracts.Selection.PiaBusinessScopeConfirmation
            {
                ConfirmationId = "scope_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                RequiresConfirmation = true,
                OriginalPrompt = prompt,
                TaskType = "统计",
                SourceTables = decision.SourceTables.ToList(),
                FilterOptions = new[] { "全部记录，不额外过滤" }
                    .Concat(decision.SourceTables.Select(x => "仅统计工作表「" + x + "」"))
                    .ToList()
            };
            // The attachments are copied and kept with the decision so generation can resume with
            // them once the user picks a filter.
            _pendingPiaImageAttachments = ClonePiaImageAttachments(imageAttachments);
            _pendingPiaFileAttachments = ClonePiaFileAttachments(fileAttachments);
            _pendingPiaIntentDecision = decision;
            // Nothing is generated here; the request stays paused and only the log and status tell
            // the user to choose.
            AddLog("warning", "请选择本次统计过滤口径，确认后继续生成。", decision.Reason);
            SetStatus("请选择本次统计过滤口径，确认后继续生成。");
        }

        /// <summary>
        /// A statistics wording over a workbook with two or more sheets holding data needs its
        /// source sheets and filter confirmed; one data sheet leaves nothing to choose.
        /// </summary>
        private PiaIntentRoutingDecision DecidePiaIntentRoute(string prompt)
        {
            // Starts as a plain generate decision; only the multi-sheet statistics case below
            // changes the route.
            var decision = new PiaIntentRoutingDecision { Route = PiaIntentRoutingDecision.GenerateRoute };
            string text = prompt ?? string.Empty;
            // Ordinal substring match against five statistics keywords; a prompt with none of them
            // returns at once and never touches the workbook.
            if (!new[] { "统计", "汇总", "合计", "占比", "分组" }.Any(x => text.IndexOf(x, StringComparison.Ordinal) >= 0))
            {
                return decision;
            }

            // A COM failure while listing sheets is logged; the sheets collected before it are
            // kept and still count toward the decision.
            try
            {
                Excel.Workbook workbook = _excelApplication.ActiveWorkbook;
                if (workbook != null)
                {
                    foreach (Excel.Worksheet sheet in workbook.Worksheets)
                    {
                        Excel.Range used = sheet.UsedRange;
                        // A sheet counts as holding data only when its used range spans more than
                        // one row or column. An empty sheet's used range is the single cell A1, so
                        // it is left out, and so is a sheet whose only content is one cell.
                        if (used.Rows.Count > 1 || used.Columns.Count > 1)
                        {
                            decision.SourceTables.Add(sheet.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("warning", "读取工作表列表失败。", ex.Message);
            }

            // With, say, data on Sheet1 and Sheet2 the route becomes confirm-scope and the reason
            // reads "源数据表: Sheet1；Sheet2"; one data sheet or none keeps the generate route.
            if (decision.SourceTables.Count >= 2)
            {
                decision.Route = PiaIntentRoutingDecision.ConfirmScopeRoute;
                decision.Reason = "源数据表: " + string.Join("；", decision.SourceTables);
            }

            return decision;
        }

        /// <summary>
        /// Builds the confirmed scope text: a blank selection falls back to the all-records option.
        /// The source list comes from the paused decision, and the source line is dropped when no
        /// decision or no sheets are held.
        /// </summary>
        private string BuildPendingBusinessScopePromptText(string confirmationId, string selectedFilterText)
        {
            string filter = string.IsNullOrWhiteSpace(selectedFilterText) ? "全部记录，不额外过滤" : selectedFilterText.Trim();
            List<string> sources = _pendingPiaIntentDecision?.SourceTables ?? new List<string>();
            return "过滤条件: " + filter + (sources.Count == 0 ? string.Empty : Environment.NewLine + "源数据表: " + string.Join("；", sources));
        }

        /// <summary>
        /// The text shown to the user after confirming is the same text that goes into the prompt.
        /// </summary>
        private string BuildPendingBusinessScopeConfirmedDisplayText(string confirmationId, string selectedFilterText)
        {
            return BuildPendingBusinessScopePromptText(confirmationId, selectedFilterText);
        }

        /// <summary>
        /// The page may send the prompt box's text, which it clears on submit, so a blank prompt
        /// falls back to the paused one.
        /// </summary>
        private string BuildPromptWithConfirmedBusinessScope(string prompt, string confirmedScopeText, string confirmationId)
        {
            // A non-blank prompt is trimmed; a blank one uses the paused request's original
            // prompt, or an empty string when nothing is paused.
            string basePrompt = string.IsNullOrWhiteSpace(prompt) ? _pendingBusinessScopeConfirmation?.OriginalPrompt ?? string.Empty : prompt.Trim();
            // Layout: base prompt, a blank line, the confirmed-scope heading, then the trimmed
            // scope text on its own line.
            return basePrompt + Environment.NewLine + Environment.NewLine + PiaConfirmedScopeMarker + Environment.NewLine + (confirmedScopeText ?? string.Empty).Trim();
        }

        /// <summary>
        /// Generates, compiles and (with auto-run, from the message or the setting) runs a class
        /// for the request.
        /// </summary>
        private Task GeneratePiaClassSourceAsync(
            string prompt,
            bool? autoRunEnabled,
            IReadOnlyList<ChatImageAttachment> imageAttachments,
            IReadOnlyList<ChatFileAttachment> fileAttachments,
            PiaIntentRoutingDecision intentDecision)
        {
            // Any paused scope confirmation is dropped, since this request now goes ahead.
            _pendingBusinessScopeConfirmation = null;
            // A null auto-run flag falls back to the setting, and null attachment lists become
            // empty arrays so the flow never sees null.
            return RunPiaGenerationFlowAsync(
                BuildPiaUserPrompt(prompt, fileAttachments),
                "generate",
                autoRunEnabled ?? _settings.PiaAutoRunEnabled,
                imageAttachments ?? Array.Empty<ChatImageAttachment>(),
                fileAttachments ?? Array.Empty<ChatFileAttachment>());
        }

        /// <summary>
        /// Asks the model to mend the source: with its compiler errors, or, when it compiles,
        /// with the last run's exception. The answer goes through the same compile/run flow.
        /// </summary>
        private async Task RepairPiaClassSourceAsync(string source)
        {
            // A blank source, or another operation in progress, is refused with a status message
            // and no model call.
            if (string.IsNullOrWhiteSpace(source) || _isBusy)
            {
                SetStatus(_isBusy ? "正在执行其他任务，请稍后。" : "没有可修复的源码。");
                return;
            }

            // Compiling runs on a pool thread to keep the pane responsive; ConfigureAwait(true)
            // brings the rest back to the UI thread.
            PiaGeneratedClassCompilationOutcome outcome = await Task.Run(() => CompileGeneratedPiaClassSource(source)).ConfigureAwait(true);
            // A source that compiles is repaired against the last run's exception; one that does
            // not is repaired against its diagnostics. An empty error is replaced by a placeholder
            // asking the model to check the logic.
            string error = outcome.Success ? _lastPiaRunError : outcome.Diagnostics;
            string prompt = "请修复下面的 C# 类，使其能编译并正确完成原任务。" + Environment.NewLine +
                BuildPiaRepairSupplement(source, outcome.Success ? "运行异常" : "编译错误", string.IsNullOrWhiteSpace(error) ? "（未记录错误，请检查代码逻辑）" : error);
            // The repair uses no attachments and the auto-run setting rather than any per-message
            // choice.
            await RunPiaGenerationFlowAsync(prompt, "repair", _settings.PiaAutoRunEnabled, Array.Empty<ChatImageAttachment>(), Array.Empty<ChatFileAttachment>()).ConfigureAwait(true);
        }

        /// <summary>
        /// Outer loop per run round and inner loop per compile attempt. Each model call gets a
        /// fresh timeout linked to the user's cancel token, and each failure rewrites the prompt
        /// from the original request plus the latest source and error.
        /// </summary>
        private async Task RunPiaGenerationFlowAsync(
            string userPrompt,
            string stage,
            bool autoRun,
            IReadOnlyList<ChatImageAttachment> imageAttachments,
            IReadOnlyList<ChatFileAttachment> fileAttachments)
        {
            // When another operation is running, TryBeginPiaOperation refuses and this flow does
            // nothing.
            if (!TryBeginPiaOperation("thinking", "正在思考..."))
            {
                return;
            }

            // Read only after TryBeginPiaOperation succeeds, since that is when the operation's
            // cancellation source is used for this run.
            CancellationToken userToken = _piaOperationCancellation.Token;
            string flowId = "flow_" + Guid.NewGuid().ToString("N").Substring(0, 16);
            // Default final status. Each exit path overwrites it, and the finally block reports
            // whatever it holds.
            string status = "任务已结束。";
            PiaAuditLogWriter auditWriter = null;
            PiaAuditSubmissionSummary summary = null;
            try
            {
                auditWriter = CreatePiaAuditWriter(flowId);
                string modelDisplayName;
                AIModelConfig modelConfig = ResolvePiaModelConfig(null, out modelDisplayName);
                // Thinking starts from the setting for zero failures and is recomputed before
                // every model call below.
                ChatTaskRequest request = BuildPiaChatTaskRequest(flowId, userPrompt, modelConfig, imageAttachments, fileAttachments, IsPiaThinkingEnabledAfter(0));
                // The summary is assigned inside the initializer so the finally block can copy it
                // into the flow_end event.
                TryAppendPiaAudit(auditWriter, new PiaAuditEvent
                {
                    FlowId = flowId,
                    Stage = stage,
                    EventType = "submission",
                    Status = "info",
                    Message = "提交任务。",
                    Summary = summary = new PiaAuditSubmissionSummary
                    {
                        UserPrompt = ExtractUserPromptFromMergedPrompt(userPrompt),
                        ModelDisplayName = modelDisplayName,
                        AutoCompileMaxAttempts = _settings.PiaAutoCompileMaxAttempts,
                        AutoRunRepairMaxAttempts = _settings.PiaAutoRunRepairMaxAttempts,
                        AiApiTimeoutSeconds = _piaAiApiTimeoutSeconds,
                        RunTimeoutSeconds = _piaRunTimeoutSeconds,
                        AutoRunEnabled = autoRun,
                        AutoBackupEnabled = _settings.PiaAutoBackupEnabled,
                        Temperature = NormalizePiaTemperature(_piaTemperature),
                        ThinkingEnabled = request.EnableThinking,
                        AutoThinkingFailureThreshold = _settings.PiaAutoThinkingFailureThreshold,
                        AuditNdjsonPath = auditWriter?.NdjsonPath,
                        AuditHtmlPath = auditWriter?.HtmlPath
                    }
                });

                // At least one compile attempt per round is always made, while run repairs may be
                // zero, meaning a failed run ends the flow.
                int maxCompileAttempts = Math.Max(1, _settings.PiaAutoCompileMaxAttempts);
                int maxRunRepairs = Math.Max(0, _settings.PiaAutoRunRepairMaxAttempts);
                // attempt numbers every model call across all rounds for the logs. failures counts
                // compile and run failures together and drives the work state and thinking switch.
                int attempt = 0;
                int failures = 0;
                // No exit condition: the loop leaves only by return or exception.
                for (int runRound = 0; ; runRound++)
                {
                    Assembly assembly = null;
                    string source = string.Empty;
                    // Stops on the first compiled assembly or at the limit. With a limit of 3 and
                    // three failures, attempts 1 to 3 run, failures reaches 3, and assembly stays
                    // null.
                    for (int compileAttempt = 1; compileAttempt <= maxCompileAttempts && assembly == null; compileAttempt++)
                    {
                        attempt++;
                        _piaWorkState = failures == 0 ? "thinking" : "hairpulling";
                        request.EnableThinking = IsPiaThinkingEnabledAfter(failures);
                        SetStatus(failures == 0 ? "正在思考..." : "正在调整代码...");
                        // Timeout in milliseconds with a floor of one second; a setting of 0 gives
                        // 1000 ms.
                        int timeoutMilliseconds = Math.Max(1, _piaAiApiTimeoutSeconds) * 1000;
                        PythonScriptGenerationResponse output;
                        // The linked source cancels on either the user's cancel or the timeout.
                        // Both tokens are passed on, so the callee can tell which one fired.
                        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(userToken))
                        {
                            timeout.CancelAfter(timeoutMilliseconds);
                            output = await GenerateScriptWithPiaConversationLogAsync(
                                request, modelDisplayName, stage, flowId, attempt, timeoutMilliseconds, timeout.Token, userToken, auditWriter).ConfigureAwait(true);
                        }

                        // A null response becomes an empty source, which then goes through
                        // compilation like any other answer.
                        source = output?.PythonScript ?? string.Empty;
                        _generatedSource = source;
                        // The compile flag is cleared before each compile, so it is true only
                        // after a source in this flow has passed.
                        _lastGenerateCompileSuccess = false;
                        PiaGeneratedClassCompilationOutcome outcome = await CompilePiaSourceLoggedAsync(source, flowId, stage, attempt, auditWriter).ConfigureAwait(true);
                        // A cancel requested during the compile surfaces here as
                        // OperationCanceledException, which the handler below turns into an
                        // interrupted status.
                        userToken.ThrowIfCancellationRequested();
                        if (outcome.Success)
                        {
                            assembly = outcome.Assembly;
                        }
                        else
                        {
                            failures++;
                            stage = "compile_repair";
                            // The repair text is appended to the original request each time, not
                            // to the previous repair prompt. Only the latest source and
                            // diagnostics reach the model.
                            request.UserPrompt = userPrompt + Environment.NewLine + Environment.NewLine + BuildPiaRepairSupplement(source, "编译错误", outcome.Diagnostics);
                        }
                    }

                    if (assembly == null)
                    {
                        // All compile attempts failed; the return still runs the finally block,
                        // which writes flow_end and ends the operation.
                        _piaWorkState = "fainting";
                        status = "生成失败：自动修正达到上限。";
                        AddLog("error", status, "自动编译 " + maxCompileAttempts + " 次仍未通过。");
                        return;
                    }

                    _lastGenerateCompileSuccess = true;
                    // Without auto-run the flow stops once the source compiles, leaving the
                    // workbook untouched.
                    if (!autoRun)
                    {
                        _piaWorkState = "victory";
                        status = "源码已生成并通过编译。";
                        return;
                    }

                    // The workbook is backed up only before the first run, so repaired reruns do
                    // not add further backups.
                    if (runRound == 0)
                    {
                        TryBackupPiaWorkbook(flowId, request.TaskId, auditWriter);
                    }

                    // A null error string means Run finished without an exception.
                    string runError = ExecutePiaAssemblyLogged(assembly, flowId, stage, attempt, auditWriter);
                    if (runError == null)
                    {
                        // A timeout state left during the run is kept rather than replaced by
                        // victory.
                        _piaWorkState = _piaWorkState == "timeout" ? "timeout" : "victory";
                        status = "执行完成。";
                        return;
                    }

                    // runRound counts the runs already made: with a limit of 2, runs happen at
                    // rounds 0, 1 and 2, so three runs and two repairs at most.
                    if (runRound >= maxRunRepairs)
                    {
                        _piaWorkState = "fainting";
                        status = "自动执行失败，运行异常修正达到上限。";
                        return;
                    }

                    failures++;
                    stage = "run_repair";
                    // The next round gets the full number of compile attempts again, this time
                    // starting from a prompt that carries the run exception.
                    request.UserPrompt = userPrompt + Environment.NewLine + Environment.NewLine + BuildPiaRepairSupplement(source, "运行异常", runError);
                }
            }
            catch (OperationCanceledException) when (userToken.IsCancellationRequested)
            {
                _piaWorkState = "idle";
                status = "PIA 提交任务已中断。";
                AddLog("warning", status, null);
            }
            catch (TimeoutException ex)
            {
                // The timeout's own message becomes the final status, with no error log entry.
                _piaWorkState = "timeout";
                status = ex.Message;
            }
            catch (Exception ex)
            {
                _piaWorkState = "fainting";
                status = "生成失败: " + ex.Message;
                AddLog("error", "生成失败。", ex.ToString());
            }
            finally
            {
                // Runs on every exit, including the early returns, so each flow writes flow_end
                // and releases the busy state.
                AppendPiaFlowEndAudit(auditWriter, flowId, summary, status);
                EndPiaOperation(status);
            }
        }

        /// <summary>
        /// Compiles and, when that passes, runs the given source; no model call.
        /// </summary>
        private async Task CompileAndExecutePiaClassSourceAsync(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                SetStatus("没有可运行的源码。");
                return;
            }

            if (!TryBeginPiaOperation("typing", "正在检查编译效果..."))
            {
                return;
            }

            // Manual runs get a "run_" id, and the same id also serves as the backup's task id
            // below.
            string flowId = "run_" + Guid.NewGuid().ToString("N").Substring(0, 16);
            string status = "任务已结束。";
            PiaAuditLogWriter auditWriter = null;
            try
            {
                _generatedSource = source;
                auditWriter = CreatePiaAuditWriter(flowId);
                // Exactly one compile with no model call, so a failure here simply ends the
                // operation.
                PiaGeneratedClassCompilationOutcome outcome = await CompilePiaSourceLoggedAsync(source, flowId, "execute", 1, auditWriter).ConfigureAwait(true);
                _lastGenerateCompileSuccess = outcome.Success;
                if (!outcome.Success)
                {
                    _piaWorkState = "fainting";
                    status = "编译失败。";
                    return;
                }

                // Unlike the generation flow, every manual execute makes a backup before running.
                TryBackupPiaWorkbook(flowId, flowId, auditWriter);
                string runError = ExecutePiaAssemblyLogged(outcome.Assembly, flowId, "execute", 1, auditWriter);
                // Run error gives fainting; otherwise a timeout state left by the run stays, else
                // victory.
                _piaWorkState = runError != null ? "fainting" : _piaWorkState == "timeout" ? "timeout" : "victory";
                status = runError == null ? "执行完成。" : "执行失败。";
            }
            catch (Exception ex)
            {
                _piaWorkState = "fainting";
                status = "执行失败。";
                AddLog("error", status, ex.ToString());
            }
            finally
            {
                AppendPiaFlowEndAudit(auditWriter, flowId, null, status);
                EndPiaOperation(status);
            }
        }

        /// <summary>
        /// The flow_end event, whose summary the audit HTML shows: a copy of the submission's
        /// summary (the execute flow has none) with the final status and the latest backup.
        /// </summary>
        private void AppendPiaFlowEndAudit(PiaAuditLogWriter auditWriter, string flowId, PiaAuditSubmissionSummary summary, string status)
        {
            // The submission summary is copied through a JSON round trip, so setting the final
            // fields does not change the object already written. The execute flow passes null and
            // gets a fresh summary holding only backup and audit paths.
            PiaAuditSubmissionSummary final = summary == null
                ? new PiaAuditSubmissionSummary { AutoBackupEnabled = _settings.PiaAutoBackupEnabled, AuditNdjsonPath = auditWriter?.NdjsonPath, AuditHtmlPath = auditWriter?.HtmlPath }
                : Newtonsoft.Json.Linq.JObject.FromObject(summary).ToObject<PiaAuditSubmissionSummary>();
            final.FinalStatus = status;
            final.LatestBackupPath = _latestWorkbookBackup?.SnapshotPath;
            TryAppendPiaAudit(auditWriter, new PiaAuditEvent
            {
                FlowId = flowId,
                EventType = "flow_end",
                Status = _piaWorkState == "victory" ? "success" : _piaWorkState == "fainting" ? "error" : "warning",
                Message = status,
                Summary = final
            });
        }

        /// <summary>
        /// Compile-only check: no flow id and no audit writer, no backup and no run; only the
        /// compile flag and status change.
        /// </summary>
        private async Task CheckPiaClassSourceAsync(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                SetStatus("没有可检查的源码。");
                return;
            }

            if (!TryBeginPiaOperation("typing", "正在检查代码..."))
            {
                return;
            }

            string status = "任务已结束。";
            try
            {
                _generatedSource = source;
                PiaGeneratedClassCompilationOutcome outcome = await CompilePiaSourceLoggedAsync(source, null, "check", 1, null).ConfigureAwait(true);
                _lastGenerateCompileSuccess = outcome.Success;
                _piaWorkState = outcome.Success ? "victory" : "fainting";
                status = outcome.Success ? "代码检查通过。" : "检查失败。";
            }
            catch (Exception ex)
            {
                _piaWorkState = "fainting";
                status = "代码检查失败。";
                AddLog("error", status, ex.ToString());
            }
            finally
            {
                EndPiaOperation(status);
            }
        }

        /// <summary>
        /// Cancels the running generation or file import. A Run already started on the UI thread
        /// cannot be stopped; the cancel takes effect at the next model call or compile.
        /// </summary>
        private void CancelActivePiaOperation()
        {
            bool cancelled = false;
            // Both the generation source and the file-import source are checked, so one cancel
            // command stops whichever is running.
            foreach (CancellationTokenSource source in new[] { _piaOperationCancellation, _piaLocalImportCancellation })
            {
                // Null sources and those already cancelled are skipped, so a repeat click reports
                // that nothing is running.
                if (source != null && !source.IsCancellationRequested)
                {
                    source.Cancel();
                    cancelled = true;
                }
            }

            SetStatus(cancelled ? "正在中断当前 PIA 提交任务..." : "当前没有可中断的 PIA 提交任务。");
        }

        /// <summary>
        /// Sends a free-text test prompt to the chosen model with a timeout and shows the reply and
        /// elapsed time in the web view.
        /// </summary>
        private async Task TestPiaModelAsync(string modelKey, string prompt)
        {
            // A second test while one is running is ignored without any status change.
            if (_modelTestBusy)
            {
                return;
            }

            _modelTestSelectedModelKey = (modelKey ?? string.Empty).Trim();
            // A blank prompt keeps the previous test prompt.
            _modelTestPrompt = string.IsNullOrWhiteSpace(prompt) ? _modelTestPrompt : prompt.Trim();
            string modelDisplayName;
            AIModelConfig config = ResolvePiaModelConfig(_modelTestSelectedModelKey, out modelDisplayName);
            if (config == null)
            {
                _modelTestStatus = "所选模型不可用。";
                SyncStateToWebView();
                return;
            }

            _modelTestBusy = true;
            _modelTestOutput = string.Empty;
            _modelTestStatus = "正在测试 " + modelDisplayName + " ...";
            SyncStateToWebView();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                var request = new ChatTaskRequest
                {
                    TaskId = "model_test_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                    UserPrompt = _modelTestPrompt,
                    GenerationMode = GenerationModes.GeneralChatText,
                    ModelConfig = config,
                    Temperature = NormalizePiaTemperature(_piaTemperature),
                    GatewayClientContext = IsPiaGatewayModelConfig(config) ? BuildGatewayClientContextForGateway(true) : null
                };
                // Only the API timeout can cancel a test; the operation cancel sources are not
                // linked here.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, _piaAiApiTimeoutSeconds))))
                {
                    PythonScriptGenerationResponse output = await GenerateScriptWithPiaGatewayEntitlementRefreshAsync(request, timeout.Token, null).ConfigureAwait(true);
                    _modelTestOutput = output?.PythonScript ?? string.Empty;
                }

                _modelTestStatus = "测试成功，耗时 " + FormatElapsed(watch.ElapsedMilliseconds) + "。";
                AddLog("success", "模型测试完成。", modelDisplayName + Environment.NewLine + BuildPreview(_modelTestOutput));
            }
            catch (Exception ex)
            {
                // A cancellation here can only come from the timeout, so it is reported as a test
                // timeout.
                _modelTestStatus = (ex is OperationCanceledException ? "测试超时: " : "测试失败: ") + ex.Message;
                AddLog("error", "模型测试失败。", modelDisplayName + Environment.NewLine + ex.Message);
            }
            finally
            {
                // Cleared in finally so a failed test does not leave the test button locked.
                _modelTestBusy = false;
                SyncStateToWebView();
            }
        }

        /// <summary>
        /// Calls the model: the signed gateway provider for the gateway's config, the plain
        /// OpenAI-compatible provider otherwise (Direct mode, where the resolver lists only
        /// non-gateway providers). A gateway call may spend credits, so the entitlement is read
        /// again afterwards, whatever the outcome.
        /// </summary>
        private async Task<PythonScriptGenerationResponse> GenerateScriptWithPiaGatewayEntitlementRefreshAsync(
            ChatTaskRequest request,
            CancellationToken cancellationToken,
            Action<string> streamChunkHandler)
        {
            // The provider is chosen per request from the model config, using the same HTTP client
            // and a new prompt builder.
            bool gateway = IsPiaGatewayModelConfig(request?.ModelConfig);
            var promptBuilder = new ExcelAIPromptBuilder();
            ExcelAiAddin.Core.Abstractions.IModelProvider provider = gateway
                ? (ExcelAiAddin.Core.Abstractions.IModelProvider)new ExcelAiGatewayProvider(_httpClient, promptBuilder)
                : new OpenAiCompatibleProvider(_httpClient, promptBuilder);
            try
            {
                if (gateway)
                {
                    await EnsurePiaGatewaySessionFreshAsync().ConfigureAwait(true);
                    // The gateway path expects the request to already carry a gateway client
                    // context; it refreshes the session first and then writes the current access
                    // token into it, or an empty string when no session exists.
                    request.GatewayClientContext.AccessToken = _piaGatewayUserSession?.AccessToken ?? string.Empty;
                }

                return await provider.GenerateScriptAsync(request, cancellationToken, streamChunkHandler).ConfigureAwait(true);
            }
            finally
            {
                if (gateway)
                {
                    // The entitlement refresh is started without awaiting, so the model's result
                    // or exception returns without waiting for it.
                    _ = RefreshPiaGatewayEntitlementAsync(false);
                }
            }
        }
    }
}
