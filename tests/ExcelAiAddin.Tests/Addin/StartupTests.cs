using System.Linq;
using Xunit;

namespace ExcelAiAddin.Tests.Addin
{
    public sealed class StartupTests
    {
        [Fact]
        public void PageReadyGetsTheStateAndClearLogsAndResetTemplateChangeIt()
        {
            using (var h = AddinHarness.Start())
            {
                var state = h.State;
                Assert.Equal("idle", (string)state["workState"]);
                Assert.Contains("public void Run(Excel.Application app)", (string)state["generatedSource"]);
                Assert.Contains(state["modelOptions"], option => (string)option["providerName"] == "ExcelAiGateway");

                // The page-start read of the login options fails on the closed gateway port and
                // logs it in the background; clearLogs comes after it.
                h.WaitForState(s => s["logs"].Any(x => (string)x["message"] == "读取登录/注册入口配置失败。"));
                h.Post(new { type = "clearLogs" });
                state = h.WaitForState(s => (string)s["statusText"] == "任务动态已清空。");
                Assert.Empty(state["logs"]);

                h.Post(new { type = "resetTemplate" });
                state = h.WaitForState(s => (string)s["statusText"] == "已重置为默认模板。");
                Assert.Equal("源码已重置。", (string)state["logs"].Last()["message"]);

                // A malformed message is caught by the handler and ends as a log entry.
                h.Post("{not json");
                state = h.WaitForState(s => s["logs"].Any(x => (string)x["message"] == "处理 WebView2 消息失败。"));
            }
        }
    }
}
