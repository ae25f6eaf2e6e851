using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelAiAddin.Core.Services;

namespace ExcelAiAddin.Vsto.UI
{
    /// <summary>
    /// The log area's actions: the latest audit HTML, the paths named in log entries, the model
    /// stream diagnostics window and the data-cleaning examples.
    /// </summary>
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        private Form _piaStreamDiagnosticsForm;

        /// <summary>
        /// Opens the audit HTML of the latest submission: the one the generation recorded, else
        /// the newest HTML under the audit writer's folder.
        /// </summary>
        private void OpenLatestPiaAuditHtml()
        {
            string path = _latestPiaAuditHtmlPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                string auditRoot = Path.Combine(_paths.LogsDir, "ai-audit");
                path = Directory.Exists(auditRoot)
                    ? new DirectoryInfo(auditRoot).GetFiles("*.html", SearchOption.AllDirectories)
                        .OrderByDescending(x => x.LastWriteTimeUtc)
                        .Select(x => x.FullName)
                        .FirstOrDefault()
                    : null;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                AddLog("warning", "打开审计 HTML 失败。", "尚未生成审计 HTML。");
                return;
            }

            _latestPiaAuditHtmlPath = path;
            if (StartPiaExplorer(path, false))
            {
                AddLog("info", "已打开审计 HTML。", path);
            }
        }

        /// <summary>
        /// Shows a file selected in its folder, or opens a folder; a missing path is logged.
        /// </summary>
        private void OpenPathInExplorer(string path)
        {
            string target = (path ?? string.Empty).Trim();
            if (File.Exists(target) || Directory.Exists(target))
            {
                StartPiaExplorer(target, File.Exists(target));
                return;
            }

            AddLog("warning", "路径不存在，无法打开。", target.Length == 0 ? "未提供路径。" : target);
        }

        /// <summary>
        /// Hands a file, folder or web address to Windows Explorer, which opens it with its
        /// default program (select: opens the folder of a file with the file selected).
        /// </summary>
        private bool StartPiaExplorer(string target, bool select)
        {
            try
            {
                string arguments = (select ? "/select," : string.Empty) + "\"" + target + "\"";
                using (Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = false }))
                {
                }

                return true;
            }
            catch (Exception ex)
            {
                AddLog("warning", "打开失败。", target + Environment.NewLine + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A window listing the stream events of the last model call, as ModelStreamDiagnostics
        /// published them (already redacted); an open window is refreshed and brought forward.
        /// </summary>
        private void OpenPiaStreamDiagnosticsDialogFromUi()
        {
            List<ModelStreamDiagnosticEvent> events;
            lock (_piaModelStreamDiagnosticEvents)
            {
                events = _piaModelStreamDiagnosticEvents.ToList();
            }

            var text = new StringBuilder();
            foreach (ModelStreamDiagnosticEvent item in events)
            {
                text.Append('#').Append(item.Sequence).Append("  ").Append(item.Timestamp.ToString("HH:mm:ss.fff"))
                    .Append("  ").Append(item.EventType)
                    .Append(item.HttpStatusCode.HasValue ? "  HTTP " + item.HttpStatusCode.Value : string.Empty)
                    .Append("  ").Append(item.ProviderName).Append(" / ").Append(item.Model).Append("  ").AppendLine(item.Endpoint);
                if (!string.IsNullOrEmpty(item.Message))
                {
                    text.AppendLine("  " + item.Message);
                }

                if (!string.IsNullOrEmpty(item.Data))
                {
                    text.AppendLine("  " + item.Data.Replace("\n", "\n  "));
                }
            }

            if (_piaStreamDiagnosticsForm == null || _piaStreamDiagnosticsForm.IsDisposed)
            {
                _piaStreamDiagnosticsForm = new Form
                {
                    Text = UiText.T(_uiLanguage, "模型流诊断", "Model Stream Diagnostics"),
                    Width = 900,
                    Height = 600,
                    StartPosition = FormStartPosition.CenterScreen,
                    ShowInTaskbar = false
                };
                _piaStreamDiagnosticsForm.Controls.Add(new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Font = new Font(FontFamily.GenericMonospace, 9f)
                });
            }

            _piaStreamDiagnosticsForm.Controls[0].Text = events.Count == 0
                ? UiText.T(_uiLanguage, "尚无模型流事件。", "No model stream events yet.")
                : text.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            _piaStreamDiagnosticsForm.Show();
            _piaStreamDiagnosticsForm.Activate();
        }

        /// <summary>
        /// The data-cleaning button opens the example requests on their data-cleaning group.
        /// </summary>
        private void OpenPiaDataCleaningAssistant()
        {
            if (_webViewPageReady && _webView?.CoreWebView2 != null)
            {
                _webView.ExecuteScriptAsync("openPiaPromptExampleGroup('clean');");
            }
        }
    }
}
