/*
 * Drives a realtime speech input session and compiles and runs generated Excel automation code.
 * Starting a session checks the enabled flag and AppKey, then resolves a token, either cached per
 * endpoint, fetched from a token endpoint, or taken as a fixed value. It embeds the token in the
 * WebSocket URI and creates a session whose events update the live text and status. Base64 audio
 * chunks are decoded and forwarded to the current session, and stopping commits the final or last
 * live text. The session field is guarded by _speechSessionSync and the single-entry token cache
 * by _speechTokenSync. The compile helpers build source in memory against framework and Excel
 * interop assemblies, then pick one public Run method by reflection and invoke it.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Speech;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Each early exit sets a status text and calls SyncStateToWebView, so the pane always
        /// shows why nothing started.
        /// </summary>
        private async Task StartAliyunSpeechSessionAsync()
        {
            // A second start while recording is ignored, not restarted.
            if (_speechRecording)
            {
                return;
            }

            if (!_speechAliyunEnabled)
            {
                _speechStatusText = "语音输入未启用。请在设置中开启语音。";
                SyncStateToWebView();
                return;
            }

            string appKey = (_speechAliyunAppKey ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(appKey))
            {
                _speechStatusText = "缺少阿里云 AppKey。请先在设置中配置。";
                AddLog("warning", "语音会话未启动。", "未配置 Speech.Aliyun.AppKey。");
                SyncStateToWebView();
                return;
            }

            string token;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the field writes and UI
                // sync after each await run where the method was entered.
                token = await ResolveAliyunSpeechTokenAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _speechStatusText = "获取语音 Token 失败。";
                AddLog("error", "语音会话未启动。", ex.ToString());
                SyncStateToWebView();
                return;
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                _speechStatusText = "缺少阿里云 Token。请配置固定 Token 或 TokenEndpoint。";
                AddLog("warning", "语音会话未启动。", "未获取到阿里云临时 Token。");
                SyncStateToWebView();
                return;
            }

            // The old session is detached under the lock first, so concurrent audio pushes read
            // null and drop their chunks instead of reaching a session being shut down.
            AliyunRealtimeSpeechSession previousSession;
            lock (_speechSessionSync)
            {
                previousSession = _speechSession;
                _speechSession = null;
            }

            if (previousSession != null)
            {
                try
                {
                    // The old session is stopped without committing, so its text is discarded. The
                    // catch-all makes sure Dispose below is still reached.
                    await previousSession.StopAsync(false, 4000).ConfigureAwait(true);
                }
                catch
                {
                    // ignore stale session shutdown issues during restart.
                }

                previousSession.Dispose();
            }

            // Recording is set true before connecting. Chunks arriving now pass the recording
            // check but are dropped until the new session is published below.
            _speechLiveText = string.Empty;
            _speechStatusText = "正在连接阿里云实时语音...";
            _speechRecording = true;
            SyncStateToWebView();

            // The token travels as a query parameter of the WebSocket URI; the AppKey goes to the
            // session separately.
            string webSocketUri = BuildAliyunSpeechWebSocketUri(_speechAliyunWebSocketUrl, token);
            AliyunRealtimeSpeechSession session = new AliyunRealtimeSpeechSession(
                webSocketUri,
                appKey,
                OnAliyunSpeechSessionEvent);

            // The session is published before StartAsync, so audio pushed while it connects is
            // forwarded to it.
            lock (_speechSessionSync)
            {
                _speechSession = session;
            }

            try
            {
                await session.StartAsync().ConfigureAwait(true);
                _speechStatusText = "已开始收音，识别文本将实时写入输入框。";
                SyncStateToWebView();
            }
            catch (Exception startException)
            {
                // A true result from the retry helper ends handling here. Otherwise the original
                // start exception is logged and this session is cleaned up.
                if (await RetryStartAliyunSpeechSessionWithFreshTokenAsync(session, appKey, startException).ConfigureAwait(true))
                {
                    return;
                }

                lock (_speechSessionSync)
                {
                    // The field is cleared only if it still holds this session, so a session
                    // installed by a newer start is left alone.
                    if (ReferenceEquals(_speechSession, session))
                    {
                        _speechSession = null;
                    }
                }

                _speechRecording = false;
                _speechStatusText = "语音会话启动失败。";
                AddLog("error", "阿里云语音连接失败。", startException.ToString());
                session.Dispose();
                SyncStateToWebView();
            }
        }

        /// <summary>
        /// A chunk is dropped silently when not recording, when it is blank or not valid base64
        /// (the FormatException is caught), or when it decodes to zero bytes.
        /// </summary>
        private async Task PushAliyunSpeechAudioChunkAsync(string audioBase64)
        {
            if (!_speechRecording || string.IsNullOrWhiteSpace(audioBase64))
            {
                return;
            }

            byte[] pcm;
            try
            {
                pcm = Convert.FromBase64String(audioBase64);
            }
            catch (FormatException)
            {
                return;
            }

            if (pcm == null || pcm.Length == 0)
            {
                return;
            }

            // Snapshot under the lock; a concurrent stop may still dispose this session after the
            // snapshot is taken.
            AliyunRealtimeSpeechSession session;
            lock (_speechSessionSync)
            {
                session = _speechSession;
            }

            if (session == null)
            {
                return;
            }

            try
            {
                await session.SendAudioAsync(pcm).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A send failure ends the session without committing, so any text recognized so
                // far is discarded.
                _speechStatusText = "语音音频发送失败，已停止。";
                AddLog("error", "阿里云语音发送音频失败。", ex.ToString());
                await StopAliyunSpeechSessionAsync(commitResult: false).ConfigureAwait(true);
            }
        }

        private async Task StopAliyunSpeechSessionAsync(bool commitResult)
        {
            // Detaching under the lock means only one caller gets a non-null session to stop and
            // dispose.
            AliyunRealtimeSpeechSession session;
            lock (_speechSessionSync)
            {
                session = _speechSession;
                _speechSession = null;
            }

            // With no session, the recording flag is still reset and, when committing, the live
            // text gathered from events is committed.
            if (session == null)
            {
                _speechRecording = false;
                if (commitResult && !string.IsNullOrWhiteSpace(_speechLiveText))
                {
                    CommitRecognizedSpeechText(_speechLiveText);
                    _speechLiveText = string.Empty;
                }

                _speechStatusText = "语音已停止。";
                SyncStateToWebView();
                return;
            }

            string finalText = string.Empty;
            Exception stopException = null;
            // The finally block disposes the session even when StopAsync throws; the exception is
            // kept and reported afterwards.
            try
            {
                finalText = await session.StopAsync(commitResult, 4000).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                stopException = ex;
            }
            finally
            {
                session.Dispose();
            }

            _speechRecording = false;
            // A stop exception takes precedence: nothing is committed then, even if live text
            // exists.
            if (stopException != null)
            {
                _speechStatusText = "语音停止时出现异常。";
                AddLog("warning", "阿里云语音停止异常。", stopException.ToString());
            }
            else if (commitResult)
            {
                // Final text from StopAsync is preferred, falling back to live text. Example:
                // final "" and live "hello" commits "hello".
                string committable = string.IsNullOrWhiteSpace(finalText) ? _speechLiveText : finalText;
                if (!string.IsNullOrWhiteSpace(committable))
                {
                    CommitRecognizedSpeechText(committable);
                    _speechStatusText = "语音识别完成。";
                }
                else
                {
                    _speechStatusText = "语音结束，未识别到有效文本。";
                }
            }
            else
            {
                _speechStatusText = "语音会话已取消。";
            }

            // Live text is cleared on every path, so the next session starts empty.
            _speechLiveText = string.Empty;
            SyncStateToWebView();
        }

        /// <summary>
        /// With an endpoint configured, the fixed token is never used: a blank token from the
        /// endpoint is returned blank and not cached. A non-success status throws from
        /// EnsureSuccessStatusCode out to the caller. forceRefresh skips the cache lookup.
        /// </summary>
        private async Task<string> ResolveAliyunSpeechTokenAsync(bool forceRefresh = false)
        {
            string endpoint = (_speechAliyunTokenEndpoint ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(endpoint))
            {
                if (!forceRefresh &&
                    TryGetCachedAliyunSpeechToken(endpoint, out string cachedToken))
                {
                    return cachedToken;
                }

                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, endpoint))
                using (HttpResponseMessage response = await _speechHttpClient.SendAsync(request).ConfigureAwait(true))
                {
                    response.EnsureSuccessStatusCode();
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                    AliyunSpeechTokenInfo tokenInfo = ParseSpeechTokenFromEndpointResponse(body);
                    string token = (tokenInfo.Token ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        // A missing expiry defaults to 20 minutes from now. With the 300-second
                        // leeway, such a token is reused for about 15 minutes.
                        DateTimeOffset expiresAtUtc = tokenInfo.ExpiresAtUtc ?? DateTimeOffset.UtcNow.AddMinutes(20);
                        CacheAliyunSpeechToken(endpoint, token, expiresAtUtc);
                        AddLog(
                            "info",
                            "阿里云语音 Token 已刷新。",
                            "来源: TokenEndpoint" + Environment.NewLine +
                            "过期时间: " + expiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                    }

                    return token;
                }
            }

            return (_speechAliyunToken ?? string.Empty).Trim();
        }

        /// <summary>
        /// A hit needs a nonblank token cached for the same trimmed endpoint (ordinal match), a
        /// known expiry, and a current time before expiry minus 300 seconds. Example: expiry
        /// 12:20:00 UTC gives refreshAt 12:15:00, so 12:14:59 hits and 12:15:00 misses.
        /// </summary>
        private bool TryGetCachedAliyunSpeechToken(string endpoint, out string token)
        {
            token = string.Empty;
            string normalizedEndpoint = (endpoint ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedEndpoint))
            {
                return false;
            }

            lock (_speechTokenSync)
            {
                if (string.IsNullOrWhiteSpace(_speechCachedToken) ||
                    !string.Equals(_speechCachedTokenEndpoint, normalizedEndpoint, StringComparison.Ordinal))
                {
                    return false;
                }

                // A null expiry, as left by ClearAliyunSpeechTokenCache, counts as a miss.
                if (!_speechCachedTokenExpiresAtUtc.HasValue)
                {
                    return false;
                }

                const int refreshLeeway = 300;
                DateTimeOffset refreshAt = _speechCachedTokenExpiresAtUtc.Value.AddSeconds(-refreshLeeway);
                if (DateTimeOffset.UtcNow >= refreshAt)
                {
                    return false;
                }

                token = _speechCachedToken;
                return true;
            }
        }

        /// <summary>
        /// Only one entry is kept, so caching for one endpoint replaces the entry for another.
        /// Expiry is stored in UTC to compare with UtcNow.
        /// </summary>
        private void CacheAliyunSpeechToken(string endpoint, string token, DateTimeOffset expiresAtUtc)
        {
            lock (_speechTokenSync)
            {
                _speechCachedTokenEndpoint = (endpoint ?? string.Empty).Trim();
                _speechCachedToken = (token ?? string.Empty).Trim();
                _speechCachedTokenExpiresAtUtc = expiresAtUtc.ToUniversalTime();
            }
        }

        /// <summary>
        /// Invoked when a session error looks token-related, so the next resolve fetches from the
        /// endpoint instead of reusing the cached token.
        /// </summary>
        private void ClearAliyunSpeechTokenCache()
        {
            lock (_speechTokenSync)
            {
                _speechCachedToken = string.Empty;
                _speechCachedTokenEndpoint = string.Empty;
                _speechCachedTokenExpiresAtUtc = null;
            }
        }

        /// <summary>
        /// The body is treated as JSON only when it starts with "{". If parsing throws or yields no
        /// token, the trimmed body itself becomes the token with no expiry. Example: body "abc123"
        /// gives Token "abc123".
        /// </summary>
        private static AliyunSpeechTokenInfo ParseSpeechTokenFromEndpointResponse(string body)
        {
            string text = (body ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return new AliyunSpeechTokenInfo();
            }

            if (text.StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    JObject obj = JObject.Parse(text);
                    // Paths are tried in order and the first nonblank scalar wins. For
                    // {"Token":{"Id":"x"}} the nested path gives "x", while "Token" would select
                    // an object and be skipped.
                    string token = ReadFirstStringToken(
                        obj,
                        "Token.Id",
                        "token.Id",
                        "token.id",
                        "data.Token.Id",
                        "data.token.Id",
                        "data.token.id",
                        "Data.Token.Id",
                        "Data.token.Id",
                        "Data.token.id",
                        "Id",
                        "id",
                        "token",
                        "Token",
                        "data.token",
                        "Data.Token");
                    DateTimeOffset? expiresAtUtc = ReadFirstExpireTimeToken(
                        obj,
                        "Token.ExpireTime",
                        "Token.expireTime",
                        "token.ExpireTime",
                        "token.expireTime",
                        "data.Token.ExpireTime",
                        "data.Token.expireTime",
                        "data.token.ExpireTime",
                        "data.token.expireTime",
                        "Data.Token.ExpireTime",
                        "Data.Token.expireTime",
                        "Data.token.ExpireTime",
                        "Data.token.expireTime",
                        "ExpireTime",
                        "expireTime",
                        "expiresAt",
                        "expires_at",
                        "data.expireTime",
                        "Data.ExpireTime");

                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        return new AliyunSpeechTokenInfo
                        {
                            Token = token.Trim(),
                            ExpiresAtUtc = expiresAtUtc
                        };
                    }
                }
                catch
                {
                    // fallback to raw body below
                }
            }

            return new AliyunSpeechTokenInfo
            {
                Token = text
            };
        }

        /// <summary>
        /// SelectToken errors, such as a path matching several tokens, count as no match. Null,
        /// object and array tokens are skipped. Non-string scalars are rendered as JSON text, so
        /// the number 123 gives "123".
        /// </summary>
        private static string ReadFirstStringToken(JObject obj, params string[] paths)
        {
            if (obj == null || paths == null)
            {
                return string.Empty;
            }

            foreach (string path in paths)
            {
                JToken token = null;
                try
                {
                    token = obj.SelectToken(path);
                }
                catch
                {
                    token = null;
                }

                if (token == null ||
                    token.Type == JTokenType.Null ||
                    token.Type == JTokenType.Undefined ||
                    token.Type == JTokenType.Object ||
                    token.Type == JTokenType.Array)
                {
                    continue;
                }

                string text = token.Type == JTokenType.String
                    ? token.Value<string>()
                    : token.ToString(Formatting.None);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Paths whose values exist but don't parse as a time do not stop the search; later paths
        /// are still tried.
        /// </summary>
        private static DateTimeOffset? ReadFirstExpireTimeToken(JObject obj, params string[] paths)
        {
            if (obj == null || paths == null)
            {
                return null;
            }

            foreach (string path in paths)
            {
                JToken token = null;
                try
                {
                    token = obj.SelectToken(path);
                }
                catch
                {
                    token = null;
                }

                DateTimeOffset? parsed = ParseExpireTimeToken(token);
                if (parsed.HasValue)
                {
                    return parsed;
                }
            }

            return null;
        }

        /// <summary>
        /// Both JSON numbers and numeric strings take the integer branch. Values above
        /// 9,999,999,999 are read as Unix milliseconds and others as seconds. Example: 1700000000
        /// is seconds and 1700000000000 is milliseconds. Out-of-range values throw inside the try
        /// and give null.
        /// </summary>
        private static DateTimeOffset? ParseExpireTimeToken(JToken token)
        {
            if (token == null ||
                token.Type == JTokenType.Null ||
                token.Type == JTokenType.Undefined ||
                token.Type == JTokenType.Object ||
                token.Type == JTokenType.Array)
            {
                return null;
            }

            string text = token.Type == JTokenType.String
                ? token.Value<string>()
                : token.ToString(Formatting.None);
            text = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numeric))
            {
                try
                {
                    if (numeric > 9999999999L)
                    {
                        return DateTimeOffset.FromUnixTimeMilliseconds(numeric).ToUniversalTime();
                    }

                    return DateTimeOffset.FromUnixTimeSeconds(numeric).ToUniversalTime();
                }
                catch
                {
                    return null;
                }
            }

            // Other text is parsed with the invariant culture. Text without an offset is taken as
            // UTC.
            if (DateTimeOffset.TryParse(text,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out DateTimeOffset parsed))
            {
                return parsed.ToUniversalTime();
            }

            return null;
        }

        private static bool ShouldRefreshAliyunSpeechTokenAfterFailure(Exception exception)
        {
            if (exception == null)
            {
                return false;
            }

            // Exception.ToString includes inner exceptions, so a token error nested inside a
            // wrapper exception is still matched.
            return IsAliyunSpeechTokenFailureText(exception.ToString());
        }

        /// <summary>
        /// Any of "403", "Unauthorized" or "Forbidden" matches, case-insensitively. Otherwise the
        /// text must mention "token" plus an expiry, invalid or auth keyword. Example: "Token
        /// invalid" matches and "invalid format" does not.
        /// </summary>
        private static bool IsAliyunSpeechTokenFailureText(string text)
        {
            string normalized = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            if (normalized.IndexOf("403", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("Forbidden", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            bool mentionsToken = normalized.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!mentionsToken)
            {
                return false;
            }

            return normalized.IndexOf("expire", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("鉴权", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("认证", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("授权", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Existing query pairs are kept, any token= pair is dropped, and the escaped token is
        /// appended. Example: query "a=1&amp;token=old" with token "t" becomes "a=1&amp;token=t".
        /// </summary>
        private static string BuildAliyunSpeechWebSocketUri(string baseUrl, string token)
        {
            string normalized = NormalizeAliyunSpeechWebSocketUrl(baseUrl);
            UriBuilder builder = new UriBuilder(normalized);

            List<string> pairs = (builder.Query ?? string.Empty)
                .TrimStart('?')
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !x.StartsWith("token=", StringComparison.OrdinalIgnoreCase))
                .ToList();

            pairs.Add("token=" + Uri.EscapeDataString((token ?? string.Empty).Trim()));
            builder.Query = string.Join("&", pairs);
            return builder.Uri.ToString();
        }

        private static string NormalizeAliyunSpeechWebSocketUrl(string url)
        {
            string normalized = (url ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                // A blank configured URL falls back to DefaultAliyunSpeechWebSocketUrl.
                return DefaultAliyunSpeechWebSocketUrl;
            }

            return normalized;
        }

        /// <summary>
        /// Error, live text and status are applied in that order, so a status text in the same
        /// event overwrites the error status. Blank live text keeps the previous value rather than
        /// clearing it.
        /// </summary>
        private void OnAliyunSpeechSessionEvent(AliyunSpeechSessionEvent eventData)
        {
            if (eventData == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(eventData.ErrorMessage))
            {
                if (IsAliyunSpeechTokenFailureText(eventData.ErrorMessage))
                {
                    // A token-related error clears the cache, so the next start fetches a new
                    // token.
                    ClearAliyunSpeechTokenCache();
                }

                _speechStatusText = "语音识别异常：" + eventData.ErrorMessage;
                AddLog("warning", "阿里云语音事件异常。", eventData.ErrorMessage);
            }

            if (!string.IsNullOrWhiteSpace(eventData.LiveText))
            {
                _speechLiveText = eventData.LiveText;
            }

            if (!string.IsNullOrWhiteSpace(eventData.StatusText))
            {
                _speechStatusText = eventData.StatusText;
            }

            SyncStateToWebView();
        }

        /// <summary>
        /// Blank text is ignored. The version rises on every commit, so committing the same text
        /// twice still gives distinct versions; unchecked lets it wrap instead of throwing on
        /// overflow.
        /// </summary>
        private void CommitRecognizedSpeechText(string text)
        {
            string normalized = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            _speechCommittedText = normalized;
            _speechCommitVersion = unchecked(_speechCommitVersion + 1);
        }

        private static IEnumerable<string> ParseProviderModelNames(string modelValue)
        {
            if (string.IsNullOrWhiteSpace(modelValue))
            {
                return Enumerable.Empty<string>();
            }

            // Splits on ASCII and full-width commas and semicolons and on line breaks, then drops
            // blanks. Example: "a, b；c\n" gives a, b, c. Evaluation is lazy.
            return modelValue
                .Split(new[] { ',', '，', ';', '；', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x));
        }

        private static bool IsProviderSelectable(ProviderDefinition provider)
        {
            if (provider == null)
            {
                return false;
            }

            return provider.Enabled && provider.Selectable;
        }

        private static string BuildModelOptionKey(string providerName, string modelName)
        {
            // Each part is trimmed before joining. Example: " p " and "m" give "p|m".
            return (providerName ?? string.Empty).Trim() + "|" + (modelName ?? string.Empty).Trim();
        }

        /// <summary>
        /// Warnings never fail the build; only non-warning errors do. Diagnostics are returned
        /// either way, and the assembly is read only on success.
        /// </summary>
        private static PiaGeneratedClassCompilationOutcome CompileGeneratedPiaClassSource(string source)
        {
            Dictionary<string, string> providerOptions = new Dictionary<string, string>();
            // CompilerVersion v4.0 tells the CodeDom provider to use the .NET 4 compiler.
            providerOptions.Add("CompilerVersion", "v4.0");

            using (CSharpCodeProvider provider = new CSharpCodeProvider(providerOptions))
            {
                CompilerParameters parameters = new CompilerParameters();
                parameters.GenerateExecutable = false;
                parameters.GenerateInMemory = true;
                parameters.IncludeDebugInformation = false;
                parameters.TreatWarningsAsErrors = false;
                parameters.WarningLevel = 4;
                parameters.CompilerOptions = "/target:library /optimize-";

                AddReference(parameters, "System.dll");
                AddReference(parameters, "System.Core.dll");
                AddReference(parameters, "System.Data.dll");
                AddReference(parameters, "System.Drawing.dll");
                AddReference(parameters, "System.Xml.dll");
                AddReference(parameters, "Microsoft.CSharp.dll");
                AddOfficeInteropReference(parameters, "Microsoft.Office.Interop.Excel.dll", "Microsoft.Office.Interop.Excel");
                AddOfficeInteropReference(parameters, "OFFICE.DLL", "Office");

                CompilerResults results = provider.CompileAssemblyFromSource(parameters, new[] { source });
                string diagnostics = FormatCompilerDiagnostics(results.Errors);

                bool hasError = results.Errors.Cast<CompilerError>().Any(x => !x.IsWarning);
                return new PiaGeneratedClassCompilationOutcome
                {
                    Success = !hasError,
                    Assembly = hasError ? null : results.CompiledAssembly,
                    Diagnostics = diagnostics
                };
            }
        }

        /// <summary>
        /// The expected type name is tried first. If it is absent or not a valid candidate, all
        /// types are scanned and the lowest PreferenceOrder wins, with 0 for Run(Application) and 1
        /// for Run(). Example: type A with Run(Application) and type B with Run() selects A. A tie
        /// at the winning level throws and lists the candidate type names.
        /// </summary>
        private object ExecuteCompiledPiaOperation(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new InvalidOperationException("编译结果没有可执行程序集。");
            }

            Type targetType = assembly.GetType(ExpectedGeneratedTypeName, throwOnError: false);
            PiaGeneratedClassRunCandidate runCandidate = targetType == null
                ? null
                : BuildRunCandidate(targetType);

            if (runCandidate == null)
            {
                List<PiaGeneratedClassRunCandidate> candidates = assembly.GetTypes()
                    .Select(BuildRunCandidate)
                    .Where(x => x != null)
                    .ToList();

                if (candidates.Count == 0)
                {
                    throw new InvalidOperationException("未找到可执行的 public instance Run(Microsoft.Office.Interop.Excel.Application) 或 Run() 方法。");
                }

                int preferredPriority = candidates.Min(x => x.PreferenceOrder);
                List<PiaGeneratedClassRunCandidate> preferred = candidates
                    .Where(x => x.PreferenceOrder == preferredPriority)
                    .ToList();

                if (preferred.Count > 1)
                {
                    string preferredText = preferredPriority == 0 ? "Run(Excel.Application)" : "Run()";
                    throw new InvalidOperationException("找到多个 " + preferredText + " 候选，无法确定要执行的类。候选: " + string.Join(", ", preferred.Select(x => x.Type.FullName)));
                }

                runCandidate = preferred[0];
            }

            // Activator needs a public parameterless constructor. Invoke returns Run's result,
            // which is null for void methods.
            object instance = Activator.CreateInstance(runCandidate.Type);
            return runCandidate.Method.Invoke(
                instance,
                runCandidate.RequiresExcelApplicationParameter ? new object[] { _excelApplication } : null);
        }

        /// <summary>
        /// Only concrete classes qualify, and all public instance methods named Run are considered,
        /// inherited ones included. Exactly one Application-compatible Run gives priority 0. Two or
        /// more reject the type outright, even if a Run() exists. Otherwise exactly one
        /// parameterless Run gives priority 1.
        /// </summary>
        private static PiaGeneratedClassRunCandidate BuildRunCandidate(Type type)
        {
            if (type == null ||
                type.IsAbstract ||
                !type.IsClass)
            {
                return null;
            }

            List<MethodInfo> runMethods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => string.Equals(x.Name, "Run", StringComparison.Ordinal))
                .ToList();

            if (runMethods.Count == 0)
            {
                return null;
            }

            List<MethodInfo> excelApplicationRunMethods = runMethods
                .Where(x =>
                {
                    ParameterInfo[] parameters = x.GetParameters();
                    return parameters.Length == 1 && IsExcelApplicationParameter(parameters[0].ParameterType);
                })
                .ToList();

            if (excelApplicationRunMethods.Count > 1)
            {
                return null;
            }

            if (excelApplicationRunMethods.Count == 1)
            {
                return new PiaGeneratedClassRunCandidate
                {
                    Type = type,
                    Method = excelApplicationRunMethods[0],
                    RequiresExcelApplicationParameter = true,
                    PreferenceOrder = 0
                };
            }

            List<MethodInfo> parameterlessRunMethods = runMethods
                .Where(x => x.GetParameters().Length == 0)
                .ToList();

            if (parameterlessRunMethods.Count != 1)
            {
                return null;
            }

            return new PiaGeneratedClassRunCandidate
            {
                Type = type,
                Method = parameterlessRunMethods[0],
                RequiresExcelApplicationParameter = false,
                PreferenceOrder = 1
            };
        }

        private static bool IsExcelApplicationParameter(Type parameterType)
        {
            if (parameterType == null)
            {
                return false;
            }

            // Matching is loose: the same type, the same full name from another loaded copy, or
            // assignability either way. So Run(object) also qualifies, because object is
            // assignable from Application.
            Type expectedType = typeof(Microsoft.Office.Interop.Excel.Application);
            return parameterType == expectedType ||
                parameterType.FullName == expectedType.FullName ||
                parameterType.IsAssignableFrom(expectedType) ||
                expectedType.IsAssignableFrom(parameterType);
        }
    }
}
