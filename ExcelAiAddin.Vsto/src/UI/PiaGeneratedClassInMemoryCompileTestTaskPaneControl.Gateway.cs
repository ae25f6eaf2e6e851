/*
 * Keeps the gateway account state behind the pane. At construction the stores and clients are
 * created and any stored user or trial session is reloaded, dropping a user session whose tokens
 * are unusable. Sign-in and registration handlers check input locally and hand a gateway call to
 * RunPiaGatewaySignInAsync. Through _gatewayAuthOperationInFlight, it lets one sign-in, code or
 * sign-out call run at a time, stores the returned session and then reads credits. Calls made for
 * the user first await EnsurePiaGatewaySessionFreshAsync, which shares one token renewal among
 * callers. BuildPiaGatewayState turns the resulting fields into page state, pushed through
 * SetStatus or SyncStateToWebView.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Core.Services;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.Vsto.UI
{
    /// <summary>
    /// The pane's gateway account: sign-in and registration, the stored user and trial sessions,
    /// credits, support tickets, result feedback and the legal and support links.
    /// </summary>
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl
    {
        private const string PiaSupportContactUrl = "https://www.addin-portal.example/support.html";
        private static readonly string[] PiaLegalUrlHosts = { "addin-legal.example", "legal-docs.example", "addin-portal.example" };

        private GatewayUserSessionStore _piaGatewayUserSessionStore;
        private GatewayAnonymousSessionStore _piaGatewayAnonymousSessionStore;
        private GatewayEntitlementClient _piaGatewayEntitlementClient;
        private GatewaySupportClient _piaGatewaySupportClient;
        private GatewayUserSession _piaGatewayUserSession;
        private GatewayUserSessionHint _piaGatewayUserSessionHint;
        private GatewayAnonymousSession _piaGatewayAnonymousSession;
        private GatewayEntitlementSnapshot _piaGatewayEntitlement;
        /// <summary>
        /// Keeps entitlement reads from overlapping and is shown to the page as isRefreshing.
        /// </summary>
        private bool _piaGatewayEntitlementRefreshing;
        // The access-token renewal under way, shared by the calls that come meanwhile.
        private Task _piaGatewaySessionRenewal;
        // "signedOut" or "expired" after the session ended; the page then offers the login form.
        private string _piaGatewayAuthReason = string.Empty;
        private bool _piaSupportBusy;
        private string _piaSupportStatus = string.Empty;
        /// <summary>
        /// Newest first: a created ticket is inserted at the front, and unreadCount in the page
        /// state sums this list.
        /// </summary>
        private readonly List<GatewaySupportTicketSummary> _piaSupportTickets = new List<GatewaySupportTicketSummary>();
        private GatewaySupportTicketDetail _piaSupportSelectedTicket;

        /// <summary>
        /// Called from the constructor: creates the account clients and loads the stored user and
        /// trial sessions, so the page shows the signed-in user before any network call.
        /// </summary>
        private void RestorePiaGatewaySessionOnStartup()
        {
            // The stores come first because the loads below read from them; the clients share
            // _httpClient with the sign-in client.
            _piaGatewayUserSessionStore = new GatewayUserSessionStore(_paths);
            _piaGatewayAnonymousSessionStore = new GatewayAnonymousSessionStore(_paths);
            _piaGatewayEntitlementClient = new GatewayEntitlementClient(_httpClient);
            _piaGatewaySupportClient = new GatewaySupportClient(_httpClient);
            _piaGatewayUserSession = _piaGatewayUserSessionStore.Load();
            // The hint is loaded separately from the session, and ClearPiaGatewayUserSession reads
            // it again after clearing. The page uses it for hasPriorAccount and the last email and
            // phone.
            _piaGatewayUserSessionHint = _piaGatewayUserSessionStore.LoadHint();
            _piaGatewayAnonymousSession = _piaGatewayAnonymousSessionStore.Load();
            // A stored user session is dropped when its access token is blank, or when its refresh
            // token has a recorded expiry that has passed. DateTimeOffset.MinValue means no expiry
            // was recorded, so such a session is kept, while an expiry of yesterday clears it with
            // the reason "expired".
            if (_piaGatewayUserSession != null
                && (string.IsNullOrWhiteSpace(_piaGatewayUserSession.AccessToken)
                    || (_piaGatewayUserSession.RefreshTokenExpiresAt != DateTimeOffset.MinValue && _piaGatewayUserSession.RefreshTokenExpiresAt <= DateTimeOffset.Now)))
            {
                ClearPiaGatewayUserSession("expired");
            }
        }

        /// <summary>
        /// True only when the mode the resolver derives, not the stored setting, is Gateway; the
        /// comparison ignores case.
        /// </summary>
        private bool IsPiaGatewayAccessMode()
        {
            return string.Equals(GetPiaEffectiveModelAccessMode(), ModelAccessModes.Gateway, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gateway mode needs a signed-in user or a trial with uses left; Direct (developer) mode
        /// calls its providers itself and needs no account.
        /// </summary>
        private bool RequirePiaGatewayLogin()
        {
            // Passes when the effective mode is not Gateway, when a user is signed in, or when the
            // trial has uses left. A missing trial counts as zero uses, so with no user it fails.
            if (!IsPiaGatewayAccessMode()
                || _piaGatewayUserSession != null
                || (_piaGatewayAnonymousSession?.RemainingUses ?? 0) > 0)
            {
                return true;
            }

            // The text goes to both the auth status and the general status line, and the log entry
            // explains that Gateway mode needs a login.
            _gatewayAuthStatus = "请先完成登录或注册。";
            AddLog("warning", "请先完成登录或注册。", "网关模式需要登录后才能使用模型。");
            SetStatus(_gatewayAuthStatus);
            return false;
        }

        /// <summary>
        /// The gateway entry of the provider list, which the settings store fills from the
        /// GatewayBaseUrl, GatewayApiKey and GatewayModel settings.
        /// </summary>
        private ProviderDefinition ResolveGatewayProviderForPiaAuth()
        {
            // When the provider list has no gateway entry, a definition is built directly from the
            // settings, and a blank stored key is replaced by
            // ProviderCatalog.DefaultGatewayApiKey.
            return (_settings.Providers ?? new List<ProviderDefinition>()).FirstOrDefault(ModelAccessModeResolver.IsGatewayProvider)
                ?? new ProviderDefinition
                {
                    ProviderName = ProviderCatalog.GatewayProviderName,
                    ProviderType = ProviderCatalog.GatewayProviderType,
                    BaseUrl = ProviderCatalog.NormalizeGatewayBaseUrlForCurrentBuild(_settings.GatewayBaseUrl),
                    ApiKey = string.IsNullOrWhiteSpace(_settings.GatewayApiKey) ? ProviderCatalog.DefaultGatewayApiKey : _settings.GatewayApiKey,
                    Model = ProviderCatalog.NormalizeGatewayModelForCurrentBuild(_settings.GatewayModel),
                    Enabled = true
                };
        }

        /// <summary>
        /// With includeIdentity the context carries the user's access token and the trial
        /// identity, as calls made on the user's behalf (entitlement, support, model) need; the
        /// sign-in calls themselves go without.
        /// </summary>
        private GatewayClientContext BuildGatewayClientContextForGateway(bool includeIdentity)
        {
            // The time-zone offset is the current local UTC offset in whole minutes, e.g. UTC+8
            // gives 480.
            GatewayClientContext context = new GatewayClientContext
            {
                Language = _uiLanguage,
                TimeZoneOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes
            };
            if (includeIdentity)
            {
                // Absent sessions give empty strings rather than null.
                context.AccessToken = _piaGatewayUserSession?.AccessToken ?? string.Empty;
                context.AnonymousId = _piaGatewayAnonymousSession?.AnonymousId ?? string.Empty;
                context.AnonymousToken = _piaGatewayAnonymousSession?.AnonymousToken ?? string.Empty;
            }

            return context;
        }

        private static string NormalizePiaGatewayEmail(string email)
        {
            return (email ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static bool IsPiaGatewayEmailValid(string email)
        {
            return !string.IsNullOrEmpty(email) && email.Length <= 254 && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        private static string NormalizePiaGatewayPhone(string phone)
        {
            // Removes only spaces, hyphens and parentheses: "(010) 1234-5678" becomes
            // "01012345678". Callers then check only that something is left.
            return Regex.Replace(phone ?? string.Empty, @"[\s\-()]", string.Empty);
        }

        private bool ValidatePiaRegistrationLegalAcceptance(bool legalAccepted)
        {
            // Acceptance is waived only when the auth options are loaded and say it is not
            // required; while they are null it is demanded.
            if (legalAccepted || (_gatewayAuthOptions != null && !_gatewayAuthOptions.RegistrationLegalRequired))
            {
                return true;
            }

            return RejectPiaGatewayInput("请先阅读并同意服务条款和个人信息保护政策。");
        }

        /// <summary>
        /// Sets the status and resyncs; returns false so validation failures read as one line.
        /// </summary>
        private bool RejectPiaGatewayInput(string status)
        {
            _gatewayAuthStatus = status;
            SetStatus(status);
            return false;
        }

        /// <summary>
        /// Only sends the phone code; VerifyPiaPhoneLoginAsync checks it later.
        /// </summary>
        private async Task StartPiaPhoneLoginAsync(string phone, string purpose, bool legalAccepted)
        {
            // A call made while another account call runs returns without any status change.
            if (_gatewayAuthOperationInFlight)
            {
                return;
            }

            string normalizedPhone = NormalizePiaGatewayPhone(phone);
            // Any purpose other than "register" in any case, null included, is treated as login.
            string normalizedPurpose = string.Equals(purpose, "register", StringComparison.OrdinalIgnoreCase) ? "register" : "login";
            if (normalizedPhone.Length == 0)
            {
                RejectPiaGatewayInput("请输入手机号。");
                return;
            }

            // Legal acceptance is checked for registration only.
            if (normalizedPurpose == "register" && !ValidatePiaRegistrationLegalAcceptance(legalAccepted))
            {
                return;
            }

            _gatewayAuthOperationInFlight = true;
            _gatewayAuthStatus = "正在发送手机验证码...";
            SetStatus(_gatewayAuthStatus);
            try
            {
                // The terms and privacy versions sent with the request come from the options as
                // NormalizeGatewayAuthOptions returns them, since _gatewayAuthOptions can still be
                // null.
                GatewayAuthOptionsResult options = NormalizeGatewayAuthOptions(_gatewayAuthOptions);
                GatewayEmailCodeStartResult result = await _gatewayEmailAuthClient.StartPhoneCodeAsync(
                    ResolveGatewayProviderForPiaAuth(),
                    normalizedPhone,
                    BuildGatewayClientContextForGateway(false),
                    CancellationToken.None,
                    normalizedPurpose,
                    legalAccepted,
                    options.TermsVersion,
                    options.PrivacyPolicyVersion).ConfigureAwait(true);
                _gatewayAuthStatus = BuildPiaEmailCodeStartStatus(result);
            }
            catch (Exception exception)
            {
                // An already-registered error is shown by its own message, without the failure
                // prefix.
                _gatewayAuthStatus = IsGatewayAlreadyRegisteredException(exception)
                    ? FormatGatewayAuthExceptionMessage(exception)
                    : "发送手机验证码失败: " + FormatGatewayAuthExceptionMessage(exception);
            }
            finally
            {
                // The flag is released and the page resynced whether sending worked or not.
                _gatewayAuthOperationInFlight = false;
                SetStatus(_gatewayAuthStatus);
            }
        }

        private Task VerifyPiaEmailLoginAsync(string email, string code)
        {
            string normalizedEmail = NormalizePiaGatewayEmail(email);
            string normalizedCode = (code ?? string.Empty).Trim();
            // Input is checked before the busy guard in RunPiaGatewaySignInAsync, so a bad entry
            // is reported even while another account call runs.
            if (!IsPiaGatewayEmailValid(normalizedEmail) || normalizedCode.Length == 0)
            {
                RejectPiaGatewayInput("请输入邮箱和验证码。");
                return Task.CompletedTask;
            }

            return RunPiaGatewaySignInAsync("正在验证邮箱...", "邮箱登录失败: ", "登录成功。", (provider, context) =>
                _gatewayEmailAuthClient.VerifyEmailCodeAsync(provider, normalizedEmail, normalizedCode, context, CancellationToken.None));
        }

        private Task VerifyPiaPhoneLoginAsync(string phone, string code, string purpose, bool legalAccepted, string password)
        {
            string normalizedPhone = NormalizePiaGatewayPhone(phone);
            string normalizedCode = (code ?? string.Empty).Trim();
            bool register = string.Equals(purpose, "register", StringComparison.OrdinalIgnoreCase);
            if (normalizedPhone.Length == 0 || normalizedCode.Length == 0)
            {
                RejectPiaGatewayInput("请输入手机号和验证码。");
                return Task.CompletedTask;
            }

            if (register && !ValidatePiaRegistrationLegalAcceptance(legalAccepted))
            {
                return Task.CompletedTask;
            }

            // Options are read now, when the request is prepared, not when the delegate runs. The
            // password goes to the gateway only for registration.
            GatewayAuthOptionsResult options = NormalizeGatewayAuthOptions(_gatewayAuthOptions);
            return RunPiaGatewaySignInAsync(
                register ? "正在注册..." : "正在登录...",
                register ? "注册失败: " : "登录失败: ",
                register ? "注册成功，已登录。" : "登录成功。",
                (provider, context) => _gatewayEmailAuthClient.VerifyPhoneCodeAsync(
                    provider,
                    normalizedPhone,
                    normalizedCode,
                    context,
                    CancellationToken.None,
                    register ? "register" : "login",
                    legalAccepted,
                    options.TermsVersion,
                    options.PrivacyPolicyVersion,
                    register ? password : null));
        }

        private Task PasswordPiaEmailLoginAsync(string email, string password)
        {
            string normalizedEmail = NormalizePiaGatewayEmail(email);
            // The password is not trimmed; only an empty one is refused.
            if (!IsPiaGatewayEmailValid(normalizedEmail) || string.IsNullOrEmpty(password))
            {
                RejectPiaGatewayInput("请输入邮箱和密码。");
                return Task.CompletedTask;
            }

            return RunPiaGatewaySignInAsync("正在登录...", "登录失败: ", "登录成功。", (provider, context) =>
                _gatewayEmailAuthClient.LoginWithPasswordAsync(provider, normalizedEmail, password, context, CancellationToken.None));
        }

        private Task RegisterPiaEmailAsync(string email, string password, string code, bool legalAccepted)
        {
            string normalizedEmail = NormalizePiaGatewayEmail(email);
            string normalizedCode = (code ?? string.Empty).Trim();
            // Only the email and code are checked here; the password is passed on as given.
            if (!IsPiaGatewayEmailValid(normalizedEmail) || normalizedCode.Length == 0)
            {
                RejectPiaGatewayInput("请输入邮箱和验证码。");
                return Task.CompletedTask;
            }

            if (!ValidatePiaRegistrationLegalAcceptance(legalAccepted))
            {
                return Task.CompletedTask;
            }

            GatewayAuthOptionsResult options = NormalizeGatewayAuthOptions(_gatewayAuthOptions);
            return RunPiaGatewaySignInAsync("正在注册...", "注册失败: ", "注册成功，已登录。", (provider, context) =>
                _gatewayEmailAuthClient.RegisterWithEmailCodeAsync(
                    provider,
                    normalizedEmail,
                    password,
                    normalizedCode,
                    context,
                    CancellationToken.None,
                    legalAccepted,
                    options.TermsVersion,
                    options.PrivacyPolicyVersion));
        }

        /// <summary>
        /// One sign-in call at a time, as StartPiaEmailLoginAsync does. On success the session is
        /// stored (it then survives a restart) and the credits are read; on failure the status
        /// carries the prefix and the user-facing text of the gateway's error.
        /// </summary>
        private async Task RunPiaGatewaySignInAsync(
            string busyStatus,
            string failurePrefix,
            string successStatus,
            Func<ProviderDefinition, GatewayClientContext, Task<GatewayEmailAuthResult>> signIn)
        {
            if (_gatewayAuthOperationInFlight)
            {
                return;
            }

            // signedIn is decided after the store reload. A call that returns without an exception
            // but leaves no stored session still counts as failed, with the "未收到登录凭据" text.
            bool signedIn = false;
            _gatewayAuthOperationInFlight = true;
            _gatewayAuthStatus = busyStatus;
            SetStatus(busyStatus);
            try
            {
                // The sign-in call goes without identity, so neither an old access token nor the
                // trial identity is sent.
                GatewayEmailAuthResult result = await signIn(ResolveGatewayProviderForPiaAuth(), BuildGatewayClientContextForGateway(false)).ConfigureAwait(true);
                SavePiaGatewayUserSession(result);
                // The previous account's credits are dropped, so they are not shown for the new
                // user.
                _piaGatewayEntitlement = null;
                signedIn = _piaGatewayUserSession != null;
                _gatewayAuthStatus = signedIn ? successStatus : failurePrefix + "未收到登录凭据。";
                if (signedIn)
                {
                    AddLog("success", successStatus, FirstNonBlankPiaText(result.Email, result.PhoneNumber));
                }
            }
            catch (Exception exception)
            {
                _gatewayAuthStatus = failurePrefix + FormatGatewayAuthExceptionMessage(exception);
            }
            finally
            {
                _gatewayAuthOperationInFlight = false;
                SetStatus(_gatewayAuthStatus);
            }

            // Credits are read after the finally block, when the in-flight flag is already
            // released; the entitlement read has its own guard.
            if (signedIn)
            {
                await RefreshPiaGatewayEntitlementAsync(true).ConfigureAwait(true);
            }
        }

        private void SavePiaGatewayUserSession(GatewayEmailAuthResult result)
        {
            // The session is read back from the store, so the fields hold exactly what was saved
            // and what a restart will find. A successful save also clears the auth reason.
            _piaGatewayUserSessionStore.Save(result);
            _piaGatewayUserSession = _piaGatewayUserSessionStore.Load();
            _piaGatewayUserSessionHint = _piaGatewayUserSessionStore.LoadHint();
            _piaGatewayAuthReason = string.Empty;
        }

        private void ClearPiaGatewayUserSession(string reason)
        {
            _piaGatewayUserSessionStore.Clear();
            _piaGatewayUserSession = null;
            // The hint is read back after Clear, so it reflects whatever the store still keeps.
            _piaGatewayUserSessionHint = _piaGatewayUserSessionStore.LoadHint();
            _piaGatewayEntitlement = null;
            _piaGatewayAuthReason = reason;
        }

        private static string FirstNonBlankPiaText(params string[] values)
        {
            // Gives the first value that is neither null nor blank, e.g. the email before the
            // phone, or an empty string when there is none.
            return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        }

        /// <summary>
        /// The gateway revokes the sessions too; if it cannot be reached the local session is
        /// still cleared, so signing out always works.
        /// </summary>
        private async Task SignOutPiaGatewayAsync()
        {
            if (_gatewayAuthOperationInFlight)
            {
                return;
            }

            // The session is captured first, so the log can still name the account after the local
            // session is cleared.
            GatewayUserSession session = _piaGatewayUserSession;
            _gatewayAuthOperationInFlight = true;
            _gatewayAuthStatus = "正在退出登录...";
            SetStatus(_gatewayAuthStatus);
            try
            {
                if (session != null)
                {
                    // Logout is sent only for an existing session, with both its access and
                    // refresh tokens.
                    await _gatewayEmailAuthClient.LogoutAsync(
                        ResolveGatewayProviderForPiaAuth(),
                        session.AccessToken,
                        session.RefreshToken,
                        BuildGatewayClientContextForGateway(false),
                        CancellationToken.None).ConfigureAwait(true);
                }
            }
            catch (Exception exception)
            {
                AddLog("warning", "网关退出登录失败，已清除本机登录状态。", FormatGatewayAuthExceptionMessage(exception));
            }
            finally
            {
                // Runs even if logout failed or there was no session, so the local session is
                // cleared with the reason "signedOut" either way.
                ClearPiaGatewayUserSession("signedOut");
                _gatewayAuthOperationInFlight = false;
                _gatewayAuthStatus = "已退出登录。";
                AddLog("info", "已退出登录。", FirstNonBlankPiaText(session?.Email, session?.PhoneNumber));
                SetStatus(_gatewayAuthStatus);
            }

            // With the user gone, the trial identity is resumed or created; a failure here is not
            // logged.
            await RefreshPiaGatewayAnonymousSessionAsync(false).ConfigureAwait(true);
        }

        /// <summary>
        /// Renews the access token with the refresh token when it has expired or is about to; a
        /// refresh token the gateway rejects ends the session, and the page asks for a new login.
        /// Callers that come while a renewal runs share it, as the gateway takes each refresh
        /// token once.
        /// </summary>
        private Task EnsurePiaGatewaySessionFreshAsync()
        {
            // A completed task, a faulted one included, lets a new check start. Example: two
            // requests arrive together. The first starts a renewal, and the second finds it still
            // running and awaits the same task, so the refresh token is sent once.
            if (_piaGatewaySessionRenewal == null || _piaGatewaySessionRenewal.IsCompleted)
            {
                _piaGatewaySessionRenewal = RenewPiaGatewaySessionIfDueAsync();
            }

            return _piaGatewaySessionRenewal;
        }

        private async Task RenewPiaGatewaySessionIfDueAsync()
        {
            GatewayUserSession session = _piaGatewayUserSession;
            // Nothing happens without a session, when no access expiry was recorded, or when more
            // than a minute is left. An access token expiring in 30 seconds is renewed; one
            // expiring in five minutes is not.
            if (session == null
                || session.AccessTokenExpiresAt == DateTimeOffset.MinValue
                || session.AccessTokenExpiresAt > DateTimeOffset.Now.AddMinutes(1))
            {
                return;
            }

            try
            {
                // The refresh call is built without identity fields; the refresh token is passed
                // on its own.
                GatewayEmailAuthResult result = await _gatewayEmailAuthClient.RefreshSessionAsync(
                    ResolveGatewayProviderForPiaAuth(),
                    session.RefreshToken,
                    BuildGatewayClientContextForGateway(false),
                    CancellationToken.None).ConfigureAwait(true);
                SavePiaGatewayUserSession(result);
            }
            catch (GatewayAuthException exception) when (exception.StatusCode == 400 || exception.StatusCode == 401)
            {
                // Only status 400 or 401 lands here and ends the session. Any other error, a
                // network failure for one, escapes to whoever awaits the renewal, and the faulted
                // task lets the next call try again.
                ClearPiaGatewayUserSession("expired");
                _gatewayAuthStatus = FormatGatewayAuthExceptionMessage(exception);
                AddLog("warning", "登录状态已过期，请重新登录。", null);
            }
        }

        /// <summary>
        /// Reads the signed-in user's plan and credits. Only in Gateway mode with a user; on
        /// failure the previous snapshot is kept, and logFailure decides whether the log says so.
        /// </summary>
        private async Task RefreshPiaGatewayEntitlementAsync(bool logFailure)
        {
            if (!IsPiaGatewayAccessMode() || _piaGatewayUserSession == null || _piaGatewayEntitlementRefreshing)
            {
                return;
            }

            // The refreshing flag is set and pushed to the page before the network calls, and
            // cleared in finally.
            _piaGatewayEntitlementRefreshing = true;
            SyncStateToWebView();
            try
            {
                await EnsurePiaGatewaySessionFreshAsync().ConfigureAwait(true);
                // Checked again because a rejected renewal clears the session.
                if (_piaGatewayUserSession != null)
                {
                    // This call carries the identity, so it uses the access token that a renewal
                    // may just have replaced.
                    _piaGatewayEntitlement = await _piaGatewayEntitlementClient.GetCurrentAsync(
                        ResolveGatewayProviderForPiaAuth(),
                        BuildGatewayClientContextForGateway(true),
                        CancellationToken.None).ConfigureAwait(true);
                }
            }
            catch (Exception exception)
            {
                // A failed read keeps the previous snapshot; the message is logged only when
                // asked.
                if (logFailure)
                {
                    AddLog("warning", "同步账号额度失败。", exception.Message);
                }
            }
            finally
            {
                _piaGatewayEntitlementRefreshing = false;
                SyncStateToWebView();
            }
        }

        /// <summary>
        /// Creates or resumes the not-signed-in trial identity (stored id and token are sent back)
        /// and keeps its remaining uses; only in Gateway mode while no user is signed in.
        /// </summary>
        private async Task RefreshPiaGatewayAnonymousSessionAsync(bool logFailure)
        {
            if (!IsPiaGatewayAccessMode() || _piaGatewayUserSession != null)
            {
                return;
            }

            try
            {
                GatewayAnonymousSessionResult result = await _gatewayEmailAuthClient.CreateOrRefreshAnonymousSessionAsync(
                    ResolveGatewayProviderForPiaAuth(),
                    BuildGatewayClientContextForGateway(true),
                    CancellationToken.None).ConfigureAwait(true);
                // The result is converted through a JObject, so properties with matching names are
                // copied into the stored session type.
                GatewayAnonymousSession session = JObject.FromObject(result).ToObject<GatewayAnonymousSession>();
                // Saved to the store before the field is set, so the startup load finds the same
                // trial.
                _piaGatewayAnonymousSessionStore.Save(session);
                _piaGatewayAnonymousSession = session;
            }
            catch (Exception exception)
            {
                if (logFailure)
                {
                    AddLog("warning", "读取未登录试用状态失败。", FormatGatewayAuthExceptionMessage(exception));
                }
            }
            finally
            {
                SyncStateToWebView();
            }
        }

        /// <summary>
        /// The page's images keep only their base64 data; entries without data are dropped.
        /// </summary>
        private static IReadOnlyList<GatewaySupportTicketAttachmentInput> ParsePiaSupportAttachments(JArray attachments)
        {
            // Entries that are not JSON objects are skipped too, and at most three are kept after
            // filtering. Of five pictures where the second lacks data, the first, third and fourth
            // remain.
            return (attachments ?? new JArray())
                .OfType<JObject>()
                .Select(item => item.ToObject<GatewaySupportTicketAttachmentInput>())
                .Where(item => !string.IsNullOrWhiteSpace(item.Base64Data))
                .Take(3)
                .ToList();
        }

        /// <summary>
        /// The status words "反馈已提交" and "失败" are what the page's support dialog looks for to
        /// clear or keep the draft.
        /// </summary>
        private async Task CreatePiaSupportTicketAsync(string category, string body, IReadOnlyList<GatewaySupportTicketAttachmentInput> attachments)
        {
            // The body is trimmed before the busy check; a second submission during a running one
            // returns without any status change.
            string text = (body ?? string.Empty).Trim();
            if (_piaSupportBusy)
            {
                return;
            }

            // An empty message is accepted when pictures come with it; only a submission with
            // neither is refused, and no request is made.
            if (text.Length == 0 && attachments.Count == 0)
            {
                _piaSupportStatus = "请填写反馈内容。";
                SyncStateToWebView();
                return;
            }

            _piaSupportBusy = true;
            _piaSupportStatus = "正在提交反馈...";
            SyncStateToWebView();
            try
            {
                await EnsurePiaGatewaySessionFreshAsync().ConfigureAwait(true);
                // A blank category becomes "bug", and an empty body is sent as the placeholder
                // text "（截图反馈）".
                GatewaySupportTicketDetail detail = await _piaGatewaySupportClient.CreateTicketAsync(
                    ResolveGatewayProviderForPiaAuth(),
                    string.IsNullOrWhiteSpace(category) ? "bug" : category.Trim(),
                    text.Length == 0 ? "（截图反馈）" : text,
                    attachments,
                    BuildGatewayClientContextForGateway(true),
                    CancellationToken.None).ConfigureAwait(true);
                _piaSupportSelectedTicket = detail;
                if (detail.Ticket != null)
                {
                    // A created ticket becomes the selected one and goes to the front of the list.
                    _piaSupportTickets.Insert(0, detail.Ticket);
                }

                // When the gateway returns no ticket, the number in the success text is left
                // empty.
                _piaSupportStatus = "反馈已提交，编号 " + (detail.Ticket?.TicketNo ?? string.Empty) + "。";
                AddLog("success", "反馈已提交。", detail.Ticket?.TicketNo);
            }
            catch (Exception exception)
            {
                _piaSupportStatus = "提交反馈失败：" + exception.Message;
                AddLog("warning", "提交反馈失败。", exception.Message);
            }
            finally
            {
                _piaSupportBusy = false;
                SyncStateToWebView();
            }
        }

        /// <summary>
        /// The gateway has no feedback endpoint of its own, so a rating on a task log entry goes
        /// out as a support ticket of category "result_feedback" quoting that entry.
        /// </summary>
        private async Task SubmitPiaResultFeedbackAsync(string rating, int? logIndex, string logKey, string message, string detail)
        {
            // A null rating counts as "like"; any value other than "like" counts as not helpful.
            bool helpful = string.Equals((rating ?? "like").Trim(), "like", StringComparison.OrdinalIgnoreCase);
            // The quoted log detail is cut to 4000 characters.
            string quotedDetail = TruncateForPiaInlineAiLog((detail ?? string.Empty).Trim(), 4000);

            // Example: for a like on log 3 with key k, the body has a line with 结果反馈：有用, a line
            // with the message and a line with 日志位置：3 / k, then the detail after a blank line. A
            // null index shows as "-".
            string body = "结果反馈：" + (helpful ? "有用" : "没用") + "\n"
                + "任务动态：" + (message ?? string.Empty).Trim() + "\n"
                + "日志位置：" + (logIndex?.ToString() ?? "-") + (string.IsNullOrWhiteSpace(logKey) ? string.Empty : " / " + logKey.Trim())
                + (quotedDetail.Length == 0 ? string.Empty : "\n\n" + quotedDetail);
            // Unlike CreatePiaSupportTicketAsync this has no busy flag, and a failure only leaves
            // a warning in the log.
            try
            {
                await EnsurePiaGatewaySessionFreshAsync().ConfigureAwait(true);
                await _piaGatewaySupportClient.CreateTicketAsync(
                    ResolveGatewayProviderForPiaAuth(),
                    "result_feedback",
                    body,
                    null,
                    BuildGatewayClientContextForGateway(true),
                    CancellationToken.None).ConfigureAwait(true);
                // On success only the status line changes; the log gains no entry.
                SetStatus(helpful ? "感谢反馈，已记录为有用。" : "感谢反馈，已记录为没用。");
            }
            catch (Exception exception)
            {
                AddLog("warning", "结果反馈提交失败。", exception.Message);
            }
        }

        /// <summary>
        /// Only absolute https links on the product's legal and portal sites (with or without
        /// "www.") are opened.
        /// </summary>
        private static bool IsAllowedPiaLegalUrl(string url)
        {
            Uri uri;
            // Relative links and any scheme other than https are refused.
            if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            string host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host.Substring(4) : uri.Host;
            return PiaLegalUrlHosts.Contains(host, StringComparer.OrdinalIgnoreCase);
        }

        private void OpenPiaExternalLegalUrl(string url)
        {
            if (!IsAllowedPiaLegalUrl(url))
            {
                // A refused link is logged with its text and not opened.
                AddLog("warning", "已阻止打开不受信任的链接。", url);
                return;
            }

            // The link is opened from its parsed absolute form, not the raw page text.
            StartPiaExplorer(new Uri(url.Trim()).AbsoluteUri, false);
        }

        private void OpenPiaSupportContact()
        {
            StartPiaExplorer(PiaSupportContactUrl, false);
        }

        /// <summary>
        /// The account fields of the page state, merged into BuildState: gatewayUser,
        /// gatewayEntitlement, gatewayAuthOptions (null until loaded, so the page keeps its
        /// defaults), gatewayAuthStatus, gatewayAuthBusy and support.
        /// </summary>
        private object BuildPiaGatewayState()
        {
            // Trial data appears only while no user is signed in, and entitlement only while one
            // is. Without a loaded entitlement, marketMatched reads true and both credit counts
            // read 0.
            GatewayUserSession user = _piaGatewayUserSession;
            GatewayAnonymousSession trial = user == null ? _piaGatewayAnonymousSession : null;
            GatewayEntitlementDetails entitlement = user == null ? null : _piaGatewayEntitlement?.Entitlement;
            GatewayAuthOptionsResult options = _gatewayAuthOptions;
            // Anonymous types keep property names as written, so these keys already match the
            // camelCase page state. Nested names such as TrialStatus are turned into camelCase by
            // JsonSettings when BuildState merges them.
            return new
            {
                gatewayUser = new
                {
                    isLoggedIn = user != null,
                    identityType = user != null ? "user" : (trial != null ? "anonymous" : string.Empty),
                    userId = user?.UserId ?? trial?.UserId ?? string.Empty,
                    email = user?.Email ?? string.Empty,
                    phoneNumber = user?.PhoneNumber ?? string.Empty,
                    countryCode = user?.CountryCode ?? string.Empty,
                    trial = trial == null ? null : new { trial.TrialStatus, trial.GrantedUses, trial.UsedUses, trial.RemainingUses },
                    hasPriorAccount = _piaGatewayUserSessionHint?.HasSignedIn == true,
                    lastEmail = _piaGatewayUserSessionHint?.LastEmail ?? string.Empty,
                    lastPhoneNumber = _piaGatewayUserSessionHint?.LastPhoneNumber ?? string.Empty,
                    authReason = user == null ? _piaGatewayAuthReason : string.Empty
                },
                gatewayEntitlement = new
                {
                    isLoaded = entitlement != null,
                    isRefreshing = _piaGatewayEntitlementRefreshing,
                    planKey = entitlement?.PlanKey ?? string.Empty,
                    displayName = entitlement?.DisplayName ?? string.Empty,
                    market = _piaGatewayEntitlement?.Market ?? string.Empty,
                    marketMatched = entitlement?.MarketMatched ?? true,
                    credits = entitlement?.Credits ?? 0,
                    effectiveCredits = entitlement?.EffectiveCredits ?? 0
                },
                gatewayAuthOptions = options == null ? null : new
                {
                    login = new { phoneEnabled = options.PhoneLoginEnabled, emailEnabled = options.EmailLoginEnabled },
                    register = new { phoneEnabled = options.PhoneRegisterEnabled, emailEnabled = options.EmailRegisterEnabled },
                    defaultLoginMethod = options.DefaultLoginMethod ?? string.Empty,
                    defaultRegisterMethod = options.DefaultRegisterMethod ?? string.Empty,
                    registrationLegal = new
                    {
                        required = options.RegistrationLegalRequired,
                        termsVersion = options.TermsVersion,
                        privacyPolicyVersion = options.PrivacyPolicyVersion,
                        termsUrl = options.TermsUrl,
                        privacyPolicyUrl = options.PrivacyPolicyUrl
                    }
                },
                gatewayAuthStatus = _gatewayAuthStatus ?? string.Empty,
                gatewayAuthBusy = _gatewayAuthOperationInFlight,
                support = new
                {
                    busy = _piaSupportBusy,
                    tickets = _piaSupportTickets,
                    selectedTicket = _piaSupportSelectedTicket,
                    unreadCount = _piaSupportTickets.Sum(x => x.UserUnreadCount),
                    status = _piaSupportStatus
                }
            };
        }
    }
}
