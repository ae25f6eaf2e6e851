/*
 * Tests hold-to-talk speech input against SpeechStubFixture, whose token endpoint and WebSocket
 * URL are saved into the settings through the settings dialog. A session is driven by
 * speechStartHold, base64 audio chunks, and then speechStopHold to commit or speechCancelHold to
 * drop the text. Pane state shows the committed text, commit version, recording flag and status
 * text, and stub counters show tokens issued and connections opened.
 */
using System;
using System.Linq;
using ExcelAiAddin.Tests.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExcelAiAddin.Tests.Addin
{
    public sealed class SpeechTests
    {
        /// <summary>
        /// Status text HoldAndSpeak waits for before sending any chunk.
        /// </summary>
        private const string Listening = "已开始收音，识别文本将实时写入输入框。";

        [Fact]
        public void HoldTwoChunksAndReleaseCommitsTheTextCancelCommitsNothing()
        {
            using (var stub = new SpeechStubFixture())
            using (var h = AddinHarness.Start())
            {
                SaveSpeechSettingsInTheSettingsPage(h, true, "stub-app-key", stub);
                h.Post(new { type = "setThinkingMode", thinkingMode = "reasoning" });
                // The two chunks total 9600 bytes, and the stub's committed text reports 300 ms:
                // 32 bytes per millisecond, the same ratio as 4800 bytes to 150 ms further down.
                HoldAndSpeak(h, 3200, 6400);
                h.Post(new { type = "speechStopHold" });
                var state = h.WaitForState(s => (int)s["speechCommitVersion"] == 1);
                Assert.Equal("收到语音 300 毫秒，共 2 段。", (string)state["speechCommittedText"]);
                Assert.False((bool)state["speechRecording"]);

                // A cancelled hold ends the session with the cancel status and leaves the commit
                // version at 1.
                HoldAndSpeak(h, 3200);
                h.Post(new { type = "speechCancelHold" });
                state = h.WaitForState(s => (string)s["speechStatusText"] == "语音会话已取消。");
                Assert.Equal(1, (int)state["speechCommitVersion"]);
                Assert.False((bool)state["speechRecording"]);
            }
        }

        [Fact]
        public void DisabledSpeechOrNoAppKeyEndsInTheStatusTextWithoutAConnection()
        {
            using (var stub = new SpeechStubFixture())
            using (var h = AddinHarness.Start())
            {
                // An empty app key ends in a status message at once; turning speech off gives a
                // different message.
                SaveSpeechSettingsInTheSettingsPage(h, true, string.Empty, stub);
                h.Post(new { type = "speechStartHold" });
                h.WaitForState(s => (string)s["speechStatusText"] == "缺少阿里云 AppKey。请先在设置中配置。");

                SaveSpeechSettingsInTheSettingsPage(h, false, "stub-app-key", stub);
                h.Post(new { type = "speechStartHold" });
                var state = h.WaitForState(s => (string)s["speechStatusText"] == "语音输入未启用。请在设置中开启语音。");
                Assert.False((bool)state["speechRecording"]);
                // Neither refused start fetched a token or opened a connection on the stub.
                Assert.Equal(0, (int)stub.Stats()["tokensIssued"]);
                Assert.Equal(0, (int)stub.Stats()["connections"]);
            }
        }

        [Fact]
        public void AnExpiredTokenIsFetchedAgainOnce()
        {
            using (var stub = new SpeechStubFixture())
            using (var h = AddinHarness.Start())
            {
                SaveSpeechSettingsInTheSettingsPage(h, true, "stub-app-key", stub);
                HoldAndSpeak(h, 1600);
                h.Post(new { type = "speechStopHold" });
                h.WaitForState(s => (int)s["speechCommitVersion"] == 1);

                // The cached token is still fresh by its expiry time, but the service now refuses it.
                stub.ExpireTokens();
                // Counts trace the retry. The first session used one token and one connection.
                // This one is refused on its cached token, logs the refresh message, fetches a
                // second token and connects again: 2 tokens and 3 connections in all.
                HoldAndSpeak(h, 4800);
                h.Post(new { type = "speechStopHold" });
                var state = h.WaitForState(s => (string)s["speechCommittedText"] == "收到语音 150 毫秒，共 1 段。");
                Assert.Contains(state["logs"], x => (string)x["message"] == "阿里云语音 Token 可能已失效，正在刷新后重试。");
                Assert.Equal(2, (int)stub.Stats()["tokensIssued"]);
                Assert.Equal(3, (int)stub.Stats()["connections"]);
            }
        }

        /// <summary>
        /// Saves the speech fields as the settings window's page does; the store keeps the
        /// credentials for this session only (not on disk).
        /// </summary>
        private static void SaveSpeechSettingsInTheSettingsPage(AddinHarness h, bool enabled, string appKey, SpeechStubFixture stub)
        {
            WebView2 dialog = WebDialog.Open(h, new { type = "openPiaSettingsDialog" });
            // Only the speech switch, app key and the two stub URLs are posted; no other settings
            // field is sent.
            string message = new JObject
            {
                ["type"] = "saveAndClosePiaSettingsDialog",
                ["speechEnabled"] = enabled,
                ["aliyunAppKey"] = appKey,
                ["aliyunTokenEndpoint"] = stub.BaseUrl + "token",
                ["aliyunWebSocketUrl"] = stub.WebSocketUrl
            }.ToString();
            dialog.PostWebMessageFromPage(message);
            // Waiting on both the switch and the token endpoint ensures the stub URL has reached
            // the pane before a session starts.
            h.WaitForState(s => (bool)s["speechEnabled"] == enabled && (string)s["aliyunTokenEndpoint"] == stub.BaseUrl + "token");
        }

        private static void HoldAndSpeak(AddinHarness h, params int[] chunkBytes)
        {
            // Chunks are posted only after the listening status appears; each is filled with the
            // byte 0x40 and sent as base64.
            h.Post(new { type = "speechStartHold" });
            h.WaitForState(s => (string)s["speechStatusText"] == Listening);
            foreach (int bytes in chunkBytes)
            {
                h.Post(new { type = "speechAudioChunk", audioBase64 = Convert.ToBase64String(Enumerable.Repeat((byte)0x40, bytes).ToArray()) });
            }
        }
    }
}
