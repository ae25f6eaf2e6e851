/*
 * Calls a gateway's authentication endpoints over HTTP and turns the JSON replies into result
 * objects. Each public method follows the same steps: build the URL from the provider's base URL,
 * serialize a JSON payload (mostly fields copied from the optional client context), build a signed
 * POST with a fresh task id, and send it through the shared HttpClient. A non-success status
 * becomes a GatewayAuthException built from the error body; a success body is parsed. The readers
 * accept several key casings and fall back to empty, zero, false or DateTimeOffset.MinValue, so
 * missing fields do not throw. The injected HttpClient is the only instance state, and every
 * helper is static.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.Core.Configuration
{
    /// <summary>
    /// Each call creates and disposes its own request and response. The injected HttpClient is only
    /// used, never disposed, so its lifetime belongs to whoever passed it in.
    /// </summary>
    public sealed class GatewayEmailAuthClient
    {
        private readonly HttpClient _httpClient;

        public GatewayEmailAuthClient(HttpClient httpClient)
        {
            // Rejecting null here makes a missing client fail at construction instead of at the
            // first SendAsync inside a request.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Reads which login and register methods the gateway enables and which legal documents
        /// apply. A missing "login", "register" or "registrationLegal" section leaves its token
        /// null. ReadBool then returns the true fallback, so a gateway that omits a section enables
        /// every method in it and requires legal acceptance.
        /// </summary>
        public async Task<GatewayAuthOptionsResult> GetAuthOptionsAsync(
            ProviderDefinition gatewayProvider,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/options");
            // A null context yields null for every field through the null-conditional operators,
            // and Json.NET writes those as JSON nulls with its default settings.
            string payload = JsonConvert.SerializeObject(new
            {
                countryCode = context?.CountryCode,
                language = context?.Language,
                timeZoneOffsetMinutes = context?.TimeZoneOffsetMinutes,
                clientEnvironment = context?.ClientEnvironment
            });

            // The request is signed while it is built, before it is sent. The task prefix only
            // shapes the random task id given to the signer.
            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_auth_options_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "读取登录配置", cancellationToken).ConfigureAwait(false))
            {
                // The body is read before the status check so that an error body can be passed to
                // BuildGatewayException for its code and message.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "读取登录配置失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                // Parsing is not guarded here. A success body that is not a JSON object makes
                // JObject.Parse throw to the caller.
                JObject root = JObject.Parse(body);
                JToken login = root["login"];
                JToken register = root["register"];
                JToken registrationLegal = root["registrationLegal"];
                // Legal versions that are blank or missing fall back to fixed version strings. A
                // returned URL is kept only if NormalizeLegalUrl accepts it; otherwise the fixed
                // fallback URL is used.
                return new GatewayAuthOptionsResult
                {
                    PhoneLoginEnabled = ReadBool(login, "phoneEnabled", true),
                    EmailLoginEnabled = ReadBool(login, "emailEnabled", true),
                    PhoneRegisterEnabled = ReadBool(register, "phoneEnabled", true),
                    EmailRegisterEnabled = ReadBool(register, "emailEnabled", true),
                    DefaultLoginMethod = ReadString(root, "defaultLoginMethod"),
                    DefaultRegisterMethod = ReadString(root, "defaultRegisterMethod"),
                    RegistrationLegalRequired = ReadBool(registrationLegal, "required", true),
                    TermsVersion = ReadStringOrFallback(registrationLegal, "cn-account-2026-07-18", "termsVersion"),
                    PrivacyPolicyVersion = ReadStringOrFallback(registrationLegal, "cn-privacy-2026-07-18", "privacyPolicyVersion"),
                    TermsUrl = NormalizeLegalUrl(ReadString(registrationLegal, "termsUrl"), "https://www.addin-legal.example/terms.html"),
                    PrivacyPolicyUrl = NormalizeLegalUrl(ReadString(registrationLegal, "privacyPolicyUrl"), "https://www.addin-legal.example/privacy.html")
                };
            }
        }

        /// <summary>
        /// Creates a new anonymous trial session, or resumes one, by sending the stored anonymous
        /// id and token from the context; with no context, both are sent as null.
        /// </summary>
        public async Task<GatewayAnonymousSessionResult> CreateOrRefreshAnonymousSessionAsync(
            ProviderDefinition gatewayProvider,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/anonymous/session");
            string payload = JsonConvert.SerializeObject(new
            {
                anonymousId = context?.AnonymousId,
                anonymousToken = context?.AnonymousToken,
                countryCode = context?.CountryCode,
                language = context?.Language,
                timeZoneOffsetMinutes = context?.TimeZoneOffsetMinutes,
                clientEnvironment = context?.ClientEnvironment
            });

            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_anonymous_session_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "创建未登录试用会话", cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "创建未登录试用会话失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                JObject root = JObject.Parse(body);
                // The sections are cast with "as JObject", so a missing or non-object "identity"
                // or "trial" becomes null and all of its fields read as empty strings or 0.
                JObject identity = root["identity"] as JObject;
                JObject trial = root["trial"] as JObject;
                // Each field tries the camelCase key first, then the PascalCase key. Counts
                // default to 0, so a missing remainingUses cannot be told apart from a trial that
                // is used up.
                return new GatewayAnonymousSessionResult
                {
                    AnonymousId = ReadString(root, "anonymousId", "AnonymousId"),
                    AnonymousToken = ReadString(root, "anonymousToken", "AnonymousToken"),
                    UserId = ReadString(identity, "userId", "UserId"),
                    DisplayName = ReadString(identity, "displayName", "DisplayName"),
                    TrialStatus = ReadString(trial, "trialStatus", "TrialStatus"),
                    GrantedUses = ReadInt(trial, "grantedUses", "GrantedUses"),
                    UsedUses = ReadInt(trial, "usedUses", "UsedUses"),
                    RemainingUses = ReadInt(trial, "remainingUses", "RemainingUses"),
                    RegisterBonusUses = ReadInt(trial, "registerBonusUses", "RegisterBonusUses"),
                    WarningRemainingUses = ReadInt(trial, "warningRemainingUses", "WarningRemainingUses")
                };
            }
        }

        /// <summary>
        /// Asks the gateway to send an email verification code. The purpose defaults to "login" and
        /// is trimmed. Null legal versions are sent as empty strings, not nulls. The email itself
        /// is sent exactly as given.
        /// </summary>
        public async Task<GatewayEmailCodeStartResult> StartEmailCodeAsync(
            ProviderDefinition gatewayProvider,
            string email,
            GatewayClientContext context,
            CancellationToken cancellationToken,
            string purpose = "login",
            bool legalAccepted = false,
            string termsVersion = null,
            string privacyPolicyVersion = null)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/email/start");
            string payload = JsonConvert.SerializeObject(new
            {
                email,
                countryCode = context?.CountryCode,
                language = context?.Language,
                timeZoneOffsetMinutes = context?.TimeZoneOffsetMinutes,
                clientEnvironment = context?.ClientEnvironment,
                purpose = string.IsNullOrWhiteSpace(purpose) ? "login" : purpose.Trim(),
                legalAccepted,
                termsVersion = (termsVersion ?? string.Empty).Trim(),
                privacyPolicyVersion = (privacyPolicyVersion ?? string.Empty).Trim()
            });

            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_email_start_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "发送验证码", cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "发送验证码失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                JObject root = JObject.Parse(body);
                // The two-argument ReadBool returns false when the key is missing or unparsable.
                // For example, "accepted": true gives the token text "True", which bool.TryParse
                // reads as true; a string such as "yes" gives false.
                return new GatewayEmailCodeStartResult
                {
                    Accepted = ReadBool(root, "accepted"),
                    Email = ReadString(root, "email"),
                    PhoneNumber = ReadString(root, "phone", "phoneNumber", "PhoneNumber"),
                    ExpiresAt = ReadDate(root, "expiresAt"),
                    DeliveryConfigured = ReadBool(root, "deliveryConfigured"),
                    DebugCode = ReadString(root, "debugCode")
                };
            }
        }

        /// <summary>
        /// Verifies an email code. Email and code are sent untrimmed. The success body goes through
        /// ParseAuthResult, the same parser used by phone verification, registration, password
        /// login and refresh.
        /// </summary>
        public async Task<GatewayEmailAuthResult> VerifyEmailCodeAsync(
            ProviderDefinition gatewayProvider,
            string email,
            string code,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/email/verify");
            string payload = JsonConvert.SerializeObject(new
            {
                email,
                code,
                countryCode = context?.CountryCode,
                language = context?.Language,
                timeZoneOffsetMinutes = context?.TimeZoneOffsetMinutes,
                clientEnvironment = context?.ClientEnvironment
            });

            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_email_verify_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "验证码校验", cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "验证码校验失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                return ParseAuthResult(body);
            }
        }

        /// <summary>
        /// Phone counterpart of StartEmailCodeAsync: the same payload shape with a "phone" key, and
        /// the same result type. Only the phone, expiry, delivery and debug fields are filled in.
        /// </summary>
        public async Task<GatewayEmailCodeStartResult> StartPhoneCodeAsync(
            ProviderDefinition gatewayProvider,
            string phone,
            GatewayClientContext context,
            CancellationToken cancellationToken,
            string purpose = "login",
            bool legalAccepted = false,
            string termsVersion = null,
            string privacyPolicyVersion = null)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/phone/start");
            string payload = JsonConvert.SerializeObject(new
            {
                phone,
                countryCode = context?.CountryCode,
                language = context?.Language,
                timeZoneOffsetMinutes = context?.TimeZoneOffsetMinutes,
                clientEnvironment = context?.ClientEnvironment,
                purpose = string.IsNullOrWhiteSpace(purpose) ? "login" : purpose.Trim(),
                legalAccepted,
                termsVersion = (termsVersion ?? string.Empty).Trim(),
                privacyPolicyVersion = (privacyPolicyVersion ?? string.Empty).Trim()
            });

            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_phone_start_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "发送手机验证码", cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "发送手机验证码失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                JObject root = JObject.Parse(body);
                // The phone number is read from "phone", then "phoneNumber", then "PhoneNumber";
                // the first non-blank value wins.
                return new GatewayEmailCodeStartResult
                {
                    Accepted = ReadBool(root, "accepted"),
                    PhoneNumber = ReadString(root, "phone", "phoneNumber", "PhoneNumber"),
                    ExpiresAt = ReadDate(root, "expiresAt"),
                    DeliveryConfigured = ReadBool(root, "deliveryConfigured"),
                    DebugCode = ReadString(root, "debugCode")
                };
            }
        }

        /// <summary>
        /// Verifies a phone code and also carries purpose, legal acceptance and an optional
        /// password. A null password is serialized as a JSON null rather than left out.
        /// </summary>
        public async Task<GatewayEmailAuthResult> VerifyPhoneCodeAsync(
            ProviderDefinition gatewayProvider,
            string phone,
            string code,
            GatewayClientContext context,
            CancellationToken cancellationToken,
            string purpose = "login",
            bool legalAccepted = false,
            string termsVersion = null,
            string privacyPolicyVersion = null,
            string password = null)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/phone/verify");
            string payload = JsonConvert.SerializeObject(new
            {
                phone,
                code,
                countryCode = context?.CountryCode,
                language = context?.Language,
                timeZoneOffsetMinutes = context?.TimeZoneOffsetMinutes,
                clientEnvironment = context?.ClientEnvironment,
                purpose = string.IsNullOrWhiteSpace(purpose) ? "login" : purpose.Trim(),
                legalAccepted,
                termsVersion = (termsVersion ?? string.Empty).Trim(),
                privacyPolicyVersion = (privacyPolicyVersion ?? string.Empty).Trim(),
                password
            });

            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_phone_verify_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "手机验证码校验", cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "手机验证码校验失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                return ParseAuthResult(body);
            }
        }

        /// <summary>
        /// Registers with email, password and code. Unlike the code-start calls, no purpose field
        /// is sent. Legal versions are trimmed, and null versions become empty strings.
        /// </summary>
        public async Task<GatewayEmailAuthResult> RegisterWithEmailCodeAsync(
            ProviderDefinition gatewayProvider,
            string email,
            string password,
            string code,
            GatewayClientContext context,
            CancellationToken cancellationToken,
            bool legalAccepted = false,
            string termsVersion = null,
            string privacyPolicyVersion = null)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/register");
            string payload = JsonConvert.SerializeObject(new
            {
                email,
                password,
                code,
                countryCode = context?.CountryCode,
                language = context?.Language,
                timeZoneOffsetMinutes = context?.TimeZoneOffsetMinutes,
                clientEnvironment = context?.ClientEnvironment,
                legalAccepted,
                termsVersion = (termsVersion ?? string.Empty).Trim(),
                privacyPolicyVersion = (privacyPolicyVersion ?? string.Empty).Trim()
            });

            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_email_register_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "邮箱注册", cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "邮箱注册失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                return ParseAuthResult(body);
            }
        }

        /// <summary>
        /// Credentials are sent exactly as given, with no trimming, so any surrounding whitespace
        /// reaches the gateway.
        /// </summary>
        public async Task<GatewayEmailAuthResult> LoginWithPasswordAsync(
            ProviderDefinition gatewayProvider,
            string email,
            string password,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/password/login");
            string payload = JsonConvert.SerializeObject(new
            {
                email,
                password,
                countryCode = context?.CountryCode,
                language = context?.Language,
                timeZoneOffsetMinutes = context?.TimeZoneOffsetMinutes,
                clientEnvironment = context?.ClientEnvironment
            });

            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_password_login_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "密码登录", cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "密码登录失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                return ParseAuthResult(body);
            }
        }

        /// <summary>
        /// The body holds only the trimmed refresh token. A null token is sent as an empty string,
        /// leaving rejection to the gateway, whose error status then raises GatewayAuthException.
        /// Locale and device data travel only through the context given to the signer.
        /// </summary>
        public async Task<GatewayEmailAuthResult> RefreshSessionAsync(
            ProviderDefinition gatewayProvider,
            string refreshToken,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/session/refresh");
            string payload = JsonConvert.SerializeObject(new
            {
                refreshToken = (refreshToken ?? string.Empty).Trim()
            });

            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_session_refresh_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "刷新登录状态", cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "刷新登录状态失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                return ParseAuthResult(body);
            }
        }

        /// <summary>
        /// Logs out and reports how many sessions were revoked. The access token is not put in the
        /// body; it goes into a copy of the context that is handed to the signer. allSessions
        /// defaults to true.
        /// </summary>
        public async Task<GatewayLogoutResult> LogoutAsync(
            ProviderDefinition gatewayProvider,
            string accessToken,
            string refreshToken,
            GatewayClientContext context,
            CancellationToken cancellationToken,
            bool allSessions = true)
        {
            string endpoint = BuildEndpoint(gatewayProvider, "auth/logout");
            string payload = JsonConvert.SerializeObject(new
            {
                refreshToken = (refreshToken ?? string.Empty).Trim(),
                allSessions
            });
            // The copy keeps the caller's context unchanged, so setting the access token here does
            // not touch a context the caller may reuse.
            GatewayClientContext requestContext = CloneContextWithAccessToken(context, accessToken);

            using (HttpRequestMessage message = BuildSignedRequest(gatewayProvider, endpoint, payload, requestContext, "gateway_logout_"))
            using (HttpResponseMessage response = await SendGatewayRequestAsync(message, endpoint, "退出登录", cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildGatewayException(body, "退出登录失败，HTTP " + (int)response.StatusCode, (int)response.StatusCode);
                }

                JObject root = JObject.Parse(body);
                // LoggedOut is false and Revoked is 0 when the reply leaves those keys out.
                return new GatewayLogoutResult
                {
                    LoggedOut = ReadBool(root, "loggedOut"),
                    Revoked = ReadInt(root, "revoked", "Revoked")
                };
            }
        }

        /// <summary>
        /// Builds a POST whose body is the given payload and applies ExcelAiGatewayRequestSigner to
        /// it. The signer takes a ChatTaskRequest, so the provider name, type, base URL and API key
        /// are copied into its model config, with the model left empty. Every caller runs
        /// BuildEndpoint first, which has already thrown if gatewayProvider is null.
        /// </summary>
        private static HttpRequestMessage BuildSignedRequest(
            ProviderDefinition gatewayProvider,
            string endpoint,
            string payload,
            GatewayClientContext context,
            string taskPrefix)
        {
            // The "N" format gives 32 hex digits with no hyphens. For example, the logout prefix
            // plus a GUID gives a distinct id for every request.
            string taskId = taskPrefix + Guid.NewGuid().ToString("N");
            ChatTaskRequest signRequest = new ChatTaskRequest
            {
                TaskId = taskId,
                GenerationMode = "general_chat_text",
                GatewayClientContext = context,
                ModelConfig = new AIModelConfig
                {
                    ProviderName = gatewayProvider.ProviderName,
                    ProviderType = gatewayProvider.ProviderType,
                    BaseUrl = gatewayProvider.BaseUrl,
                    ApiKey = gatewayProvider.ApiKey,
                    Model = string.Empty
                }
            };
            // A null payload becomes an empty body. The content is UTF-8 with the application/json
            // media type.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(payload ?? string.Empty, Encoding.UTF8, "application/json")
            };
            // The same payload string is both the request body and the signer's input. If the body
            // were re-serialized after this point, it could differ from what was signed.
            ExcelAiGatewayRequestSigner.Apply(request, endpoint, "POST", payload, gatewayProvider.ApiKey, signRequest);
            return request;
        }

        /// <summary>
        /// Turns transport failures into InvalidOperationException messages that name the
        /// operation, the endpoint and the summarized exception chain. HTTP error statuses are
        /// returned as ordinary responses, and each caller checks them itself.
        /// </summary>
        private async Task<HttpResponseMessage> SendGatewayRequestAsync(
            HttpRequestMessage message,
            string endpoint,
            string operationName,
            CancellationToken cancellationToken)
        {
            try
            {
                return await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient throws TaskCanceledException both when the caller cancels and when
                // its own timeout expires. Only a cancelled caller token rethrows the original, so
                // that cancellation stays recognizable; any other case is reported as a timeout.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new InvalidOperationException(operationName + "请求超时：" + endpoint + "；" + BuildExceptionSummary(ex), ex);
            }
            catch (HttpRequestException ex)
            {
                // Network-level failures such as DNS or connection errors arrive as
                // HttpRequestException and are wrapped with a gateway-failure message.
                throw new InvalidOperationException(operationName + "请求网关失败：" + endpoint + "；" + BuildExceptionSummary(ex), ex);
            }
            catch (Exception ex)
            {
                // This catch comes after the specific handlers, so it receives only exceptions
                // they did not match. Callers therefore see a single exception type for every send
                // failure apart from their own cancellation.
                throw new InvalidOperationException(operationName + "请求异常：" + endpoint + "；" + BuildExceptionSummary(ex), ex);
            }
        }

        private static string BuildEndpoint(ProviderDefinition gatewayProvider, string path)
        {
            // A null provider and a blank base URL both stop the call here, before any request is
            // built or signed.
            if (gatewayProvider == null || string.IsNullOrWhiteSpace(gatewayProvider.BaseUrl))
            {
                throw new InvalidOperationException("未配置中心网关地址。");
            }

            // Trimming both sides of the join leaves exactly one slash. For example, a base ending
            // in "/api/" and the path "/auth/logout" both become ".../api/auth/logout".
            return gatewayProvider.BaseUrl.TrimEnd('/') + "/" + (path ?? string.Empty).TrimStart('/');
        }

        /// <summary>
        /// Walks the InnerException chain, writing "TypeName: message" for each exception whose
        /// message is not blank and separating entries with a full-width semicolon. For example, an
        /// HttpRequestException that wraps a socket exception produces two entries. If no message
        /// is found, a fixed unknown-error text is returned.
        /// </summary>
        private static string BuildExceptionSummary(Exception exception)
        {
            if (exception == null)
            {
                return "未知错误";
            }

            StringBuilder builder = new StringBuilder();
            Exception current = exception;
            int depth = 0;
            // The depth limit stops after at most six exceptions, which bounds the summary length
            // even for very long chains.
            while (current != null && depth < 6)
            {
                string message = (current.Message ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(message))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append("；");
                    }

                    builder.Append(current.GetType().Name);
                    builder.Append(": ");
                    builder.Append(message);
                }

                current = current.InnerException;
                depth++;
            }

            return builder.Length > 0 ? builder.ToString() : "未知错误";
        }

        /// <summary>
        /// Tokens and their expiry times are read from the root; user fields are read from the
        /// "user" object. A missing user object gives empty strings and a zero offset, and missing
        /// dates give MinValue.
        /// </summary>
        private static GatewayEmailAuthResult ParseAuthResult(string body)
        {
            JObject root = JObject.Parse(body);
            JObject user = root["user"] as JObject;
            return new GatewayEmailAuthResult
            {
                UserId = ReadString(user, "userId", "UserId"),
                Email = ReadString(user, "email", "Email"),
                PhoneNumber = ReadString(user, "phoneNumber", "PhoneNumber", "phone", "Phone"),
                CountryCode = ReadString(user, "countryCode", "CountryCode"),
                Language = ReadString(user, "language", "Language"),
                TimeZoneOffsetMinutes = ReadInt(user, "timeZoneOffsetMinutes", "TimeZoneOffsetMinutes"),
                AccessToken = ReadString(root, "accessToken", "AccessToken"),
                RefreshToken = ReadString(root, "refreshToken", "RefreshToken"),
                AccessTokenExpiresAt = ReadDate(root, "accessTokenExpiresAt", "AccessTokenExpiresAt"),
                RefreshTokenExpiresAt = ReadDate(root, "refreshTokenExpiresAt", "RefreshTokenExpiresAt")
            };
        }

        /// <summary>
        /// Starts from a generic error code and the caller's fallback text. If the body parses,
        /// "error" and then "code" supply the code, and "message" supplies the text. Any parse
        /// failure is swallowed, so a non-JSON error page still produces an exception that carries
        /// the status code. For example, a 429 reply with {"code":"rate_limited"} gives code
        /// rate_limited and the fallback message.
        /// </summary>
        private static GatewayAuthException BuildGatewayException(string body, string fallback, int statusCode)
        {
            string error = "gateway_error";
            string message = fallback;
            try
            {
                JObject root = JObject.Parse(body ?? string.Empty);
                error = ReadStringOrFallback(root, error, "error", "code");
                message = ReadStringOrFallback(root, fallback, "message");
            }
            catch
            {
            }

            return new GatewayAuthException(statusCode, error, message);
        }

        /// <summary>
        /// Blank values count as missing, so an empty string in the JSON also selects the fallback.
        /// </summary>
        private static string ReadStringOrFallback(JToken token, string fallback, params string[] names)
        {
            string value = ReadString(token, names);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Accepts only an absolute https URI whose host matches one of the two fixed legal hosts,
        /// ignoring case, and returns its AbsoluteUri form. Relative links, http links and any
        /// other host all return the fallback.
        /// </summary>
        private static string NormalizeLegalUrl(string value, string fallback)
        {
            Uri uri;
            string normalized = (value ?? string.Empty).Trim();
            return Uri.TryCreate(normalized, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && (string.Equals(uri.Host, "addin-legal.example", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uri.Host, "www.addin-legal.example", StringComparison.OrdinalIgnoreCase))
                ? uri.AbsoluteUri
                : fallback;
        }

        /// <summary>
        /// Copies the listed context properties into a new object and replaces only the access
        /// token, which is trimmed; a null token becomes an empty string. A null source gives a
        /// context whose only set field is that token.
        /// </summary>
        private static GatewayClientContext CloneContextWithAccessToken(GatewayClientContext source, string accessToken)
        {
            source = source ?? new GatewayClientContext();
            return new GatewayClientContext
            {
                HostType = source.HostType,
                ClientVersion = source.ClientVersion,
                DeviceId = source.DeviceId,
                UserKey = source.UserKey,
                TraceId = source.TraceId,
                SubmissionId = source.SubmissionId,
                AiCallId = source.AiCallId,
                CountryCode = source.CountryCode,
                Language = source.Language,
                TimeZoneOffsetMinutes = source.TimeZoneOffsetMinutes,
                AccessToken = (accessToken ?? string.Empty).Trim(),
                AnonymousId = source.AnonymousId,
                AnonymousToken = source.AnonymousToken,
                ClientEnvironment = source.ClientEnvironment
            };
        }

        /// <summary>
        /// Tries each name in order and returns the first non-blank value, trimmed. A null token, a
        /// null names array or no match returns string.Empty, never null.
        /// </summary>
        private static string ReadString(JToken token, params string[] names)
        {
            foreach (string name in names ?? new string[0])
            {
                string value = token?[name]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true only when the value parses as true; a missing or unparsable value gives
        /// false.
        /// </summary>
        private static bool ReadBool(JToken token, string name)
        {
            bool value;
            return bool.TryParse(token?[name]?.ToString(), out value) && value;
        }

        /// <summary>
        /// Returns the fallback only when the value is missing or unparsable, so an explicit false
        /// from the gateway still overrides a true fallback.
        /// </summary>
        private static bool ReadBool(JToken token, string name, bool fallback)
        {
            bool value;
            return bool.TryParse(token?[name]?.ToString(), out value) ? value : fallback;
        }

        /// <summary>
        /// Tries each name in order using invariant integer parsing. A JSON string such as "7"
        /// parses. A fractional value such as 3.5, or a number outside the int range, fails and
        /// moves on to the next name; if none parse, the result is 0.
        /// </summary>
        private static int ReadInt(JToken token, params string[] names)
        {
            int value;
            foreach (string name in names ?? new string[0])
            {
                if (int.TryParse(token?[name]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }
            }

            return 0;
        }

        /// <summary>
        /// With its default settings, Json.NET already turns ISO date strings into Date tokens, and
        /// those are converted directly. Any other text is parsed with the invariant culture and
        /// round-trip styles. If no name matches, the result is MinValue.
        /// </summary>
        private static DateTimeOffset ReadDate(JToken token, params string[] names)
        {
            DateTimeOffset value;
            foreach (string name in names ?? new string[0])
            {
                JToken item = token?[name];
                if (item != null && item.Type == JTokenType.Date)
                {
                    return (DateTimeOffset)item;
                }

                if (DateTimeOffset.TryParse(item?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value))
                {
                    return value;
                }
            }

            return DateTimeOffset.MinValue;
        }
    }
}
