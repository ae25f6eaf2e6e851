using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelAiAddin.Core.Speech;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Called once when a session's start failed. If the failure reads as a refused or expired
        /// token and the token comes from the TokenEndpoint, fetches a fresh token (past the cache)
        /// and starts one new session with it. True when that session runs; false leaves the
        /// caller to report the original failure (the new session, if any, is already cleaned up).
        /// </summary>
        private async Task<bool> RetryStartAliyunSpeechSessionWithFreshTokenAsync(
            AliyunRealtimeSpeechSession failedSession,
            string appKey,
            Exception startException)
        {
            if (!ShouldRefreshAliyunSpeechTokenAfterFailure(startException) ||
                string.IsNullOrWhiteSpace(_speechAliyunTokenEndpoint))
            {
                return false;
            }

            AddLog("warning", "阿里云语音 Token 可能已失效，正在刷新后重试。", startException.Message);
            ClearAliyunSpeechTokenCache();
            string token;
            try
            {
                token = await ResolveAliyunSpeechTokenAsync(forceRefresh: true).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AddLog("error", "刷新阿里云语音 Token 失败。", ex.ToString());
                return false;
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                AddLog("warning", "刷新阿里云语音 Token 后仍为空。", "TokenEndpoint 未返回有效 token。");
                return false;
            }

            AliyunRealtimeSpeechSession session = new AliyunRealtimeSpeechSession(
                BuildAliyunSpeechWebSocketUri(_speechAliyunWebSocketUrl, token),
                appKey,
                OnAliyunSpeechSessionEvent);
            lock (_speechSessionSync)
            {
                // A stop or a newer start while the token was fetched wins over this retry.
                if (!ReferenceEquals(_speechSession, failedSession))
                {
                    session.Dispose();
                    return false;
                }

                _speechSession = session;
            }

            failedSession.Dispose();
            try
            {
                await session.StartAsync().ConfigureAwait(true);
                _speechStatusText = "已开始收音，识别文本将实时写入输入框。";
                SyncStateToWebView();
                return true;
            }
            catch (Exception retryException)
            {
                AddLog("error", "阿里云语音刷新 Token 后连接仍失败。", retryException.ToString());
                lock (_speechSessionSync)
                {
                    if (ReferenceEquals(_speechSession, session))
                    {
                        _speechSession = null;
                    }
                }

                session.Dispose();
                return false;
            }
        }
    }
}
