/*
 * Attaches authentication and client-context headers to outgoing chat completion requests, either
 * as a plain bearer key or as a gateway HMAC signature. The gateway authorizer passes the endpoint
 * and the already serialized payload to the static signer. The signer first fills a context from
 * the request's gateway context plus local machine defaults, then picks a client id and secret
 * from the raw key string, then signs a canonical string built from a fresh timestamp and nonce.
 * The timestamp, nonce and body hash are computed once, and the same values go into both the
 * signature and the headers. The public provider only wraps an OpenAI-compatible provider with the
 * gateway authorizer and forwards script generation to it.
 */
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExcelAiAddin.Core.Services;

namespace ExcelAiAddin.Core.Providers
{
    /// <summary>
    /// Sends the trimmed model API key as a bearer token; a missing request, model config or key
    /// becomes an empty key string.
    /// </summary>
    internal sealed class OpenAiBearerRequestAuthorizer : IChatCompletionRequestAuthorizer
    {
        public void Apply(HttpRequestMessage message, string endpoint, string payloadJson, ChatTaskRequest request)
        {
            var apiKey = request?.ModelConfig?.ApiKey?.Trim() ?? string.Empty;
            message.Headers.Add("Authorization", "Bearer " + apiKey);
        }
    }

    internal sealed class ExcelAiGatewayRequestAuthorizer : IChatCompletionRequestAuthorizer
    {
        public void Apply(HttpRequestMessage message, string endpoint, string payloadJson, ChatTaskRequest request)
        {
            // The method is always POST, and the model API key is passed in as the raw credential
            // list that the signer parses.
            ExcelAiGatewayRequestSigner.Apply(message, endpoint, "POST", payloadJson, request?.ModelConfig?.ApiKey, request);
        }
    }

    internal static class ExcelAiGatewayRequestSigner
    {
        public static void Apply(
            HttpRequestMessage message,
            string endpoint,
            string method,
            string payloadJson,
            string rawCredentials,
            ChatTaskRequest request)
        {
            // The context is resolved first because the choice of credentials depends on its
            // normalized host type.
            var context = BuildContext(request);
            var credentials = ResolveCredentials(rawCredentials, context.HostType);
            // A null payload is hashed and signed as an empty body.
            var body = Encoding.UTF8.GetBytes(payloadJson ?? string.Empty);
            // Round-trip format gives an ISO 8601 UTC value that is both signed and sent in
            // X-Timestamp, so both uses must read this one variable.
            var timestamp = DateTimeOffset.UtcNow.ToString("O");
            var nonce = Guid.NewGuid().ToString("N");
            var uri = new Uri(endpoint, UriKind.Absolute);
            var pathAndQuery = string.IsNullOrEmpty(uri.Query) ? uri.AbsolutePath : uri.AbsolutePath + uri.Query;
            // A blank method defaults to POST, and other values are trimmed and upper-cased, so "
            // post " and POST sign alike.
            var normalizedMethod = string.IsNullOrWhiteSpace(method) ? "POST" : method.Trim().ToUpperInvariant();
            var bodyHash = Sha256Hex(body);
            // These per-part hashes are only sent as headers further down; they are not part of
            // the signed string.
            var payloadHashSet = JsonPayloadHasher.Compute(payloadJson);
            // The canonical text is timestamp, nonce, method, path with query and lowercase body
            // hash, one per line with no trailing newline; changing the order, separator or casing
            // changes every signature.
            var canonical = string.Join(
                "\n",
                timestamp.Trim(),
                nonce.Trim(),
                normalizedMethod,
                pathAndQuery.Trim(),
                bodyHash.Trim().ToLowerInvariant());
            // HMAC-SHA256 keyed with the resolved secret, returned as 64 lowercase hex characters.
            var signature = HmacSha256Hex(credentials.ClientSecret, canonical);

            // The four signing headers are always added; every header after them goes through
            // AddIfNotEmpty and is dropped when blank.
            message.Headers.Add("X-Client-Id", credentials.ClientId);
            message.Headers.Add("X-Timestamp", timestamp);
            message.Headers.Add("X-Nonce", nonce);
            message.Headers.Add("X-Signature", signature);
            AddIfNotEmpty(message, "X-Host-Type", context.HostType);
            AddIfNotEmpty(message, "X-Client-Version", context.ClientVersion);
            AddIfNotEmpty(message, "X-Device-Id", context.DeviceId);
            AddIfNotEmpty(message, "X-User-Key", context.UserKey);
            AddIfNotEmpty(message, "X-Trace-Id", context.TraceId);
            AddIfNotEmpty(message, "X-Submission-Id", context.SubmissionId);
            AddIfNotEmpty(message, "X-ExcelAi-Ai-Call-Id", context.AiCallId);
            AddIfNotEmpty(message, "X-ExcelAi-Client-Raw-Body-Hash", bodyHash);
            AddIfNotEmpty(message, "X-ExcelAi-Client-Payload-Hash", payloadHashSet.PayloadHash);
            AddIfNotEmpty(message, "X-ExcelAi-Messages-Hash", payloadHashSet.MessagesHash);
            AddIfNotEmpty(message, "X-ExcelAi-System-Prompt-Hash", payloadHashSet.SystemPromptHash);
            AddIfNotEmpty(message, "X-ExcelAi-User-Prompt-Hash", payloadHashSet.UserPromptHash);
            AddIfNotEmpty(message, "X-ExcelAi-Anonymous-Id", context.AnonymousId);
            AddIfNotEmpty(message, "X-ExcelAi-Anonymous-Token", context.AnonymousToken);
            AddIfNotEmpty(message, "X-Country-Code", context.CountryCode);
            AddIfNotEmpty(message, "X-Language", context.Language);
            // Written in invariant culture, for example 480 or -300.
            if (context.TimeZoneOffsetMinutes.HasValue)
            {
                message.Headers.Add(
                    "X-Time-Zone-Offset-Minutes",
                    context.TimeZoneOffsetMinutes.Value.ToString(CultureInfo.InvariantCulture));
            }

            // The gateway access token is optional; without one, no Authorization header is added.
            AddIfNotEmpty(message, "Authorization", string.IsNullOrWhiteSpace(context.AccessToken)
                ? string.Empty
                : "Bearer " + context.AccessToken.Trim());
        }

        /// <summary>
        /// Builds a new context instead of editing the request's own. Each blank field gets a local
        /// default (assembly version, persisted device id, current region, UI culture, local UTC
        /// offset), and each supplied value is trimmed.
        /// </summary>
        private static GatewayClientContext BuildContext(ChatTaskRequest request)
        {
            var source = request?.GatewayClientContext ?? new GatewayClientContext();
            var hostType = NormalizeHostType(source.HostType, request?.GenerationMode);
            var deviceId = string.IsNullOrWhiteSpace(source.DeviceId) ? LoadOrCreateDeviceId() : source.DeviceId.Trim();
            // Takes the first non-blank of call id, task id, trace id or a new GUID. For example,
            // with no call id, task id t1 and trace id abc, AiCallId becomes t1 while TraceId
            // keeps abc.
            var traceId = FirstNonWhiteSpace(source.AiCallId, request?.TaskId, source.TraceId, Guid.NewGuid().ToString("N"));
            // SubmissionId falls back to the task id, or to empty when there is none; a supplied
            // country code is also upper-cased.
            return new GatewayClientContext
            {
                HostType = hostType,
                ClientVersion = string.IsNullOrWhiteSpace(source.ClientVersion) ? GetClientVersion() : source.ClientVersion.Trim(),
                DeviceId = deviceId,
                UserKey = string.IsNullOrWhiteSpace(source.UserKey) ? BuildUserKey(deviceId) : source.UserKey.Trim(),
                TraceId = string.IsNullOrWhiteSpace(source.TraceId) ? traceId : source.TraceId.Trim(),
                SubmissionId = string.IsNullOrWhiteSpace(source.SubmissionId) ? request?.TaskId ?? string.Empty : source.SubmissionId.Trim(),
                AiCallId = traceId,
                CountryCode = string.IsNullOrWhiteSpace(source.CountryCode)
                    ? RegionInfo.CurrentRegion.TwoLetterISORegionName
                    : source.CountryCode.Trim().ToUpperInvariant(),
                Language = string.IsNullOrWhiteSpace(source.Language)
                    ? CultureInfo.CurrentUICulture.Name
                    : source.Language.Trim(),
                TimeZoneOffsetMinutes = source.TimeZoneOffsetMinutes ?? GetLocalTimeZoneOffsetMinutes(),
                AccessToken = string.IsNullOrWhiteSpace(source.AccessToken) ? string.Empty : source.AccessToken.Trim(),
                AnonymousId = string.IsNullOrWhiteSpace(source.AnonymousId) ? string.Empty : source.AnonymousId.Trim(),
                AnonymousToken = string.IsNullOrWhiteSpace(source.AnonymousToken) ? string.Empty : source.AnonymousToken.Trim()
            };
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or empty when all values are blank or the
        /// array is null.
        /// </summary>
        private static string FirstNonWhiteSpace(params string[] values)
        {
            foreach (var value in values ?? new string[0])
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Entries have the form clientId:secret and are separated by ';' or line breaks; the entry
        /// whose id matches the host's expected id wins. For example,
        /// excel-ai-vsto:a;excel-ai-wps:b with host WPS gives excel-ai-wps and secret b.
        /// </summary>
        private static GatewayCredentials ResolveCredentials(string raw, string hostType)
        {
            var entries = (raw ?? string.Empty)
                .Trim()
                .Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
            var expectedClientId = string.Equals(hostType, "WPS", StringComparison.OrdinalIgnoreCase)
                ? "excel-ai-wps"
                : "excel-ai-vsto";
            foreach (var entry in entries)
            {
                var separatorIndex = entry.IndexOf(':');
                // An entry with no colon, or with a colon at position 0, has no usable id and is
                // skipped in this pass.
                if (separatorIndex <= 0)
                {
                    continue;
                }

                var clientId = entry.Substring(0, separatorIndex).Trim();
                var clientSecret = entry.Substring(separatorIndex + 1).Trim();
                if (string.Equals(clientId, expectedClientId, StringComparison.OrdinalIgnoreCase))
                {
                    return new GatewayCredentials(clientId, clientSecret);
                }
            }

            // When no id matched, the first entry is split at its colon; if it has no colon past
            // position 0, the whole entry becomes the secret for the expected id.
            var first = entries.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(first))
            {
                var separatorIndex = first.IndexOf(':');
                if (separatorIndex > 0)
                {
                    return new GatewayCredentials(
                        first.Substring(0, separatorIndex).Trim(),
                        first.Substring(separatorIndex + 1).Trim());
                }

                return new GatewayCredentials(expectedClientId, first);
            }

            // Empty input falls back to the expected id with a fixed built-in secret chosen by
            // host type.
            var defaultSecret = string.Equals(expectedClientId, "excel-ai-wps", StringComparison.OrdinalIgnoreCase)
                ? "change-me-wps-client-secret"
                : "change-me-client-secret";
            return new GatewayCredentials(expectedClientId, defaultSecret);
        }

        /// <summary>
        /// WPS is chosen by either an explicit host type or the wps_cpp_operation generation mode;
        /// any other value, null included, maps to Office.
        /// </summary>
        private static string NormalizeHostType(string hostType, string generationMode)
        {
            if (string.Equals((hostType ?? string.Empty).Trim(), "WPS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals((generationMode ?? string.Empty).Trim(), "wps_cpp_operation", StringComparison.OrdinalIgnoreCase))
            {
                return "WPS";
            }

            return "Office";
        }

        private static string GetClientVersion()
        {
            try
            {
                // GetEntryAssembly can return null, so the executing assembly is used instead; any
                // failure yields an empty version, which is then not sent.
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                return version == null ? string.Empty : version.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static int GetLocalTimeZoneOffsetMinutes()
        {
            try
            {
                var offset = TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now);
                // Returns whole minutes rounded at the current instant, so UTC+05:30 gives 330;
                // any error gives 0.
                return (int)Math.Round(offset.TotalMinutes);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Keeps a GUID in roaming application data so the id survives restarts, and overwrites a
        /// blank file with a new GUID. If any file step throws, an unsaved GUID is returned, so the
        /// id then changes on each call.
        /// </summary>
        private static string LoadOrCreateDeviceId()
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ExcelAiAddin");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "client-device.id");
                if (File.Exists(path))
                {
                    var existing = (File.ReadAllText(path) ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(existing))
                    {
                        return existing;
                    }
                }

                var generated = Guid.NewGuid().ToString("N");
                File.WriteAllText(path, generated, Encoding.UTF8);
                return generated;
            }
            catch
            {
                return Guid.NewGuid().ToString("N");
            }
        }

        private static string BuildUserKey(string deviceId)
        {
            var raw = (Environment.UserDomainName ?? string.Empty) +
                "\\" +
                (Environment.UserName ?? string.Empty) +
                "|" +
                (deviceId ?? string.Empty);
            return Sha256Hex(Encoding.UTF8.GetBytes(raw));
        }

        /// <summary>
        /// Values are trimmed before being added, and blank values are skipped.
        /// </summary>
        private static void AddIfNotEmpty(HttpRequestMessage message, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                message.Headers.Add(name, value.Trim());
            }
        }

        private static string Sha256Hex(byte[] body)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(body ?? new byte[0]);
                return ToLowerHex(hash);
            }
        }

        private static string HmacSha256Hex(string secret, string text)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return ToLowerHex(hash);
            }
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so a 32-byte hash becomes 64 characters.
        /// </summary>
        private static string ToLowerHex(byte[] bytes)
        {
            var sb = new StringBuilder((bytes?.Length ?? 0) * 2);
            foreach (var b in bytes ?? new byte[0])
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Immutable pair holding the resolved client id and the signing secret.
        /// </summary>
        private sealed class GatewayCredentials
        {
            public GatewayCredentials(string clientId, string clientSecret)
            {
                ClientId = clientId;
                ClientSecret = clientSecret;
            }

            public string ClientId { get; }

            public string ClientSecret { get; }
        }
    }

    /// <summary>
    /// Registered as provider type excelai_gateway; all generation, including the stream chunk
    /// handler, is forwarded to an OpenAI-compatible provider built with the gateway authorizer.
    /// </summary>
    public sealed class ExcelAiGatewayProvider : IModelProvider
    {
        private readonly OpenAiCompatibleProvider _inner;

        public ExcelAiGatewayProvider(HttpClient httpClient, ExcelAIPromptBuilder promptBuilder)
        {
            _inner = new OpenAiCompatibleProvider(httpClient, promptBuilder, new ExcelAiGatewayRequestAuthorizer());
        }

        public string ProviderType
        {
            get { return "excelai_gateway"; }
        }

        public Task<PythonScriptGenerationResponse> GenerateScriptAsync(
            ChatTaskRequest request,
            CancellationToken cancellationToken,
            Action<string> streamChunkHandler = null)
        {
            return _inner.GenerateScriptAsync(request, cancellationToken, streamChunkHandler);
        }
    }
}
