/*
 * Checks the log area's actions by recording what the pane hands to the desktop opener. The
 * constructor puts the stub's folder first on PATH and points OPENER_STUB_FILE at a per-instance
 * file, and Opened reads that file back one line per call. The tests cover opening the audit HTML
 * and a logged backup path after a generate, reporting a missing path, allowing one external URL
 * while blocking another, and showing the stream diagnostics of the last model call.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExcelAiAddin.Tests.Addin
{
    /// <summary>
    /// The log area's actions. What the pane opens goes to the desktop opener stand-in
    /// (stubs/opener/explorer.exe), which records each call in the file named by OPENER_STUB_FILE.
    /// </summary>
    public sealed class LogsTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own record file and
        /// does not see calls from other tests.
        /// </summary>
        private readonly string _openerFile = Path.Combine(Path.GetTempPath(), "opener-" + Guid.NewGuid().ToString("N") + ".txt");

        public LogsTests()
        {
            string opener = Path.Combine(StubProcess.RepositoryRoot(Path.Combine("stubs", "opener")), "stubs", "opener");
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // Checked first so repeated constructions do not keep prepending the same folder to
            // the process-wide PATH.
            if (!path.Split(Path.PathSeparator).Contains(opener))
            {
                Environment.SetEnvironmentVariable("PATH", opener + Path.PathSeparator + path);
            }

            Environment.SetEnvironmentVariable("OPENER_STUB_FILE", _openerFile);
        }

        /// <summary>
        /// Empty until the stub records its first call, because the file appears only then.
        /// </summary>
        private string[] Opened => File.Exists(_openerFile) ? File.ReadAllLines(_openerFile) : new string[0];

        private static JObject Generate(AddinHarness h, string value)
        {
            // The fenced code writes value into A1 of the active sheet. With autoRunEnabled set it
            // runs, and the wait ends on the completion status, so the returned state holds the
            // run's logs and audit path.
            string request = "在 A1 写入 " + value + "\n```csharp\nusing Excel = Microsoft.Office.Interop.Excel;\npublic class PiaGeneratedOperation\n{\n    public void Run(Excel.Application app)\n    {\n        ((Excel.Range)((Excel.Worksheet)app.ActiveSheet).Cells[1, 1]).Value2 = \"" + value + "\";\n    }\n}\n```";
            h.Post(new { type = "generate", prompt = request, autoRunEnabled = true });
            return h.WaitForState(s => (string)s["statusText"] == "执行完成。", 90000);
        }

        [Fact]
        public void AfterAGenerateTheAuditHtmlAndALoggedPathOpenAndAMissingPathIsReported()
        {
            string backups = Path.Combine(Path.GetTempPath(), "backups-" + Guid.NewGuid().ToString("N"));
            using (new LocalCodexStubFixture())
            using (var h = AddinHarness.StartDirect(new { PiaBackupDirectory = backups }))
            {
                string value = "checked-" + Guid.NewGuid().ToString("N");
                // Set before the run so the audit records thinking mode as on.
                h.Post(new { type = "setThinkingMode", thinkingMode = "reasoning" });
                JObject state = Generate(h, value);
                string html = (string)state["latestPiaAuditHtmlPath"];
                Assert.Contains(value, File.ReadAllText(html));
                h.Post(new { type = "openLatestAuditHtml" });
                // Waits for both the log entry and the stub's record, because either one can
                // arrive first.
                h.WaitForState(s => s["logs"].Any(x => (string)x["message"] == "已打开审计 HTML。") && Opened.Length == 1);
                // Each recorded line is the program, a tab, then the arguments; a file is opened
                // by passing its path as it is.
                Assert.Equal("explorer.exe\t" + html, Opened.Last());

                // The first log with an actionPath is the backup, which must sit in the configured
                // PiaBackupDirectory.
                string backup = (string)state["logs"].First(x => !string.IsNullOrEmpty((string)x["actionPath"]))["actionPath"];
                Assert.Equal(backups, Path.GetDirectoryName(backup));
                // Decoded so the backup path can be compared literally even where the HTML escapes
                // characters in it.
                string audit = System.Net.WebUtility.HtmlDecode(File.ReadAllText(html));
                Assert.Contains("最终状态</div><div class=\"v\">执行完成。<", audit);
                Assert.Contains("思考模式</div><div class=\"v\">开启<", audit);
                Assert.Contains("Latest backup</div><div class=\"v\">" + backup + "<", audit);
                h.Post(new { type = "openPathInExplorer", path = backup });
                h.WaitForState(s => Opened.Length == 2);
                // An existing path is opened with /select, unlike the plain audit open, so its
                // folder opens with the item selected.
                Assert.Equal("explorer.exe\t/select," + backup, Opened.Last());

                // A missing path is logged with the path as its detail and never reaches the
                // opener, so the count stays at 2.
                h.Post(new { type = "openPathInExplorer", path = backup + ".missing" });
                state = h.WaitForState(s => (string)s["logs"].Last()["message"] == "路径不存在，无法打开。");
                Assert.Equal(backup + ".missing", (string)state["logs"].Last()["detail"]);
                Assert.Equal(2, Opened.Length);
            }
        }

        [Fact]
        public void OpenExternalUrlOpensAnAllowedLegalUrlAndRefusesAnother()
        {
            using (var h = AddinHarness.Start())
            {
                h.Post(new { type = "openExternalUrl", url = "https://addin-legal.example/terms.html" });
                // Waits for either outcome within 5 seconds, so a refusal fails on the assertion
                // below rather than on a timeout.
                h.WaitForState(s => Opened.Length == 1 || s["logs"].Any(x => (string)x["message"] == "打开失败。"), 5000);
                Assert.Equal(new[] { "explorer.exe\thttps://addin-legal.example/terms.html" }, Opened);

                h.Post(new { type = "openExternalUrl", url = "https://elsewhere.example/terms.html" });
                h.WaitForState(s => (string)s["logs"].Last()["message"] == "已阻止打开不受信任的链接。");
                // The blocked URL is logged and not opened, so the single earlier call is all that
                // was recorded.
                Assert.Single(Opened);
            }
        }

        [Fact]
        public void OpenModelStreamDiagnosticsShowsTheEventsOfTheLastModelCall()
        {
            using (new LocalCodexStubFixture())
            using (var h = AddinHarness.StartDirect())
            {
                Generate(h, "checked");
                h.Post(new { type = "openModelStreamDiagnostics" });
                // The diagnostics window is found by its title among the open forms on the UI
                // thread, and its first control holds the text.
                string text = h.Invoke(() => Application.OpenForms.Cast<Form>().Single(x => x.Text == "模型流诊断").Controls[0].Text);
                Assert.Contains("call  LocalCodex / gpt-5.4", text);
                Assert.Contains("request", text);
                // The request is shown without a raw messages array, while the generated code
                // appears escaped inside the streamed text.
                Assert.DoesNotContain("\"messages\"", text);
                Assert.Contains("Value2 = \\\"checked\\\"", text);
                Assert.Contains("done", text);
            }
        }
    }
}
