/*
 * Runs the add-in in Direct mode against the LocalCodex stub and checks generation with and
 * without auto-run, compile checks, repair, model tests, model switching and an empty prompt, all
 * by posted page messages and pushed state. StartDirect limits automatic compile and repair to one
 * attempt each, so failures end quickly. Cell reads a worksheet value on the UI thread, and HasLog
 * searches the pushed log entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAiAddin.Tests.Addin
{
    /// <summary>
    /// Direct mode with the model stand-in (stubs/Gateway) where the catalog's provider
    /// LocalCodex points: http://127.0.0.1:8787/v1.
    /// </summary>
    public sealed class GenerationTests : IClassFixture<LocalCodexStubFixture>
    {
        /// <summary>
        /// Run sets C2 and returns an array; the result log joins its items with a full-width
        /// semicolon and writes 2.50 as 2.5, so the detail reads done；2.5.
        /// </summary>
        private const string WriteClass =
            "```csharp\n" +
            "using Excel = Microsoft.Office.Interop.Excel;\n" +
            "public class PiaGeneratedOperation\n" +
            "{\n" +
            "    public object Run(Excel.Application app)\n" +
            "    {\n" +
            "        Excel.Worksheet sheet = (Excel.Worksheet)app.ActiveSheet;\n" +
            "        ((Excel.Range)sheet.Cells[2, 3]).Value2 = \"done\";\n" +
            "        return new object[] { \"done\", 2.50 };\n" +
            "    }\n" +
            "}\n" +
            "```";

        /// <summary>
        /// Fails with CS0029 because a string is assigned to an int.
        /// </summary>
        private const string BrokenClass = "public class PiaGeneratedOperation { public void Run() { int x = \"a\"; } }";

        private static AddinHarness StartDirect()
        {
            // These settings are merged over the Direct-mode defaults that
            // AddinHarness.StartDirect writes into providers.json.
            return AddinHarness.StartDirect(new { PiaAutoCompileMaxAttempts = 1, PiaAutoRunRepairMaxAttempts = 1 });
        }

        private static object Cell(AddinHarness h, int row, int column)
        {
            // Goes through Invoke so the Excel objects are read on the UI thread where the add-in
            // was built.
            return h.Invoke(() => ((Excel.Range)((Excel.Worksheet)h.Excel.ActiveSheet).Cells[row, column]).Value2);
        }

        private static bool HasLog(JObject state, string message, string detailPart = "")
        {
            // The default empty detailPart is contained in every string, so the check then matches
            // on the message alone; a missing detail counts as empty.
            return state["logs"].Any(x => (string)x["message"] == message && ((string)x["detail"] ?? string.Empty).Contains(detailPart));
        }

        [Fact]
        public void GenerateWithAutoRunChangesTheWorkbook()
        {
            using (var h = StartDirect())
            {
                h.Post(new { type = "generate", prompt = "在 C2 写入 done\n" + WriteClass, autoRunEnabled = true });
                JObject state = h.WaitForState(s => (string)s["statusText"] == "执行完成。", 90000);
                Assert.True(HasLog(state, "C# 内存编译成功。") && HasLog(state, "执行完成。"));
                // Single also fails if the result entry is logged more than once.
                Assert.Equal("done；2.5", (string)state["logs"].Single(x => (string)x["message"] == "执行结果。")["detail"]);
                Assert.True(HasLog(state, "已备份工作簿。"));
                Assert.Equal("done", Cell(h, 2, 3));
                Assert.False((bool)state["isBusy"]);
            }
        }

        [Fact]
        public void GenerateWithoutAutoRunThenExecute()
        {
            using (var h = StartDirect())
            {
                h.Post(new { type = "generate", prompt = "在 C2 写入 done\n" + WriteClass, autoRunEnabled = false });
                JObject state = h.WaitForState(s => (string)s["statusText"] == "源码已生成并通过编译。", 90000);
                // Without auto-run nothing is executed, so C2 is still empty.
                Assert.Null(Cell(h, 2, 3));
                Assert.Contains("\"done\"", (string)state["generatedSource"]);

                // Runs the source exactly as the state returned it.
                h.Post(new { type = "execute", source = (string)state["generatedSource"] });
                h.WaitForState(s => (string)s["statusText"] == "执行完成。", 90000);
                Assert.Equal("done", Cell(h, 2, 3));
            }
        }

        [Fact]
        public void CheckCodeReportsTheCompilerMessage()
        {
            using (var h = StartDirect())
            {
                h.Post(new { type = "checkCode", source = BrokenClass });
                JObject state = h.WaitForState(s => (string)s["statusText"] == "检查失败。", 90000);
                Assert.True(HasLog(state, "编译失败。", "CS0029"));
            }
        }

        [Fact]
        public void RepairGenerateAsksTheModelAgainWithTheError()
        {
            using (var h = StartDirect())
            {
                h.Post(new { type = "repairGenerate", source = BrokenClass });
                // The stand-in answers with the broken class it was sent, so the repair fails too.
                JObject state = h.WaitForState(s => (string)s["statusText"] == "生成失败：自动修正达到上限。", 90000);
                // The repair request sent to the model carries the compiler error, and the reply
                // holds the broken line unchanged.
                Assert.True(HasLog(state, "AI 提交内容。", "CS0029"));
                Assert.True(HasLog(state, "AI 返回内容。", "int x = \"a\""));
            }
        }

        [Fact]
        public void TestModelReportsTheAnswerAndModelChangedSelectsAnotherOption()
        {
            using (var h = StartDirect())
            {
                h.Post(new { type = "testModel", modelKey = "LocalCodex|gpt-5.4", prompt = "ping 42" });
                JObject state = h.WaitForState(s => ((string)s["modelTestStatus"]).StartsWith("测试成功", StringComparison.Ordinal), 60000);
                Assert.Equal("收到：ping 42", (string)state["modelTestOutput"]);

                h.Post(new { type = "modelChanged", modelKey = "LocalCodex|gpt-5.4-mini" });
                h.WaitForState(s => (string)s["selectedModelKey"] == "LocalCodex|gpt-5.4-mini");
            }
        }

        [Fact]
        public void AnEmptyRequestSendsNothing()
        {
            using (var h = StartDirect())
            {
                h.Post(new { type = "generate", prompt = "   ", autoRunEnabled = true });
                // A prompt of only spaces sends nothing: no log of a submitted request and no
                // history entry.
                JObject state = h.WaitForState(s => (string)s["statusText"] == string.Empty);
                Assert.False(HasLog(state, "AI 提交内容。"));
                Assert.Empty(state["promptHistory"]);
            }
        }
    }
}
