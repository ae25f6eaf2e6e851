/*
 * Runs the generate/compile/run steps that the flow calls in turn, all sharing the busy flag, the
 * cancellation source and _piaWorkState. TryBeginPiaOperation opens an operation and
 * EndPiaOperation closes it. Each model request is built from the resolved model config, a
 * workbook context read through Excel interop, cloned attachments and the thinking and temperature
 * settings, and it gets fresh gateway trace ids before a call. Compilation runs on a worker
 * thread, while the compiled assembly runs on the UI thread. The compile, run and backup steps
 * each log to the pane and append an event to an optional audit writer whose failures are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Contracts.Models;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Core.Providers;
using ExcelAiAddin.Core.Services;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAiAddin.Vsto.UI
{
    /// <summary>
    /// The helpers of the generate/run flow: request building, compile and run with their logs,
    /// the workbook backup and context, attachments, and the audit snapshots.
    /// </summary>
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Data rows sampled under the header row: the loop runs r from 2 to at most 6, so a
        /// 100-row used range yields five sample rows.
        /// </summary>
        private const int PiaContextSampleRowCount = 5;
        /// <summary>
        /// Column cap for headers and samples; a used range 80 columns wide contributes only its
        /// first 50 columns.
        /// </summary>
        private const int PiaContextMaxColumns = 50;

        /// <summary>
        /// Returns false without touching any state while another operation holds the busy flag. On
        /// success the caller owns a new cancellation source and must later call EndPiaOperation to
        /// release it and clear the busy flag.
        /// </summary>
        private bool TryBeginPiaOperation(string workState, string status)
        {
            if (_isBusy)
            {
                SetStatus("正在执行其他任务，请稍后。");
                return false;
            }

            // A fresh source per operation, so cancelling one operation cannot reach a later one.
            _piaOperationCancellation = new CancellationTokenSource();
            _piaWorkState = workState;
            SetBusy(true, status);
            return true;
        }

        private void EndPiaOperation(string status)
        {
            // Disposing and nulling lets the next TryBeginPiaOperation start clean; the
            // null-conditional call makes a second End harmless.
            _piaOperationCancellation?.Dispose();
            _piaOperationCancellation = null;
            SetBusy(false, status);
        }

        /// <summary>
        /// Returns null instead of throwing; every audit helper here treats a null writer as no
        /// audit, so the flow continues without a log.
        /// </summary>
        private PiaAuditLogWriter CreatePiaAuditWriter(string flowId)
        {
            try
            {
                // Audit files go into an ai-audit subfolder of the logs directory, keyed by the
                // flow id.
                return new PiaAuditLogWriter(flowId, Path.Combine(_paths.LogsDir, "ai-audit"));
            }
            catch (Exception ex)
            {
                AddLog("warning", "审计日志不可用。", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The option for modelKey (blank: the selected one) as a model config; the gateway's
        /// values come from the gateway entry, the others from their catalog provider.
        /// </summary>
        private AIModelConfig ResolvePiaModelConfig(string modelKey, out string modelDisplayName)
        {
            // A blank key uses the pane's current selection; a given key is trimmed and looked up
            // among the selectable options, and either lookup may yield null.
            PiaModelOption option = string.IsNullOrWhiteSpace(modelKey)
                ? ResolveSelectedPiaModelOption(BuildPiaModelOptions())
                : FindSelectablePiaModelOption(BuildPiaModelOptions(), modelKey.Trim());
            // The provider is matched by exact, case-sensitive name; a null provider list is
            // treated as empty.
            ProviderDefinition provider = option == null
                ? null
                : (_settings.Providers ?? new List<ProviderDefinition>()).FirstOrDefault(x => x != null && string.Equals(x.ProviderName, option.ProviderName, StringComparison.Ordinal));
            // An unknown option and a provider missing from settings both end here, with an empty
            // display name and a null config, which BuildPiaChatTaskRequest rejects.
            if (provider == null)
            {
                modelDisplayName = string.Empty;
                return null;
            }

            // For a gateway option the connection values (name, type, URL, key) are swapped for
            // the gateway provider entry, while the model name still comes from the option.
            if (ModelAccessModeResolver.IsGatewayProvider(provider))
            {
                provider = ResolveGatewayProviderForPiaAuth();
            }

            // The display name keeps the option's own provider name, even when the connection goes
            // through the gateway, e.g. "ProviderA / Model X".
            modelDisplayName = option.ProviderName + " / " + option.DisplayName;
            return new AIModelConfig
            {
                ProviderName = provider.ProviderName,
                ProviderType = provider.ProviderType,
                BaseUrl = provider.BaseUrl,
                ApiKey = provider.ApiKey,
                Model = option.ModelName
            };
        }

        /// <summary>
        /// Builds one model request. The workbook context is read at call time, so each call,
        /// including a repair attempt, sees the workbook as it is at that moment.
        /// </summary>
        private ChatTaskRequest BuildPiaChatTaskRequest(
            string taskId,
            string userPrompt,
            AIModelConfig modelConfig,
            IReadOnlyList<ChatImageAttachment> imageAttachments,
            IReadOnlyList<ChatFileAttachment> fileAttachments,
            bool thinking)
        {
            if (modelConfig == null)
            {
                throw new InvalidOperationException("没有可用的模型，请先选择模型。");
            }

            // Attachments are cloned into new lists of new objects, so later changes to the
            // caller's attachments do not alter a request already built. A blank PiaSystemPrompt
            // setting falls back to the built-in PIA prompt.
            return new ChatTaskRequest
            {
                TaskId = taskId,
                UserPrompt = userPrompt,
                SystemPrompt = string.IsNullOrWhiteSpace(_settings.PiaSystemPrompt) ? ExcelAIPromptBuilder.BuildPiaCSharpSystemPrompt() : _settings.PiaSystemPrompt,
                Context = BuildPiaWorkbookContext(),
                ImageAttachments = ClonePiaImageAttachments(imageAttachments).ToList(),
                FileAttachments = ClonePiaFileAttachments(fileAttachments).ToList(),
                GenerationMode = GenerationModes.OfficePiaCSharpClass,
                ModelConfig = modelConfig,
                GatewayClientContext = BuildGatewayClientContextForGateway(true),
                Temperature = NormalizePiaTemperature(_piaTemperature),
                EnableThinking = thinking
            };
        }

        /// <summary>
        /// "reasoning" always thinks; "hybrid" starts fast and thinks once the flow has failed as
        /// often as the threshold setting says; "speed" never thinks.
        /// </summary>
        private bool IsPiaThinkingEnabledAfter(int failures)
        {
            // The mode is trimmed and lower-cased, so " Hybrid " counts as hybrid; any other or
            // missing value behaves like speed.
            string mode = (_settings.PiaThinkingMode ?? string.Empty).Trim().ToLowerInvariant();
            // The threshold is floored at 1, so hybrid never thinks on the first try (failures 0).
            // With a threshold of 0 or 1 it thinks from the first failure; with 3 it thinks from
            // the third.
            return mode == "reasoning" || (mode == "hybrid" && failures >= Math.Max(1, _settings.PiaAutoThinkingFailureThreshold));
        }

        /// <summary>
        /// The request with its files' extracted text as the numbered catalog that the prompt
        /// history hides again ("附件文件（n 个）：", "1. name", "提取内容：").
        /// </summary>
        private static string BuildPiaUserPrompt(string prompt, IReadOnlyList<ChatFileAttachment> fileAttachments)
        {
            // Cloning drops null entries, so the count and numbering cover only real files.
            List<ChatFileAttachment> files = ClonePiaFileAttachments(fileAttachments).ToList();
            if (files.Count == 0)
            {
                // With no files the prompt is returned as given; with files it is trimmed before
                // the catalog is appended.
                return prompt ?? string.Empty;
            }

            var builder = new StringBuilder((prompt ?? string.Empty).Trim());
            // A blank line separates the prompt from the header, whose number is the file count,
            // e.g. 2 for two files.
            builder.AppendLine().AppendLine().AppendLine("附件文件（" + files.Count + " 个）：");
            for (int i = 0; i < files.Count; i++)
            {
                // Numbering starts at 1. Each entry shows name, MIME type and byte size, followed
                // by the trimmed extracted text or a placeholder line when nothing was extracted.
                builder.AppendLine((i + 1) + ". " + files[i].FileName + "（" + files[i].MimeType + "，" + files[i].SizeBytes + " 字节）");
                builder.AppendLine("提取内容：");
                builder.AppendLine(string.IsNullOrWhiteSpace(files[i].ExtractedText) ? "（无可提取的文本）" : files[i].ExtractedText.Trim());
            }

            // TrimEnd removes the trailing newline left by the last AppendLine.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// The settings' repair instruction, the error and the failed source, after the marker
        /// that keeps this supplement out of the prompt history.
        /// </summary>
        private string BuildPiaRepairSupplement(string source, string errorKind, string error)
        {
            // The marker must be the first line for the history code to cut the supplement off. A
            // set PiaRepairPrompt, trimmed, replaces the default instruction. The failed source is
            // re-fenced as a csharp block, and the reply is asked to be exactly one such block.
            return PiaTaskSupplementMarker + Environment.NewLine +
                (string.IsNullOrWhiteSpace(_settings.PiaRepairPrompt) ? "请修正下面的代码并重新生成完整 C# 源码。" : _settings.PiaRepairPrompt.Trim()) + Environment.NewLine +
                "上一次生成的代码出现" + errorKind + "，只输出一个 ```csharp 代码块。" + Environment.NewLine +
                errorKind + "：" + Environment.NewLine + (error ?? string.Empty).Trim() + Environment.NewLine +
                "上一次的代码：" + Environment.NewLine + "```csharp" + Environment.NewLine + (source ?? string.Empty).Trim() + Environment.NewLine + "```";
        }

        /// <summary>
        /// Compiles off the UI thread (the compiler is a separate process) and logs the outcome,
        /// the diagnostics included.
        /// </summary>
        private async Task<PiaGeneratedClassCompilationOutcome> CompilePiaSourceLoggedAsync(
            string source,
            string flowId,
            string stage,
            int attempt,
            PiaAuditLogWriter auditWriter)
        {
            // The work state and status let the page show that the compile stage is in progress.
            _piaWorkState = "typing";
            SetStatus("正在检查编译效果...");
            // The stopwatch measures only the compile call, not the logging or audit after it.
            Stopwatch watch = Stopwatch.StartNew();
            // ConfigureAwait(true) resumes on the caller's (UI) context, so the logging and audit
            // writing after the await run there, not on the worker thread.
            PiaGeneratedClassCompilationOutcome outcome = await Task.Run(() => CompileGeneratedPiaClassSource(source)).ConfigureAwait(true);
            watch.Stop();
            if (outcome.Success)
            {
                AddLog("success", "C# 内存编译成功。", "耗时: " + FormatElapsed(watch.ElapsedMilliseconds));
            }
            else
            {
                AddLog("error", "编译失败。", outcome.Diagnostics);
            }

            // The snapshot stores the full source and its SHA-256, so identical sources across
            // attempts in a flow can be matched by hash.
            TryAppendPiaAudit(auditWriter, new PiaAuditEvent
            {
                FlowId = flowId ?? string.Empty,
                Stage = stage ?? string.Empty,
                AttemptInFlow = attempt,
                EventType = "compile",
                Status = outcome.Success ? "success" : "error",
                Message = outcome.Success ? "编译通过。" : "编译失败。",
                Compile = new PiaAuditCompileSnapshot
                {
                    SourceSha256 = JsonPayloadHasher.Sha256Hex(source),
                    Source = source,
                    Success = outcome.Success,
                    Diagnostics = outcome.Diagnostics,
                    ElapsedMilliseconds = watch.ElapsedMilliseconds
                }
            });
            // A failed compile is returned, not thrown; the caller decides whether to ask for a
            // repair.
            return outcome;
        }

        /// <summary>
        /// Calls Run on this (the UI) thread, as the Excel objects require; returns null on
        /// success, else the exception text. A Run on the UI thread cannot be stopped from
        /// outside, so the run time-out is reported once Run returns; the workbook keeps whatever
        /// Run did before it ended.
        /// </summary>
        private string ExecutePiaAssemblyLogged(Assembly assembly, string flowId, string stage, int attempt, PiaAuditLogWriter auditWriter)
        {
            // The work state becomes "running" here and may be switched to "timeout" below once
            // the run has returned.
            _piaWorkState = "running";
            SetStatus("正在执行代码...");
            Stopwatch watch = Stopwatch.StartNew();
            object result = null;
            string error = null;
            try
            {
                // Runs synchronously on the calling thread; no cancellation token is passed, so
                // the operation's cancellation source cannot stop it.
                result = ExecuteCompiledPiaOperation(assembly);
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by the invoked code in
                // TargetInvocationException. Unwrapping reports the generated code's own exception
                // type, message and stack trace instead of the wrapper's.
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                error = inner.GetType().FullName + ": " + inner.Message + Environment.NewLine + inner.StackTrace;
            }

            watch.Stop();
            // The limit is floored at 1 second: with a setting of 0, a 1500 ms run exceeds 1000 ms
            // and is flagged. A run can both succeed and time out.
            bool timedOut = watch.ElapsedMilliseconds > Math.Max(1, _piaRunTimeoutSeconds) * 1000L;
            // Reset to empty on success, so an earlier run's error does not linger.
            _lastPiaRunError = error ?? string.Empty;
            if (error == null)
            {
                AddLog("success", "执行完成。", "耗时: " + FormatElapsed(watch.ElapsedMilliseconds));
                // A null return value logs only the completion line.
                if (result != null)
                {
                    AddLog("success", "执行结果。", PiaBusinessSummaryFormatter.FormatValue(result));
                }
            }
            else
            {
                AddLog("error", "执行失败。", error);
            }

            // The timeout is an extra warning on top of the success or failure log; the audit
            // Status below still reflects only whether an exception occurred.
            if (timedOut)
            {
                _piaWorkState = "timeout";
                AddLog("warning", "执行超时。", "耗时 " + FormatElapsed(watch.ElapsedMilliseconds) + " 超过运行超时设置 " + _piaRunTimeoutSeconds + " 秒。");
            }

            // The return value is recorded as its invariant-culture string passed through
            // SafeJson, and stays null when Run returned nothing.
            TryAppendPiaAudit(auditWriter, new PiaAuditEvent
            {
                FlowId = flowId ?? string.Empty,
                Stage = stage ?? string.Empty,
                AttemptInFlow = attempt,
                EventType = "run",
                Status = error == null ? "success" : "error",
                Message = error == null ? "运行完成。" : "运行失败。",
                Exception = error,
                Run = new PiaAuditRunSnapshot
                {
                    Success = error == null,
                    TimedOut = timedOut,
                    ReturnValueJson = result == null ? null : SafeJson(Convert.ToString(result, CultureInfo.InvariantCulture)),
                    Exception = error,
                    ElapsedMilliseconds = watch.ElapsedMilliseconds
                }
            });
            return error;
        }

        /// <summary>
        /// With PiaAutoBackupEnabled, copies the active workbook as it is now (unsaved changes
        /// included) into the backups folder through BackupService. A failed backup is logged and
        /// the run goes on.
        /// </summary>
        private void TryBackupPiaWorkbook(string flowId, string taskId, PiaAuditLogWriter auditWriter)
        {
            // When backups are disabled, no audit event is written at all.
            if (!_settings.PiaAutoBackupEnabled)
            {
                return;
            }

            Stopwatch watch = Stopwatch.StartNew();
            // Enabled is set up front, so a failed backup is recorded as enabled-but-failed, which
            // tells it apart from a disabled backup (no event).
            var audit = new PiaAuditBackupSnapshot { Enabled = true };
            string tempPath = null;
            try
            {
                Excel.Workbook workbook = _excelApplication.ActiveWorkbook;
                if (workbook == null)
                {
                    // A missing workbook goes through the same catch as any other failure: logged
                    // as a warning, and the run continues.
                    throw new InvalidOperationException("没有打开的工作簿。");
                }

                audit.WorkbookName = workbook.Name;
                audit.WorkbookFullName = workbook.FullName;
                string extension = Path.GetExtension(workbook.Name);
                // The GUID keeps temp names unique. The workbook's own extension is kept so the
                // copy has the same format; a name without an extension gets .xlsx.
                tempPath = Path.Combine(Path.GetTempPath(), "excelai_backup_" + Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(extension) ? ".xlsx" : extension));
                // SaveCopyAs writes the current in-memory state to the temp path without changing
                // the workbook's own path or saved flag.
                workbook.SaveCopyAs(tempPath);
                // The snapshot is made from the temp copy into the effective backup directory; the
                // temp copy itself is deleted in finally.
                BackupSnapshot snapshot = new BackupService(_paths, GetEffectivePiaBackupDirectory()).CreateSnapshot(tempPath, taskId);
                // Records the real workbook path, since the snapshot's source file was the temp
                // copy.
                snapshot.SourceWorkbookPath = workbook.FullName;
                // Updated only on success, so a failed backup leaves the previous latest backup in
                // place.
                _latestWorkbookBackup = snapshot;
                audit.Success = true;
                audit.BackupId = snapshot.SnapshotId;
                audit.SnapshotPath = snapshot.SnapshotPath;
                // The prompt-history entry for this flow is linked to the backup only when an
                // archive service exists.
                _archiveLogService?.UpdatePiaPromptHistoryBackup(flowId, snapshot.SnapshotId, snapshot.SnapshotPath, "success");
                AddLog("success", "已备份工作簿。", snapshot.SnapshotPath, snapshot.SnapshotPath);
            }
            catch (Exception ex)
            {
                audit.Reason = ex.Message;
                AddLog("warning", "工作簿备份失败，继续运行。", ex.Message);
            }
            finally
            {
                try
                {
                    // Cleanup errors are swallowed, so they neither hide the backup result nor
                    // stop the flow.
                    if (tempPath != null && File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }

                // Written in finally, so a backup attempt produces exactly one audit event whether
                // it succeeded or failed.
                audit.ElapsedMilliseconds = watch.ElapsedMilliseconds;
                TryAppendPiaAudit(auditWriter, new PiaAuditEvent
                {
                    FlowId = flowId ?? string.Empty,
                    EventType = "backup",
                    Status = audit.Success ? "success" : "warning",
                    Message = audit.Success ? "已备份工作簿。" : "工作簿备份失败。",
                    Backup = audit
                });
            }
        }

        /// <summary>
        /// What the model is told about the open workbook: names, selection, the active sheet's
        /// first used row as headers (typed from the row under it) and a few rows under it.
        /// </summary>
        private WorkbookContext BuildPiaWorkbookContext()
        {
            // On any interop error, whatever was filled so far is kept, and that partial context
            // is returned after the warning.
            var context = new WorkbookContext();
            try
            {
                Excel.Workbook workbook = _excelApplication.ActiveWorkbook;
                if (workbook == null)
                {
                    return context;
                }

                context.WorkbookName = workbook.Name;
                context.WorkbookPath = workbook.FullName;
                var profile = new WorkbookProfile { Name = workbook.Name, FullName = workbook.FullName, IsActive = true, IsSaved = workbook.Saved };
                // Every worksheet name goes into the inventory, not only the active sheet's.
                foreach (Excel.Worksheet sheet in workbook.Worksheets)
                {
                    profile.Sheets.Add(new SheetProfile { SheetName = sheet.Name });
                }

                context.Inventory.Workbooks.Add(profile);
                Excel.Range selection = _excelApplication.Selection as Excel.Range;
                // When the selection is not a range (e.g. a chart or shape), the cast gives null
                // and the address is empty.
                context.SelectionAddress = selection == null ? string.Empty : selection.get_Address();
                // A non-worksheet active sheet, such as a chart sheet, gives null and ends the
                // context after names and selection.
                Excel.Worksheet active = _excelApplication.ActiveSheet as Excel.Worksheet;
                if (active == null)
                {
                    return context;
                }

                context.ActiveSheetName = active.Name;
                // UsedRange need not start at A1; the row and column indexes below are relative to
                // it, so the headers come from its first used row.
                Excel.Range used = active.UsedRange;
                int columns = Math.Min(used.Columns.Count, PiaContextMaxColumns);
                int rows = used.Rows.Count;
                var headers = new List<string>();
                for (int c = 1; c <= columns; c++)
                {
                    // A blank header becomes "列" plus the column number, e.g. the third column
                    // gives "列3".
                    string name = CellText(used, 1, c);
                    headers.Add(string.IsNullOrWhiteSpace(name) ? "列" + c : name);
                    // The type comes from the raw Value2 of the row under the header. Value2
                    // returns dates as doubles, so date columns are reported as number. With only
                    // one row the sample is null, and every column is reported as empty.
                    object sample = rows > 1 ? ((Excel.Range)used.Cells[2, c]).Value2 : null;
                    context.WorksheetHeaders.Add(new WorksheetHeaderInfo
                    {
                        WorksheetColumnName = headers[c - 1],
                        WorksheetColumnDataType = sample is double ? "number" : sample is bool ? "boolean" : sample == null ? "empty" : "text"
                    });
                }

                // Rows 2 to min(rows, 6): a used range of 3 rows gives samples from rows 2 and 3,
                // and a 1-row range gives none.
                for (int r = 2; r <= Math.Min(rows, PiaContextSampleRowCount + 1); r++)
                {
                    var row = new Dictionary<string, string>();
                    for (int c = 1; c <= columns; c++)
                    {
                        // Two columns with the same header share one key, so the later column's
                        // value replaces the earlier one in that row.
                        row[headers[c - 1]] = CellText(used, r, c);
                    }

                    context.SampleRows.Add(row);
                }
            }
            catch (Exception ex)
            {
                AddLog("warning", "读取工作簿上下文失败。", ex.Message);
            }

            return context;
        }

        private static string CellText(Excel.Range range, int row, int column)
        {
            // Text is what the cell displays, so values arrive formatted (dates, separators,
            // number formats) rather than raw.
            return Convert.ToString(((Excel.Range)range.Cells[row, column]).Text, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Reads the page's imageAttachments (dataBase64 without or with a data-URL prefix);
        /// items without data are dropped.
        /// </summary>
        private IReadOnlyList<ChatImageAttachment> ParsePiaImageAttachments(JObject message)
        {
            var result = new List<ChatImageAttachment>();
            // A missing or non-array imageAttachments yields an empty list, and non-object items
            // are skipped.
            foreach (JObject item in (message?["imageAttachments"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string data = (item.Value<string>("dataBase64") ?? string.Empty).Trim();
                // For "data:image/png;base64,AAAA" the comma is found and only "AAAA" is kept. A
                // data: prefix without a comma gives -1, and the string is kept whole.
                int comma = data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? data.IndexOf(',') : -1;
                data = comma >= 0 ? data.Substring(comma + 1) : data;
                // Items whose data is empty after trimming and prefix removal are dropped.
                if (data.Length == 0)
                {
                    continue;
                }

                // MIME type defaults to image/png. Without sizeBytes the size is estimated from
                // the base64 length: 8 characters give 6 bytes. Padding is not subtracted, so 4
                // characters ending in "==" count as 3 bytes although they hold 1.
                result.Add(new ChatImageAttachment
                {
                    Id = item.Value<string>("id") ?? string.Empty,
                    FileName = item.Value<string>("fileName") ?? string.Empty,
                    MimeType = item.Value<string>("mimeType") ?? "image/png",
                    Base64Data = data,
                    SizeBytes = item.Value<long?>("sizeBytes") ?? (data.Length / 4L) * 3L,
                    Source = item.Value<string>("source") ?? string.Empty,
                    Sha256 = item.Value<string>("sha256") ?? string.Empty
                });
            }

            return result;
        }

        /// <summary>
        /// Drops null items and copies every field into a new object. Strings are immutable, so
        /// sharing Base64Data between copies is harmless.
        /// </summary>
        private static IReadOnlyList<ChatImageAttachment> ClonePiaImageAttachments(IEnumerable<ChatImageAttachment> attachments)
        {
            return (attachments ?? Enumerable.Empty<ChatImageAttachment>())
                .Where(x => x != null)
                .Select(x => new ChatImageAttachment
                {
                    Id = x.Id,
                    FileName = x.FileName,
                    MimeType = x.MimeType,
                    Base64Data = x.Base64Data,
                    SizeBytes = x.SizeBytes,
                    Source = x.Source,
                    Sha256 = x.Sha256
                })
                .ToList();
        }

        /// <summary>
        /// One line per image, with the hash cut to its first 12 characters and omitted when empty,
        /// e.g. "a.png (image/png, 2048 bytes, sha256=&lt;12 chars&gt;)".
        /// </summary>
        private static string FormatPiaImageAttachmentLog(IEnumerable<ChatImageAttachment> attachments)
        {
            return string.Join(Environment.NewLine, (attachments ?? Enumerable.Empty<ChatImageAttachment>())
                .Where(x => x != null)
                .Select(x => (x.FileName ?? string.Empty) + " (" + (x.MimeType ?? string.Empty) + ", " +
                    x.SizeBytes.ToString(CultureInfo.InvariantCulture) + " bytes" +
                    (string.IsNullOrEmpty(x.Sha256) ? string.Empty : ", sha256=" + x.Sha256.Substring(0, Math.Min(12, x.Sha256.Length))) + ")"));
        }

        /// <summary>
        /// Audit writing never breaks the flow; the writer's HTML becomes the page's latest audit.
        /// </summary>
        private void TryAppendPiaAudit(PiaAuditLogWriter auditWriter, PiaAuditEvent auditEvent)
        {
            if (auditWriter == null)
            {
                return;
            }

            try
            {
                // Any exception from Append is swallowed, and the HTML path is updated only after
                // an append succeeds.
                auditWriter.Append(auditEvent);
                _latestPiaAuditHtmlPath = auditWriter.HtmlPath;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null config records empty provider and model fields rather than failing.
        /// </summary>
        private static PiaAuditModelSnapshot BuildPiaAuditModelSnapshot(AIModelConfig modelConfig, double? temperature, bool enableThinking)
        {
            return new PiaAuditModelSnapshot
            {
                ProviderName = modelConfig?.ProviderName ?? string.Empty,
                ProviderType = modelConfig?.ProviderType ?? string.Empty,
                Model = modelConfig?.Model ?? string.Empty,
                Temperature = temperature,
                EnableThinking = enableThinking
            };
        }

        /// <summary>
        /// The call id prefers the diagnostics' id and then the one put on the request's gateway
        /// context by EnsurePiaGatewayTraceContext. Attachments are kept only as summaries, without
        /// image bytes or extracted text, and the context is stored in the compact form from the
        /// prompt builder, passed through SafeJson.
        /// </summary>
        private static PiaAuditRequestSnapshot BuildPiaAuditRequestSnapshot(ChatTaskRequest request, ModelCallDiagnostics diagnostics)
        {
            return new PiaAuditRequestSnapshot
            {
                TaskId = request?.TaskId ?? string.Empty,
                AiCallId = diagnostics?.AiCallId ?? request?.GatewayClientContext?.AiCallId ?? string.Empty,
                Prompt = request?.UserPrompt ?? string.Empty,
                ContextJson = SafeJson(ExcelAIPromptBuilder.BuildPiaCompactContext(request?.Context, request?.UserPrompt, request?.TaskId)),
                ImageAttachments = (request?.ImageAttachments ?? new List<ChatImageAttachment>()).Where(x => x != null).Select(x => new ChatImageAttachmentSummary
                {
                    Id = x.Id, FileName = x.FileName, MimeType = x.MimeType, SizeBytes = x.SizeBytes, Source = x.Source, Sha256 = x.Sha256
                }).ToList(),
                FileAttachments = (request?.FileAttachments ?? new List<ChatFileAttachment>()).Where(x => x != null).Select(x => new ChatFileAttachmentSummary
                {
                    Id = x.Id, FileName = x.FileName, MimeType = x.MimeType, Kind = x.Kind, SizeBytes = x.SizeBytes, Source = x.Source, Sha256 = x.Sha256
                }).ToList(),
                HttpEndpoint = diagnostics?.Endpoint,
                HttpPayloadJson = diagnostics?.RequestPayloadJson,
                FinalHttpPayloadJson = diagnostics?.FinalRequestPayloadJson,
                ClientPayloadHash = diagnostics?.ClientPayloadHash,
                ClientRawBodyHash = diagnostics?.ClientRawBodyHash,
                FinalPayloadHash = diagnostics?.FinalPayloadHash,
                FinalRawBodyHash = diagnostics?.FinalRawBodyHash,
                MessagesHash = diagnostics?.MessagesHash,
                SystemPromptHash = diagnostics?.SystemPromptHash,
                UserPromptHash = diagnostics?.UserPromptHash
            };
        }

        private static PiaAuditResponseSnapshot BuildPiaAuditResponseSnapshot(PythonScriptGenerationResponse response)
        {
            // Fills the diagnostics part first, then adds the raw response, explanation and
            // output; Output takes the response's PythonScript field.
            PiaAuditResponseSnapshot snapshot = BuildPiaAuditResponseSnapshot(response?.ModelCallDiagnostics);
            snapshot.RawResponse = response?.RawResponse;
            snapshot.Output = response?.PythonScript;
            snapshot.Explanation = response?.Explanation;
            return snapshot;
        }

        private static PiaAuditResponseSnapshot BuildPiaAuditResponseSnapshot(ModelCallDiagnostics diagnostics)
        {
            // Missing diagnostics give zero elapsed time, zero fallbacks and false for the
            // thinking fallback.
            return new PiaAuditResponseSnapshot
            {
                HttpStatusCode = diagnostics?.HttpStatusCode,
                ElapsedMilliseconds = diagnostics?.ElapsedMilliseconds ?? 0,
                FallbackCount = diagnostics?.FallbackCount ?? 0,
                ThinkingFallbackTriggered = diagnostics?.ThinkingFallbackTriggered ?? false,
                UsageJson = diagnostics?.UsageJson,
                ErrorResponseBody = diagnostics?.ErrorResponseBody
            };
        }

        /// <summary>
        /// Every model call carries the submission's id, one trace id per request and its own
        /// call id, so the gateway's records and the audit log can be matched.
        /// </summary>
        private void EnsurePiaGatewayTraceContext(ChatTaskRequest request, PiaAuditLogWriter auditWriter)
        {
            if (request == null)
            {
                return;
            }

            // A request without a gateway context gets a new one, stored back on the request so
            // later calls reuse it.
            GatewayClientContext context = request.GatewayClientContext ?? (request.GatewayClientContext = BuildGatewayClientContextForGateway(true));
            // The submission id comes from the audit writer first, then an id already on the
            // context, then the task id.
            context.SubmissionId = auditWriter?.SubmissionId ?? context.SubmissionId ?? request.TaskId;
            // An existing trace id is kept, so repeated calls for one request share it, while each
            // call gets a new call id on the next line.
            context.TraceId = string.IsNullOrWhiteSpace(context.TraceId) ? "trace_" + Guid.NewGuid().ToString("N") : context.TraceId;
            context.AiCallId = "aicall_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Collects the stream events of one model call (ModelStreamDiagnostics is bound to this
        /// async flow) into _piaModelStreamDiagnosticEvents, which then holds the latest call.
        /// </summary>
        private IDisposable BeginPiaModelStreamDiagnosticsCapture(
            ChatTaskRequest request,
            string modelDisplayName,
            string stage,
            string flowId,
            int attemptInFlow,
            int callSerial)
        {
            // The lock is needed because the capture callback below adds to the same list;
            // clearing first means the list holds only the latest call.
            lock (_piaModelStreamDiagnosticEvents)
            {
                _piaModelStreamDiagnosticEvents.Clear();
                // The first entry labels the call, ending in "attempt / serial", e.g. "… | 2 / 3"
                // for attempt 2 and the third call.
                _piaModelStreamDiagnosticEvents.Add(new ModelStreamDiagnosticEvent
                {
                    Timestamp = DateTimeOffset.Now,
                    EventType = "call",
                    TaskId = request?.TaskId,
                    ProviderName = request?.ModelConfig?.ProviderName,
                    ProviderType = request?.ModelConfig?.ProviderType,
                    Model = request?.ModelConfig?.Model,
                    Message = modelDisplayName + " | " + stage + " | " + flowId + " | " + attemptInFlow + " / " + callSerial
                });
            }

            // The handle returned by ModelStreamDiagnostics.BeginCapture is passed straight to the
            // caller.
            return ModelStreamDiagnostics.BeginCapture(evt =>
            {
                lock (_piaModelStreamDiagnosticEvents)
                {
                    // The opening call entry counts toward the maximum; events past it are dropped
                    // silently.
                    if (_piaModelStreamDiagnosticEvents.Count < PiaModelStreamDiagnosticsMaxEvents)
                    {
                        _piaModelStreamDiagnosticEvents.Add(evt);
                    }
                }
            });
        }

        private void TrySavePiaPromptHistoryRequest(DateTime sentAt, string flowId, ChatTaskRequest request, string modelDisplayName)
        {
            try
            {
                // Only the user's own text is extracted from the merged prompt, so the file
                // catalog and repair supplements are not stored. A blank result saves nothing.
                string prompt = ExtractUserPromptFromMergedPrompt(request?.UserPrompt);
                if (_archiveLogService != null && !string.IsNullOrWhiteSpace(prompt))
                {
                    _archiveLogService.UpsertPiaPromptHistoryItem(sentAt, flowId, request?.TaskId, modelDisplayName, prompt);
                }
            }
            catch (Exception ex)
            {
                AddLog("warning", "保存提示词历史失败。", ex.Message);
            }
        }

        private static bool IsPiaGatewayModelConfig(AIModelConfig modelConfig)
        {
            // The provider type is trimmed and compared case-insensitively with the gateway type.
            return string.Equals((modelConfig?.ProviderType ?? string.Empty).Trim(), ModelAccessModeResolver.GatewayProviderType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 850 gives "850 ms", 1234 gives "1.2 秒", 75000 gives "1 分 15 秒".
        /// </summary>
        private static string FormatElapsed(long milliseconds)
        {
            if (milliseconds < 1000)
            {
                // Negative input is clamped, so -5 gives "0 ms".
                return Math.Max(0, milliseconds).ToString(CultureInfo.InvariantCulture) + " ms";
            }

            if (milliseconds < 60000)
            {
                // One decimal place in invariant culture: 59999 gives "60.0 秒", still under the
                // minute branch.
                return (milliseconds / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + " 秒";
            }

            // Integer division truncates: 119999 gives "1 分 59 秒", and hours are shown as minutes,
            // e.g. 3600000 gives "60 分 0 秒".
            return (milliseconds / 60000).ToString(CultureInfo.InvariantCulture) + " 分 " + (milliseconds % 60000 / 1000).ToString(CultureInfo.InvariantCulture) + " 秒";
        }

        /// <summary>
        /// Unset or not a number gives the settings' default 0.1; otherwise clamped to 0..1, as the store does.
        /// </summary>
        private static double NormalizePiaTemperature(double? temperature)
        {
            if (temperature == null || double.IsNaN(temperature.Value))
            {
                return 0.1;
            }

            // Out-of-range values are clamped: 1.5 gives 1 and -0.2 gives 0.
            return Math.Max(0d, Math.Min(1d, temperature.Value));
        }
    }
}
