// Stand-in for the add-in's central gateway (sign-in, entitlement, support tickets and the signed model
// call, as GatewayEmailAuthClient, GatewayEntitlementClient, GatewaySupportClient and
// ExcelAiGatewayProvider call them) and for an OpenAI-compatible chat-completions model server used in
// developer (Direct) mode. Everything is kept in memory. It is a sign-in and billing stand-in: every user
// is unpaid (no credits, no trial uses) until a test grants credits through the loopback-only
// POST /__stub/grant-credits; the model answers with the C# code block found in the last user message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.GatewayStub
{
    /// <summary>
    /// Runs a loopback-only HTTP server that keeps users, sessions, one-time codes, anonymous trial
    /// ids and support tickets in memory, and answers the add-in's sign-in, entitlement, support
    /// and model calls. Main reads the arguments and returns 2 for a prefix whose host is neither
    /// localhost nor a loopback IP. Otherwise it hands each request to GatewayServer.Handle on a
    /// thread-pool thread. Handle reads the whole body as JSON and strips a leading "v1/" from the
    /// path. It then routes "__stub/" paths to the admin handlers and sends a chat/completions call
    /// without X-Client-Id straight to the canned model answer. Every other request goes through
    /// the HMAC signature check into HandleGateway under one lock. A null result from HandleGateway
    /// means a model credit was taken, and the chat answer is then written outside the lock; an
    /// ApiError becomes a JSON error body carrying its status and code.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Usage: [prefix] [--access-token-seconds N] [--exit-on-stdin-close].
            // The clients are the ones the add-in uses as its default gateway key; access tokens last
            // an hour unless N says otherwise.
            string clients = "excel-ai-vsto:change-me-client-secret;excel-ai-wps:change-me-wps-client-secret";
            int secondsAt = Array.IndexOf(args, "--access-token-seconds");
            int accessSeconds = secondsAt >= 0 && secondsAt + 1 < args.Length ? int.Parse(args[secondsAt + 1], CultureInfo.InvariantCulture) : 3600;
            string prefix = args.Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal) && (secondsAt < 0 || i != secondsAt + 1)).FirstOrDefault() ?? "http://127.0.0.2:18080/";
            prefix = prefix.TrimEnd('/') + "/";

            Uri uri = new Uri(prefix);
            IPAddress address;
            if (!(uri.Host == "localhost" || (IPAddress.TryParse(uri.Host, out address) && IPAddress.IsLoopback(address))))
            {
                Console.Error.WriteLine("prefix must be a loopback address: " + prefix);
                return 2;
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            GatewayServer server = new GatewayServer(clients, TimeSpan.FromSeconds(accessSeconds));
            Console.WriteLine("listening " + prefix);
            Console.Out.Flush();
            if (args.Contains("--exit-on-stdin-close"))
            {
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }

                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
            }

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => server.Handle(context));
            }
        }
    }

    internal sealed class ApiError : Exception
    {
        public ApiError(int status, string code, string message)
            : base(message)
        {
            Status = status;
            Code = code;
        }

        public int Status { get; }

        public string Code { get; }
    }

    internal sealed class User
    {
        public string Id, Email, Phone, Salt, PasswordHash, CountryCode, Language;
        public int TimeZoneOffsetMinutes, Credits;
    }

    internal sealed class Session
    {
        public string UserId, AccessToken, RefreshToken;
        public DateTimeOffset AccessExpiresAt, RefreshExpiresAt;
    }

    internal sealed class IssuedCode
    {
        public string Value;
        public DateTimeOffset ExpiresAt;
    }

    internal sealed class Ticket
    {
        public long Id;
        public string Owner, Category, Status, Subject;
        public int UserUnread, AdminUnread;
        public DateTimeOffset CreatedAt;
        public List<JObject> Messages = new List<JObject>();
    }

    internal sealed class GatewayServer
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _clientSecrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<User> _users = new List<User>();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly Dictionary<string, IssuedCode> _codes = new Dictionary<string, IssuedCode>();
        private readonly Dictionary<string, string> _anonymousTokens = new Dictionary<string, string>();
        private readonly List<Ticket> _tickets = new List<Ticket>();
        private readonly TimeSpan _accessTokenLifetime;
        private long _nextId = 1000;

        public GatewayServer(string clients, TimeSpan accessTokenLifetime)
        {
            _accessTokenLifetime = accessTokenLifetime;
            foreach (string entry in clients.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = entry.IndexOf(':');
                if (separator > 0)
                {
                    _clientSecrets[entry.Substring(0, separator).Trim()] = entry.Substring(separator + 1).Trim();
                }
            }
        }

        public void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            try
            {
                byte[] bodyBytes;
                using (MemoryStream buffer = new MemoryStream())
                {
                    request.InputStream.CopyTo(buffer);
                    bodyBytes = buffer.ToArray();
                }

                JObject body;
                try
                {
                    body = bodyBytes.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(bodyBytes));
                }
                catch (JsonException)
                {
                    throw new ApiError(400, "invalid_json", "请求体不是有效的 JSON。");
                }

                // Routes are matched on the path with an optional leading "v1/".
                string path = Regex.Replace(request.Url.AbsolutePath.Trim('/'), "^v1/", string.Empty);

                string method = request.HttpMethod.ToUpperInvariant();
                object result;
                if (path.StartsWith("__stub/", StringComparison.Ordinal))
                {
                    if (!IPAddress.IsLoopback(request.RemoteEndPoint.Address))
                    {
                        throw new ApiError(403, "forbidden", "仅限本机调用。");
                    }

                    result = HandleAdmin(method + " " + path, body);
                }
                else if (path == "chat/completions" && string.IsNullOrEmpty(request.Headers["X-Client-Id"]))
                {
                    // No gateway client id: the developer-mode (Direct) model call.
                    AnswerChat(context, body);
                    return;
                }
                else
                {
                    CheckSignature(request, bodyBytes);
                    lock (_lock)
                    {
                        result = HandleGateway(context, method, path, body);
                    }

                    if (result == null)
                    {
                        // The model call through the gateway, after its credit was taken.
                        AnswerChat(context, body);
                        return;
                    }
                }

                WriteJson(context.Response, 200, result);
            }
            catch (ApiError ex)
            {
                WriteJson(context.Response, ex.Status, new { error = ex.Code, code = ex.Code, message = ex.Message });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                WriteJson(context.Response, 500, new { error = "gateway_error", code = "gateway_error", message = ex.Message });
            }
        }

        private void CheckSignature(HttpListenerRequest request, byte[] body)
        {
            string clientId = request.Headers["X-Client-Id"];
            string timestamp = request.Headers["X-Timestamp"];
            string nonce = request.Headers["X-Nonce"];
            string signature = request.Headers["X-Signature"];
            if (new[] { clientId, timestamp, nonce, signature }.Any(string.IsNullOrWhiteSpace))
            {
                throw new ApiError(401, "signature_missing", "缺少请求签名。");
            }

            string secret;
            if (!_clientSecrets.TryGetValue(clientId.Trim(), out secret))
            {
                throw new ApiError(401, "client_unknown", "未知的客户端：" + clientId);
            }

            DateTimeOffset signedAt;
            if (!DateTimeOffset.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out signedAt)
                || Math.Abs((DateTimeOffset.UtcNow - signedAt).TotalMinutes) > 5)
            {
                throw new ApiError(401, "timestamp_invalid", "请求时间戳无效或已过期。");
            }

            // The signer's canonical string: timestamp, nonce, method, path with query, body hash.
            string canonical = string.Join(
                "\n",
                timestamp.Trim(),
                nonce.Trim(),
                request.HttpMethod.ToUpperInvariant(),
                request.RawUrl.Trim(),
                Hex(SHA256.Create().ComputeHash(body)));
            string expected;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                expected = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
            }

            if (!string.Equals(expected, signature.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiError(401, "signature_invalid", "请求签名不正确。");
            }
        }

        private object HandleGateway(HttpListenerContext context, string method, string path, JObject body)
        {
            HttpListenerRequest request = context.Request;
            string[] parts = path.Split('/');
            switch (method + " " + path)
            {
                case "POST auth/options":
                    return new
                    {
                        login = new { phoneEnabled = true, emailEnabled = true },
                        register = new { phoneEnabled = true, emailEnabled = true },
                        defaultLoginMethod = "code",
                        defaultRegisterMethod = "email",
                        registrationLegal = new { required = true, termsVersion = "cn-account-2026-07-18", privacyPolicyVersion = "cn-privacy-2026-07-18" }
                    };
                case "POST auth/anonymous/session":
                    return AnonymousSession(body);
                case "POST auth/email/start":
                    return StartCode("email", Email(body), body);
                case "POST auth/phone/start":
                    return StartCode("phone", Phone(body), body);
                case "POST auth/email/verify":
                    return VerifyCode("email", Email(body), "login", body);
                case "POST auth/phone/verify":
                    return VerifyCode("phone", Phone(body), Purpose(body), body);
                case "POST auth/register":
                    return VerifyCode("email", Email(body), "register", body);
                case "POST auth/password/login":
                    return PasswordLogin(body);
                case "POST auth/session/refresh":
                    return Refresh(body);
                case "POST auth/logout":
                    return Logout(request, body);
                case "GET entitlements/me":
                    return Entitlement(FindUserByToken(request, true) ?? throw new ApiError(401, "user_token_required", "请先登录。"));
                case "GET support/unread-count":
                case "GET support/tickets":
                {
                    string owner = RequireOwner(request);
                    List<Ticket> mine = _tickets.Where(t => t.Owner == owner).OrderByDescending(t => (string)t.Messages.Last()["createdAt"]).ToList();
                    int limit;
                    return new
                    {
                        unreadCount = mine.Sum(t => t.UserUnread),
                        tickets = mine.Take(int.TryParse(request.QueryString["limit"], out limit) ? Math.Max(1, limit) : 30).Select(Summary).ToList()
                    };
                }
                case "POST support/tickets":
                    return CreateTicket(RequireOwner(request), body);
                case "POST chat/completions":
                    TakeModelCredit(request);
                    return null;
            }

            if (parts.Length >= 3 && parts[0] == "support" && parts[1] == "tickets")
            {
                Ticket ticket = FindTicket(parts[2], RequireOwner(request));
                if (method == "GET" && parts.Length == 3)
                {
                    return Detail(ticket);
                }

                if (method == "POST" && parts.Length == 4 && parts[3] == "messages")
                {
                    AddMessage(ticket, "user", "用户", body);
                    ticket.Status = "open";
                    ticket.AdminUnread++;
                    return Detail(ticket);
                }

                if (method == "POST" && parts.Length == 4 && parts[3] == "read")
                {
                    ticket.UserUnread = 0;
                    return new { ticketId = ticket.Id, userUnreadCount = 0 };
                }
            }

            throw new ApiError(404, "not_found", "接口不存在：" + method + " /" + path);
        }

        private object HandleAdmin(string route, JObject body)
        {
            lock (_lock)
            {
                if (route == "POST __stub/grant-credits")
                {
                    string email = Normalize((string)body["email"]).ToLowerInvariant();
                    string phone = NormalizePhone((string)body["phone"]);
                    User user = _users.FirstOrDefault(u => (email.Length > 0 && u.Email == email) || (phone.Length > 0 && u.Phone == phone));
                    if (user == null)
                    {
                        throw new ApiError(404, "user_missing", "账号不存在。");
                    }

                    user.Credits += body.Value<int?>("credits") ?? 0;
                    return new { userId = user.Id, email = user.Email, phone = user.Phone, credits = user.Credits };
                }

                if (route == "POST __stub/support-reply")
                {
                    Ticket ticket = _tickets.FirstOrDefault(t => t.Id == (body.Value<long?>("ticketId") ?? 0));
                    if (ticket == null)
                    {
                        throw new ApiError(404, "ticket_not_found", "反馈不存在。");
                    }

                    AddMessage(ticket, "support", "客服", body);
                    ticket.Status = "answered";
                    ticket.UserUnread++;
                    return Detail(ticket);
                }
            }

            throw new ApiError(404, "not_found", "接口不存在：" + route);
        }

        private object AnonymousSession(JObject body)
        {
            string id = Normalize((string)body["anonymousId"]);
            string token = Normalize((string)body["anonymousToken"]);
            string known;
            // A known id with its token resumes that trial identity; anything else gets a new one.
            if (id.Length == 0 || !_anonymousTokens.TryGetValue(id, out known) || known != token)
            {
                id = "anon_" + RandomHex(12);
                token = RandomHex(32);
                _anonymousTokens[id] = token;
            }

            return new
            {
                anonymousId = id,
                anonymousToken = token,
                identity = new { userId = id, displayName = "试用用户" },
                trial = new { trialStatus = "exhausted", grantedUses = 0, usedUses = 0, remainingUses = 0, registerBonusUses = 0, warningRemainingUses = 0 }
            };
        }

        private object StartCode(string kind, string identifier, JObject body)
        {
            string purpose = Purpose(body);
            CheckPurpose(kind, purpose, FindUser(kind, identifier), body);
            IssuedCode code = new IssuedCode
            {
                Value = SixDigitCode(),
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10)
            };
            _codes[kind + ":" + purpose + ":" + identifier] = code;
            // No mail or SMS delivery here: the code goes back to the caller as the debug code.
            return new JObject
            {
                ["accepted"] = true,
                [kind] = identifier,
                ["expiresAt"] = code.ExpiresAt.ToString("O"),
                ["deliveryConfigured"] = false,
                ["debugCode"] = code.Value
            };
        }

        private object VerifyCode(string kind, string identifier, string purpose, JObject body)
        {
            User user = FindUser(kind, identifier);
            string password = (string)body["password"] ?? string.Empty;
            CheckPurpose(kind, purpose, user, body);
            if (purpose == "register" && (password.Length < 8 || password.Length > 128))
            {
                throw new ApiError(400, "weak_password", "密码长度需要为 8 到 128 个字符。");
            }

            string key = kind + ":" + purpose + ":" + identifier;
            string given = Normalize((string)body["code"]);
            IssuedCode code;
            if (given.Length == 0)
            {
                throw new ApiError(400, "invalid_" + kind + "_code", "请输入验证码。");
            }

            if (!_codes.TryGetValue(key, out code) || code.Value != given)
            {
                throw new ApiError(400, kind + "_code_invalid", "验证码不正确。");
            }

            _codes.Remove(key);
            if (code.ExpiresAt < DateTimeOffset.UtcNow)
            {
                throw new ApiError(400, kind + "_code_expired", "验证码已过期。");
            }

            if (user == null)
            {
                user = new User
                {
                    Id = "u_" + (++_nextId).ToString(CultureInfo.InvariantCulture),
                    Email = kind == "email" ? identifier : null,
                    Phone = kind == "phone" ? identifier : null,
                    Salt = RandomHex(16)
                };
                user.PasswordHash = HashPassword(password, user.Salt);
                _users.Add(user);
            }

            return SignIn(user, body);
        }

        private object PasswordLogin(JObject body)
        {
            User user = FindUser("email", Email(body));
            string password = (string)body["password"] ?? string.Empty;
            if (user == null || user.PasswordHash == null || user.PasswordHash != HashPassword(password, user.Salt))
            {
                throw new ApiError(401, "invalid_credentials", "邮箱或密码不正确。");
            }

            return SignIn(user, body);
        }

        private object Refresh(JObject body)
        {
            string token = Normalize((string)body["refreshToken"]);
            if (token.Length == 0)
            {
                throw new ApiError(400, "refresh_token_required", "缺少刷新令牌。");
            }

            Session session = _sessions.FirstOrDefault(s => s.RefreshToken == token);
            if (session == null || session.RefreshExpiresAt < DateTimeOffset.UtcNow)
            {
                throw new ApiError(401, "refresh_token_invalid", "刷新令牌无效。");
            }

            // The refresh token is used once: the old session is replaced.
            _sessions.Remove(session);
            return SignIn(_users.First(u => u.Id == session.UserId), null);
        }

        private object Logout(HttpListenerRequest request, JObject body)
        {
            User user = FindUserByToken(request, false);
            string refresh = Normalize((string)body["refreshToken"]);
            bool all = body.Value<bool?>("allSessions") ?? true;
            int revoked = _sessions.RemoveAll(s => (all && user != null && s.UserId == user.Id) || (refresh.Length > 0 && s.RefreshToken == refresh));
            return new { loggedOut = true, revoked };
        }

        private object SignIn(User user, JObject body)
        {
            if (body != null)
            {
                user.CountryCode = ((string)body["countryCode"] ?? user.CountryCode)?.Trim().ToUpperInvariant();
                user.Language = ((string)body["language"] ?? user.Language)?.Trim();
                user.TimeZoneOffsetMinutes = body.Value<int?>("timeZoneOffsetMinutes") ?? user.TimeZoneOffsetMinutes;
            }

            Session session = new Session
            {
                UserId = user.Id,
                AccessToken = "at_" + RandomHex(32),
                RefreshToken = "rt_" + RandomHex(32),
                AccessExpiresAt = DateTimeOffset.UtcNow.Add(_accessTokenLifetime),
                RefreshExpiresAt = DateTimeOffset.UtcNow.AddDays(30)
            };
            _sessions.Add(session);
            return new
            {
                user = UserJson(user),
                accessToken = session.AccessToken,
                refreshToken = session.RefreshToken,
                accessTokenExpiresAt = session.AccessExpiresAt.ToString("O"),
                refreshTokenExpiresAt = session.RefreshExpiresAt.ToString("O")
            };
        }

        private object Entitlement(User user)
        {
            int credits = user.Credits;
            string market = string.IsNullOrEmpty(user.CountryCode) ? "CN" : user.CountryCode;
            return new
            {
                user = UserJson(user),
                market,
                serverTime = DateTimeOffset.UtcNow.ToString("O"),
                entitlement = new
                {
                    planKey = credits > 0 ? "credits" : "free",
                    displayName = credits > 0 ? "额度用户" : "普通会员",
                    source = credits > 0 ? "grant" : "none",
                    credits,
                    bonusCredits = credits,
                    market,
                    marketMatched = true,
                    ledgerBalance = credits,
                    effectiveCredits = credits,
                    available = credits
                },
                controls = new { enforcementEnabled = true, creditDebitPerRequest = 1 }
            };
        }

        private void TakeModelCredit(HttpListenerRequest request)
        {
            User user = FindUserByToken(request, true);
            if (user == null)
            {
                // No trial uses are granted here, so an anonymous call is always refused.
                RequireOwner(request);
                throw new ApiError(402, "trial_exhausted", "未登录试用次数已用完，请注册或登录后继续使用。");
            }

            if (user.Credits <= 0)
            {
                throw new ApiError(402, "insufficient_credits", "额度不足，请充值后继续使用。");
            }

            user.Credits--;
        }

        private object CreateTicket(string owner, JObject body)
        {
            string text = Normalize((string)body["body"]);
            if (text.Length == 0)
            {
                throw new ApiError(400, "invalid_ticket", "请填写反馈内容。");
            }

            Ticket ticket = new Ticket
            {
                Id = ++_nextId,
                Owner = owner,
                Category = Normalize((string)body["category"]).Length == 0 ? "general" : Normalize((string)body["category"]),
                Status = "open",
                Subject = text.Split('\n')[0].Trim(),
                AdminUnread = 1,
                CreatedAt = DateTimeOffset.UtcNow
            };
            if (ticket.Subject.Length > 40)
            {
                ticket.Subject = ticket.Subject.Substring(0, 40);
            }

            AddMessage(ticket, "user", "用户", body);
            _tickets.Add(ticket);
            return Detail(ticket);
        }

        private void AddMessage(Ticket ticket, string role, string sender, JObject body)
        {
            JArray attachments = new JArray();
            foreach (JObject item in (body["attachments"] as JArray ?? new JArray()).OfType<JObject>())
            {
                // Only the metadata is kept; a base64 content field, if sent, gives the size.
                long size = Field(item, "sizeBytes")?.Value<long?>() ?? 0;
                JProperty content = item.Properties().FirstOrDefault(p => p.Name.IndexOf("base64", StringComparison.OrdinalIgnoreCase) >= 0);
                if (size == 0 && content != null && content.Value.Type == JTokenType.String)
                {
                    size = Convert.FromBase64String((string)content.Value).LongLength;
                }

                attachments.Add(new JObject
                {
                    ["id"] = ++_nextId,
                    ["fileName"] = (string)Field(item, "fileName") ?? string.Empty,
                    ["mimeType"] = (string)Field(item, "mimeType") ?? "application/octet-stream",
                    ["sizeBytes"] = size
                });
            }

            ticket.Messages.Add(new JObject
            {
                ["id"] = ++_nextId,
                ["senderRole"] = role,
                ["senderName"] = sender,
                ["body"] = (string)body["body"] ?? string.Empty,
                ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
                ["attachments"] = attachments
            });
        }

        private Ticket FindTicket(string idText, string owner)
        {
            long id;
            Ticket ticket = long.TryParse(idText, out id) ? _tickets.FirstOrDefault(t => t.Id == id && t.Owner == owner) : null;
            if (ticket == null)
            {
                throw new ApiError(404, "ticket_not_found", "反馈不存在。");
            }

            return ticket;
        }

        private static object Detail(Ticket ticket)
        {
            return new { ticket = Summary(ticket), messages = ticket.Messages };
        }

        private static object Summary(Ticket ticket)
        {
            JObject last = ticket.Messages.Last();
            return new
            {
                id = ticket.Id,
                ticketNo = "T" + ticket.CreatedAt.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ticket.Id.ToString(CultureInfo.InvariantCulture),
                category = ticket.Category,
                status = ticket.Status,
                subject = ticket.Subject,
                userUnreadCount = ticket.UserUnread,
                adminUnreadCount = ticket.AdminUnread,
                lastMessage = (string)last["body"],
                createdAt = ticket.CreatedAt.ToString("O"),
                lastMessageAt = (string)last["createdAt"]
            };
        }

        private static JToken Field(JObject item, string name)
        {
            return item.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The signed-in user's id, else a valid anonymous id from the signed headers.
        /// </summary>
        private string RequireOwner(HttpListenerRequest request)
        {
            User user = FindUserByToken(request, true);
            if (user != null)
            {
                return user.Id;
            }

            string id = Normalize(request.Headers["X-ExcelAi-Anonymous-Id"]);
            string known;
            if (id.Length == 0)
            {
                throw new ApiError(401, "user_token_required", "请先登录。");
            }

            if (!_anonymousTokens.TryGetValue(id, out known) || known != Normalize(request.Headers["X-ExcelAi-Anonymous-Token"]))
            {
                throw new ApiError(401, "anonymous_token_invalid", "试用状态已失效。");
            }

            return id;
        }

        /// <summary>
        /// Null when no bearer token was sent (or, unless strict, when it is unknown or expired).
        /// </summary>
        private User FindUserByToken(HttpListenerRequest request, bool strict)
        {
            string header = Normalize(request.Headers["Authorization"]);
            string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : string.Empty;
            Session session = _sessions.FirstOrDefault(s => s.AccessToken == token && s.AccessExpiresAt > DateTimeOffset.UtcNow);
            if (session == null && strict && token.Length > 0)
            {
                throw new ApiError(401, "user_token_invalid", "登录状态已失效。");
            }

            return session == null ? null : _users.First(u => u.Id == session.UserId);
        }

        private User FindUser(string kind, string identifier)
        {
            return _users.FirstOrDefault(u => (kind == "email" ? u.Email : u.Phone) == identifier);
        }

        private static object UserJson(User user)
        {
            return new
            {
                userId = user.Id,
                email = user.Email ?? string.Empty,
                phoneNumber = user.Phone ?? string.Empty,
                displayName = user.Email ?? user.Phone,
                countryCode = user.CountryCode ?? string.Empty,
                language = user.Language ?? string.Empty,
                timeZoneOffsetMinutes = user.TimeZoneOffsetMinutes,
                status = "active"
            };
        }

        private static string Email(JObject body)
        {
            string email = Normalize((string)body["email"]).ToLowerInvariant();
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                throw new ApiError(400, "invalid_email", "邮箱地址无效。");
            }

            return email;
        }

        private static string Phone(JObject body)
        {
            string phone = NormalizePhone((string)body["phone"]);
            if (!Regex.IsMatch(phone, @"^\+?\d{6,20}$"))
            {
                throw new ApiError(400, "invalid_phone", "手机号码无效。");
            }

            return phone;
        }

        private static string Purpose(JObject body)
        {
            string purpose = Normalize((string)body["purpose"]);
            purpose = purpose.Length == 0 ? "login" : purpose.ToLowerInvariant();
            if (purpose != "login" && purpose != "register")
            {
                throw new ApiError(400, "verification_purpose_invalid", "验证用途无效。");
            }

            return purpose;
        }

        /// <summary>
        /// Login needs an existing account; register needs legal acceptance and a new identifier.
        /// </summary>
        private static void CheckPurpose(string kind, string purpose, User user, JObject body)
        {
            if (purpose == "login" && user == null)
            {
                throw new ApiError(404, "user_not_registered", "该账号尚未注册。");
            }

            if (purpose == "register" && body.Value<bool?>("legalAccepted") != true)
            {
                throw new ApiError(400, "legal_acceptance_required", "请先同意服务条款和个人信息保护政策。");
            }

            if (purpose == "register" && user != null)
            {
                throw new ApiError(409, kind + "_already_registered", "该账号已经注册。");
            }
        }

        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        private static string NormalizePhone(string value)
        {
            return Regex.Replace(value ?? string.Empty, @"[\s\-()]", string.Empty);
        }

        private static string HashPassword(string password, string salt)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password ?? string.Empty, Encoding.UTF8.GetBytes(salt), 10000))
            {
                return Hex(derive.GetBytes(32));
            }
        }

        private static string SixDigitCode()
        {
            byte[] bytes = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }

            return (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6", CultureInfo.InvariantCulture);
        }

        private static string RandomHex(int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }

            return Hex(bytes);
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// The model: answers with the C# code block of the last user message (as a csharp block),
        /// or with a short text echoing that message's first line; streams SSE when asked.
        /// </summary>
        private static void AnswerChat(HttpListenerContext context, JObject body)
        {
            JArray messages = body["messages"] as JArray;
            if (messages == null || messages.Count == 0)
            {
                throw new ApiError(400, "invalid_request", "messages is required.");
            }

            JObject lastUser = messages.OfType<JObject>().LastOrDefault(m => (string)m["role"] == "user");
            string question = lastUser == null ? string.Empty : Text(lastUser["content"]);
            string answer;
            // No model runs here, unlike a real OpenAI-compatible server: the answer is the first
            // fenced block whose language tag is empty, csharp, cs or c# in any case. For example,
            // a "```python" block is skipped and a later "```cs" block is copied, re-tagged as
            // csharp.
            Match block = Regex.Matches(question, @"```[ \t]*([A-Za-z#+]*)[ \t]*\r?\n(.*?)```", RegexOptions.Singleline)
                .Cast<Match>()
                .FirstOrDefault(m => Regex.IsMatch(m.Groups[1].Value, @"^(|csharp|cs|c#)$", RegexOptions.IgnoreCase));
            if (block != null)
            {
                answer = "```csharp\n" + block.Groups[2].Value.TrimEnd() + "\n```";
            }
            else
            {
                string firstLine = question.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;
                answer = "收到：" + firstLine;
            }

            // A request without a model name gets "stub-model" back, whereas a real OpenAI
            // chat-completions endpoint rejects a request that lacks the required model field.
            string model = (string)body["model"] ?? "stub-model";
            string id = "chatcmpl-" + RandomHex(12);
            long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Usage is estimated as a quarter of the character count plus one, not counted with a
            // tokenizer as a real server does; a 10-character answer reports 10 / 4 + 1 = 3
            // completion tokens.
            int promptTokens = messages.OfType<JObject>().Sum(m => Text(m["content"]).Length) / 4 + 1;
            int completionTokens = answer.Length / 4 + 1;
            JObject usage = new JObject
            {
                ["prompt_tokens"] = promptTokens,
                ["completion_tokens"] = completionTokens,
                ["total_tokens"] = promptTokens + completionTokens
            };
            if (body.Value<bool?>("stream") != true)
            {
                WriteJson(context.Response, 200, new
                {
                    id,
                    @object = "chat.completion",
                    created,
                    model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                    usage
                });
                return;
            }

            HttpListenerResponse response = context.Response;
            response.StatusCode = 200;
            response.ContentType = "text/event-stream; charset=utf-8";
            response.SendChunked = true;
            using (StreamWriter writer = new StreamWriter(response.OutputStream, new UTF8Encoding(false)))
            {
                // A few content chunks, then the finishing chunk with usage, then [DONE].
                int size = Math.Max(1, (answer.Length + 2) / 3);
                for (int start = 0; ; start += size)
                {
                    bool last = start >= answer.Length;
                    JObject delta = last ? new JObject() : new JObject { ["content"] = answer.Substring(start, Math.Min(size, answer.Length - start)) };
                    JObject chunk = new JObject
                    {
                        ["id"] = id,
                        ["object"] = "chat.completion.chunk",
                        ["created"] = created,
                        ["model"] = model,
                        ["choices"] = new JArray { new JObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = last ? "stop" : null } }
                    };
                    if (last)
                    {
                        chunk["usage"] = usage;
                    }

                    WriteEvent(writer, chunk.ToString(Formatting.None));
                    if (last)
                    {
                        break;
                    }
                }

                WriteEvent(writer, "[DONE]");
            }

            response.Close();
        }

        private static void WriteEvent(StreamWriter writer, string data)
        {
            writer.Write("data: " + data + "\n\n");
            writer.Flush();
        }

        private static string Text(JToken content)
        {
            if (content is JArray parts)
            {
                return string.Concat(parts.OfType<JObject>().Select(p => (string)p["text"] ?? string.Empty));
            }

            return content?.Type == JTokenType.String ? (string)content : string.Empty;
        }

        private static void WriteJson(HttpListenerResponse response, int status, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
