/*
 * Drives the prompt history dialog end to end through the add-in harness. Requests posted to the
 * pane build up history, and the dialog opened from the pane is then sent commands whose replies
 * come back as dialog state. Open has to run first, because the state is read only after the
 * dialog is sent pageReady. The tests cover three things: deleting a history item and reusing one,
 * archive folder and file operations that must persist in the config home across a second harness,
 * and a blank folder name that is refused with a toast.
 */
using System.IO;
using System.Linq;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExcelAiAddin.Tests.Addin
{
    public sealed class HistoryDialogTests
    {
        /// <summary>
        /// The page function that carries the dialog's state; passing it to WebDialog.Send makes
        /// the returned JObject the state delivered through it.
        /// </summary>
        private const string Fn = "receivePiaPromptHistoryDialogState";

        /// <summary>
        /// Appends a fenced C# block holding an empty PiaGeneratedOperation.Run, so the text before
        /// the block is what the history entry starts with, which the StartsWith check below relies
        /// on.
        /// </summary>
        private static string Request(string text)
        {
            return text + "\n```csharp\nusing Excel = Microsoft.Office.Interop.Excel;\npublic class PiaGeneratedOperation\n{\n    public void Run(Excel.Application app)\n    {\n    }\n}\n```";
        }

        /// <summary>
        /// Opens the dialog with a 300-item limit and then sends pageReady; the first state comes
        /// from that second step, so callers must use this return value.
        /// </summary>
        private static JObject Open(AddinHarness h, out WebView2 dialog)
        {
            dialog = WebDialog.Open(h, new { type = "openPromptHistoryDialog", limit = 300 });
            return WebDialog.Send(dialog, new { type = "pageReady" }, Fn);
        }

        private static JToken Node(JToken node, string label)
        {
            // Searches every nested children entry at any depth, matching folders by name and
            // archived prompts by prompt text; the first match wins and null comes back if none
            // matches, so labels must be unique within a tree for the path lookups below.
            return node.SelectTokens("$..children[*]").FirstOrDefault(x => (string)x["name"] == label || (string)x["prompt"] == label);
        }

        private static string[] Labels(JToken node)
        {
            // Lists only the direct children in their stored order, taking name for folders and
            // prompt for files, which is what the order assertions compare.
            return node["children"].Select(x => (string)((bool)x["isDirectory"] ? x["name"] : x["prompt"])).ToArray();
        }

        [Fact]
        public void SubmittedRequestsAppearOneIsDeletedOneIsAppliedBack()
        {
            // The stub fixture is created before the harness and disposed after it, so it outlives
            // every model request in the test.
            using (new LocalCodexStubFixture())
            using (var h = AddinHarness.StartDirect())
            {
                h.Post(new { type = "generate", prompt = Request("第一个请求"), autoRunEnabled = false });
                // Requiring isBusy to be false keeps the second generate from being posted while
                // the first is still running.
                h.WaitForState(s => s["promptHistory"].Count() == 1 && !(bool)s["isBusy"], 90000);
                h.Post(new { type = "generate", prompt = Request("第二个请求"), autoRunEnabled = false });
                h.WaitForState(s => s["promptHistory"].Count() == 2 && !(bool)s["isBusy"], 90000);

                JObject state = Open(h, out WebView2 dialog);
                JToken[] items = state["historyItems"].ToArray();
                Assert.Equal(2, items.Length);
                // The newest request comes first, so items[1] is the older one, which is deleted
                // next.
                Assert.StartsWith("第二个请求", (string)items[0]["prompt"]);
                state = WebDialog.Send(dialog, new { type = "deletePromptHistoryItem", historyKey = (string)items[1]["historyKey"] }, Fn);
                Assert.Equal("对话记录已删除。", (string)state["toastMessage"]);
                Assert.Single(state["historyItems"]);
                // The deletion must reach the pane's own history as well, not just the dialog's
                // list.
                h.WaitForState(s => s["promptHistory"].Count() == 1);

                // Read from the snapshot taken before the deletion, which is still valid because
                // only items[1] was removed.
                string prompt = (string)items[0]["prompt"];
                dialog.PostWebMessageFromPage(JObject.FromObject(new { type = "applyPromptFromHistoryDialog", prompt, mode = "fill" }).ToString());
                // Fill mode is checked through the scripts the pane ran: there must be a
                // replacePrompt call that carries the prompt text.
                Assert.Contains(h.Scripts, x => x.Contains("replacePrompt(") && x.Contains("第二个请求"));
                // Send mode resubmits the prompt, so the history grows back to two entries once
                // that run finishes.
                dialog.PostWebMessageFromPage(JObject.FromObject(new { type = "applyPromptFromHistoryDialog", prompt, mode = "send" }).ToString());
                h.WaitForState(s => s["promptHistory"].Count() == 2 && !(bool)s["isBusy"], 90000);
            }
        }

        [Fact]
        public void ArchiveFoldersFollowEachStepAndSurviveARestart()
        {
            // Declared outside the first using block so the second harness can start on the same
            // config directory and read back the persisted archive.
            string home;
            using (var h = AddinHarness.Start())
            {
                home = h.ConfigHome;
                JObject state = Open(h, out WebView2 dialog);
                // root is the parent path for top-level folders; the node paths returned here are
                // the handles that later commands use.
                state = WebDialog.Send(dialog, new { type = "createArchiveDirectory", parentPath = "root", name = "报表" }, Fn);
                string reports = (string)Node(state["archiveTree"], "报表")["path"];
                state = WebDialog.Send(dialog, new { type = "createArchiveDirectory", parentPath = "root", name = "汇总" }, Fn);
                string summary = (string)Node(state["archiveTree"], "汇总")["path"];
                // Later commands still address the renamed folder by the path captured before the
                // rename.
                state = WebDialog.Send(dialog, new { type = "renameArchiveDirectory", archivePath = reports, name = "月报" }, Fn);
                Assert.Equal("目录已重命名。", (string)state["toastMessage"]);
                // After the rename, folders keep their creation order rather than being re-sorted
                // by name.
                Assert.Equal(new[] { "月报", "汇总" }, Labels(state["archiveTree"]));

                // The first archive call supplies a timestamp and the second omits it; both must
                // be accepted and kept in insertion order.
                WebDialog.Send(dialog, new { type = "archiveHistoryPrompt", directoryPath = reports, prompt = "统计销售额", timestamp = "2025-01-02 03:04:05" }, Fn);
                state = WebDialog.Send(dialog, new { type = "archiveHistoryPrompt", directoryPath = reports, prompt = "统计利润" }, Fn);
                Assert.Equal("已存入存档目录。", (string)state["toastMessage"]);
                Assert.Equal(new[] { "统计销售额", "统计利润" }, Labels(Node(state["archiveTree"], "月报")));

                string sales = (string)Node(state["archiveTree"], "统计销售额")["path"];
                string profit = (string)Node(state["archiveTree"], "统计利润")["path"];
                // orderedPaths gives the folder's files in their new order, and the tree must
                // follow it.
                state = WebDialog.Send(dialog, new { type = "reorderArchiveFiles", parentPath = reports, selectedPath = profit, orderedPaths = new[] { profit, sales } }, Fn);
                Assert.Equal(new[] { "统计利润", "统计销售额" }, Labels(Node(state["archiveTree"], "月报")));
                state = WebDialog.Send(dialog, new { type = "moveArchiveNode", archivePath = sales, targetPath = summary }, Fn);
                Assert.Equal("存档已移动。", (string)state["toastMessage"]);
                Assert.Equal(new[] { "统计销售额" }, Labels(Node(state["archiveTree"], "汇总")));
                // Moving summary up among root's children puts it ahead of the renamed folder.
                state = WebDialog.Send(dialog, new { type = "moveArchiveNodeWithinFolder", archivePath = summary, direction = "up" }, Fn);
                Assert.Equal(new[] { "汇总", "月报" }, Labels(state["archiveTree"]));
                // Deleting the folder also drops the file still inside it, leaving only summary
                // with the file that was moved there.
                state = WebDialog.Send(dialog, new { type = "deleteArchiveNode", archivePath = reports, parentPath = "root" }, Fn);
                Assert.Equal("存档已删除。", (string)state["toastMessage"]);
                Assert.Equal(new[] { "汇总" }, Labels(state["archiveTree"]));
                // Closing is posted as raw page JSON, and the wait for disposal makes sure the
                // dialog is gone before the harness is disposed.
                dialog.PostWebMessageFromPage("{\"type\":\"closeHistoryDialog\"}");
                WebDialog.Wait(() => dialog.IsDisposed);
            }

            // The new harness on the same home must rebuild the tree exactly as it was left.
            using (var h = AddinHarness.Start(configHome: home))
            {
                JObject state = Open(h, out _);
                Assert.Equal(new[] { "汇总" }, Labels(state["archiveTree"]));
                Assert.Equal(new[] { "统计销售额" }, Labels(Node(state["archiveTree"], "汇总")));
            }
        }

        [Fact]
        public void ABlankFolderNameComesBackAsTheToast()
        {
            using (var h = AddinHarness.Start())
            {
                Open(h, out WebView2 dialog);
                // A name made only of spaces counts as blank, so the reply carries the error toast
                // and root stays empty.
                JObject state = WebDialog.Send(dialog, new { type = "createArchiveDirectory", parentPath = "root", name = "  " }, Fn);
                Assert.Equal("目录名称不能为空。", (string)state["toastMessage"]);
                Assert.Empty(state["archiveTree"]["children"]);

                // The pane's own archive button reaches the same command and the open dialog.
                int before = dialog.ExecutedScripts.Count;
                h.Post(new { type = "archiveHistoryPrompt", directoryPath = "root", prompt = "统计销售额", limit = 300 });
                // before is the number of scripts the dialog had already run, so only scripts
                // issued after the pane's post are searched for the archive toast and the prompt.
                WebDialog.Wait(() => dialog.ExecutedScripts.Skip(before).Any(x => x.Contains("已存入存档目录。") && x.Contains("统计销售额")));
            }
        }
    }
}
