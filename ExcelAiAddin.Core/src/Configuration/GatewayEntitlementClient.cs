/*
 * Fetches the caller's entitlement from the gateway and turns the JSON reply into typed snapshots.
 * GetCurrentAsync builds the URL from the provider's base URL and signs a GET with
 * ExcelAiGatewayRequestSigner. It throws with the server's message when the status is not a
 * success, and otherwise hands the body to ParseSnapshot, which fills missing sections and fields
 * with defaults. GatewayEntitlementV2Parser separately reads the credit fields (available,
 * reserved, debt, expiry, categories) with stricter typing and never throws.
 * GatewayModelCatalogEntry composes a display label from its names. The only state the client
 * keeps is the injected HttpClient.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.Core.Configuration
{
    /// <summary>
    /// Values from the response's "entitlement" object as filled by ParseSnapshot: absent or
    /// unreadable fields stay "", 0, false or null, and the collection properties are set to
    /// non-null (possibly empty) collections there.
    /// </summary>
    public sealed class GatewayEntitlementDetails
    {
        public string PlanKey { get; set; }
        public string DisplayName { get; set; }
        public string Source { get; set; }
        public int Credits { get; set; }
        public int BaseCredits { get; set; }
        public int BonusCredits { get; set; }
        public int ImageCredits { get; set; }
        public int BaseImageCredits { get; set; }
        public int BonusImageCredits { get; set; }
        public int DeviceLimit { get; set; }
        /// <summary>
        /// Null when the field is absent or not parseable as a date, unlike ServerTime on the
        /// snapshot, which uses DateTimeOffset.MinValue.
        /// </summary>
        public DateTimeOffset? EntitledUntil { get; set; }
        public string Market { get; set; }
        public string HomeMarket { get; set; }
        public bool MarketMatched { get; set; }
        public int LedgerBalance { get; set; }
        public int EffectiveCredits { get; set; }
        /// <summary>
        /// Keys are compared case-insensitively, so "Beta" and "beta" name the same flag; only
        /// values that parse as booleans are kept.
        /// </summary>
        public Dictionary<string, bool> FeatureFlags { get; set; }
        public List<string> ModelModes { get; set; }
        public Dictionary<string, long> TokenCaps { get; set; }
        public List<string> AppliedGrantTypes { get; set; }
        public List<long> AppliedGrantIds { get; set; }
    }

    /// <summary>
    /// Values from the response's "controls" object; a missing object leaves every flag false and
    /// CreditDebitPerRequest 0.
    /// </summary>
    public sealed class GatewayEntitlementControls
    {
        public bool GatewayShadowEnabled { get; set; }
        public bool EnforcementEnabled { get; set; }
        public bool LedgerSimulationEnabled { get; set; }
        public bool ModelRoutingShadowEnabled { get; set; }
        public int CreditDebitPerRequest { get; set; }
    }

    public sealed class GatewayEntitlementClient
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// The HttpClient is supplied by the caller, and the caller keeps its lifetime; null is
        /// rejected at once.
        /// </summary>
        public GatewayEntitlementClient(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Throws InvalidOperationException for a missing base URL or a failed HTTP status, and
        /// lets JSON parse errors from ParseSnapshot propagate.
        /// </summary>
        public async Task<GatewayEntitlementSnapshot> GetCurrentAsync(
            ProviderDefinition gatewayProvider,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            // Runs before BuildSignedRequest, so a null provider fails here with a clear message
            // instead of a null dereference while signing.
            string endpoint = BuildEndpoint(gatewayProvider, "entitlements/me");
            using (HttpRequestMessage request = BuildSignedRequest(gatewayProvider, endpoint, context))
            using (HttpResponseMessage response = await _httpClient
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false))
            {
                // The body is read before the status check so that a failure reply can supply its
                // own error text.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // For example a 403 whose body is {"message":"Plan expired"} throws "Plan
                    // expired"; a 403 with an HTML body throws "Entitlement request failed. HTTP
                    // 403".
                    throw new InvalidOperationException(
                        ReadError(body, "Entitlement request failed. HTTP " + ((int)response.StatusCode).ToString()));
                }

                return ParseSnapshot(body);
            }
        }

        /// <summary>
        /// Parses a full entitlement reply. JObject lookups here are case-sensitive, so each field
        /// is tried in camelCase and then PascalCase. A null or empty body becomes "", which
        /// JObject.Parse rejects with an exception. Missing "user", "entitlement" or "controls"
        /// sections give null objects that every reader below accepts, yielding defaults.
        /// </summary>
        public static GatewayEntitlementSnapshot ParseSnapshot(string body)
        {
            JObject json = JObject.Parse(body ?? string.Empty);
            // The "as" casts turn a section of the wrong JSON type, such as an array, into null
            // rather than an error.
            JObject entitlement = json["entitlement"] as JObject;
            JObject controls = json["controls"] as JObject;
            JObject user = json["user"] as JObject;
            return new GatewayEntitlementSnapshot
            {
                User = new GatewayEntitlementUser
                {
                    UserId = ReadString(user, "userId", "UserId"),
                    Email = ReadString(user, "email", "Email"),
                    PhoneNumber = ReadString(user, "phoneNumber", "PhoneNumber", "phone", "Phone"),
                    DisplayName = ReadString(user, "displayName", "DisplayName"),
                    CountryCode = ReadString(user, "countryCode", "CountryCode"),
                    Language = ReadString(user, "language", "Language"),
                    Status = ReadString(user, "status", "Status")
                },
                Market = ReadString(json, "market", "Market"),
                SiteDomain = ReadString(json, "siteDomain", "SiteDomain"),
                ServerTime = ReadDate(json, "serverTime", "ServerTime"),
                FetchedAt = DateTimeOffset.Now,
                Entitlement = new GatewayEntitlementDetails
                {
                    PlanKey = ReadString(entitlement, "planKey", "PlanKey"),
                    DisplayName = ReadString(entitlement, "displayName", "DisplayName"),
                    Source = ReadString(entitlement, "source", "Source"),
                    Credits = ReadInt(entitlement, "credits", "Credits"),
                    BaseCredits = ReadInt(entitlement, "baseCredits", "BaseCredits"),
                    BonusCredits = ReadInt(entitlement, "bonusCredits", "BonusCredits"),
                    ImageCredits = ReadInt(entitlement, "imageCredits", "ImageCredits"),
                    BaseImageCredits = ReadInt(entitlement, "baseImageCredits", "BaseImageCredits"),
                    BonusImageCredits = ReadInt(entitlement, "bonusImageCredits", "BonusImageCredits"),
                    DeviceLimit = ReadInt(entitlement, "deviceLimit", "DeviceLimit"),
                    EntitledUntil = ReadNullableDate(entitlement, "entitledUntil", "EntitledUntil"),
                    Market = ReadString(entitlement, "market", "Market"),
                    HomeMarket = ReadString(entitlement, "homeMarket", "HomeMarket"),
                    MarketMatched = ReadBool(entitlement, "marketMatched", "MarketMatched"),
                    LedgerBalance = ReadInt(entitlement, "ledgerBalance", "LedgerBalance"),
                    EffectiveCredits = ReadInt(entitlement, "effectiveCredits", "EffectiveCredits"),
                    FeatureFlags = ReadBoolDictionary(entitlement?["featureFlags"] ?? entitlement?["FeatureFlags"]),
                    ModelModes = ReadStringList(entitlement?["modelModes"] ?? entitlement?["ModelModes"]),
                    TokenCaps = ReadLongDictionary(entitlement?["tokenCaps"] ?? entitlement?["TokenCaps"]),
                    AppliedGrantTypes = ReadStringList(entitlement?["appliedGrantTypes"] ?? entitlement?["AppliedGrantTypes"]),
                    AppliedGrantIds = ReadLongList(entitlement?["appliedGrantIds"] ?? entitlement?["AppliedGrantIds"])
                },
                Controls = new GatewayEntitlementControls
                {
                    GatewayShadowEnabled = ReadBool(controls, "gatewayShadowEnabled", "GatewayShadowEnabled"),
                    EnforcementEnabled = ReadBool(controls, "enforcementEnabled", "EnforcementEnabled"),
                    LedgerSimulationEnabled = ReadBool(controls, "ledgerSimulationEnabled", "LedgerSimulationEnabled"),
                    ModelRoutingShadowEnabled = ReadBool(controls, "modelRoutingShadowEnabled", "ModelRoutingShadowEnabled"),
                    CreditDebitPerRequest = ReadInt(controls, "creditDebitPerRequest", "CreditDebitPerRequest")
                }
            };
        }

        /// <summary>
        /// The ChatTaskRequest is built only to give the signer the client context and provider
        /// details; the model is left empty because no chat call is made.
        /// </summary>
        private static HttpRequestMessage BuildSignedRequest(
            ProviderDefinition gatewayProvider,
            string endpoint,
            GatewayClientContext context)
        {
            var gatewayRequest = new ChatTaskRequest
            {
                TaskId = "gateway_entitlement_" + Guid.NewGuid().ToString("N"),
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
            // The Accept header is set before signing, so it is already on the request when the
            // signer runs.
            var request = new HttpRequestMessage(HttpMethod.Get, endpoint)
            {
                Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
            };
            // Signs as a GET with an empty body; the endpoint passed here must be the same URL the
            // request is sent to.
            ExcelAiGatewayRequestSigner.Apply(
                request,
                endpoint,
                "GET",
                string.Empty,
                gatewayProvider.ApiKey,
                gatewayRequest);
            return request;
        }

        private static string BuildEndpoint(ProviderDefinition gatewayProvider, string path)
        {
            if (gatewayProvider == null || string.IsNullOrWhiteSpace(gatewayProvider.BaseUrl))
            {
                throw new InvalidOperationException("Gateway base URL is not configured.");
            }

            return gatewayProvider.BaseUrl.TrimEnd('/') + "/" + (path ?? string.Empty).TrimStart('/');
        }

        /// <summary>
        /// Tries "message" and then "error". A body that is not a JSON object, or whose field can't
        /// be read as a string, falls back to the given text, and so does a blank message.
        /// </summary>
        private static string ReadError(string body, string fallback)
        {
            try
            {
                string message = ReadString(JObject.Parse(body ?? string.Empty), "message", "error");
                return string.IsNullOrWhiteSpace(message) ? fallback : message;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns the first named value that is non-blank, trimmed, so "  " under "email" lets
        /// "Email" be tried; "" when none match or the token is null.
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
        /// Parses the token's text with the invariant culture, so a quoted "42" is accepted as well
        /// as 42. Text outside the int range fails and the next name is tried. The default 0 can't
        /// be told apart from a real zero.
        /// </summary>
        private static int ReadInt(JToken token, params string[] names)
        {
            foreach (string name in names ?? new string[0])
            {
                if (int.TryParse(token?[name]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    return value;
                }
            }

            return 0;
        }

        private static bool ReadBool(JToken token, params string[] names)
        {
            foreach (string name in names ?? new string[0])
            {
                // bool.TryParse ignores case and accepts only true or false, so a JSON boolean
                // (text "True") or the string "true" works but 1 or "yes" falls through to false.
                if (bool.TryParse(token?[name]?.ToString(), out bool value))
                {
                    return value;
                }
            }

            return false;
        }

        private static DateTimeOffset ReadDate(JToken token, params string[] names)
        {
            // DateTimeOffset.MinValue marks a missing or unparseable date, so callers must compare
            // against it rather than null.
            return ReadNullableDate(token, names) ?? DateTimeOffset.MinValue;
        }

        /// <summary>
        /// JObject.Parse turns ISO date strings into Date tokens by default, so those are cast
        /// directly. Any other token is parsed as text with RoundtripKind; for a missing name that
        /// text is null and the parse simply fails.
        /// </summary>
        private static DateTimeOffset? ReadNullableDate(JToken token, params string[] names)
        {
            foreach (string name in names ?? new string[0])
            {
                JToken item = token?[name];
                if (item != null && item.Type == JTokenType.Date)
                {
                    return (DateTimeOffset)item;
                }

                if (DateTimeOffset.TryParse(
                    item?.ToString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTimeOffset value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps only properties whose value parses as a boolean. The dictionary ignores key case,
        /// so a later key differing only in case overwrites an earlier one. A non-object token
        /// gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, bool> ReadBoolDictionary(JToken token)
        {
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (!(token is JObject obj))
            {
                return result;
            }

            foreach (JProperty property in obj.Properties())
            {
                if (bool.TryParse(property.Value?.ToString(), out bool value))
                {
                    result[property.Name] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Same rules as the boolean dictionary, with values parsed as invariant-culture longs; for
        /// example {"input":"8000","bad":"x"} yields only input = 8000.
        /// </summary>
        private static Dictionary<string, long> ReadLongDictionary(JToken token)
        {
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (!(token is JObject obj))
            {
                return result;
            }

            foreach (JProperty property in obj.Properties())
            {
                if (long.TryParse(property.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                {
                    result[property.Name] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// A non-array token gives an empty list; blank entries are dropped and the rest trimmed,
        /// so ["  a ", "", "b"] becomes ["a", "b"].
        /// </summary>
        private static List<string> ReadStringList(JToken token)
        {
            var result = new List<string>();
            if (!(token is JArray array))
            {
                return result;
            }

            foreach (JToken item in array)
            {
                string value = item?.Value<string>();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result.Add(value.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// Entries whose text is not an invariant-culture long are skipped, so [1, "2", "x"] yields
        /// [1, 2].
        /// </summary>
        private static List<long> ReadLongList(JToken token)
        {
            var result = new List<long>();
            if (!(token is JArray array))
            {
                return result;
            }

            foreach (JToken item in array)
            {
                if (long.TryParse(item?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                {
                    result.Add(value);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Filled only by GatewayEntitlementV2Parser through internal setters. Each count is
    /// non-negative and defaults to 0, and CategorySummary starts as an all-zero instance rather
    /// than null.
    /// </summary>
    public sealed class GatewayEntitlementV2Snapshot
    {
        public int Available { get; internal set; }

        public int Reserved { get; internal set; }

        public int Debt { get; internal set; }

        public int NextExpiring { get; internal set; }

        public DateTimeOffset? NextExpiresAt { get; internal set; }

        /// <summary>
        /// True when Available came from "effectiveCredits" because neither "available" nor
        /// "availableCredits" held a usable integer.
        /// </summary>
        public bool UsedEffectiveCreditsFallback { get; internal set; }

        public GatewayEntitlementCreditCategorySummary CategorySummary { get; internal set; } =
            new GatewayEntitlementCreditCategorySummary();
    }

    public sealed class GatewayEntitlementCreditCategorySummary
    {
        public int Plan { get; internal set; }

        public int Referral { get; internal set; }

        public int Permanent { get; internal set; }
    }

    /// <summary>
    /// Reads credit balances from an entitlement reply. Property lookups ignore case, and numbers
    /// must be JSON integers between 0 and int.MaxValue; quoted numbers, fractions and negatives
    /// count as absent. Parse never throws: blank input, malformed or non-object JSON, a missing
    /// "entitlement" object or any exception all give the empty snapshot.
    /// </summary>
    public static class GatewayEntitlementV2Parser
    {
        public static GatewayEntitlementV2Snapshot Parse(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return Empty();
            }

            try
            {
                JObject root = ParseRootObject(responseJson);
                if (root == null)
                {
                    return Empty();
                }

                JObject entitlement = ReadObject(root, "entitlement");
                if (entitlement == null)
                {
                    return Empty();
                }

                GatewayEntitlementV2Snapshot snapshot = Empty();
                // "available" wins over "availableCredits", and only when both are unusable is
                // "effectiveCredits" used and the fallback flag set; if all three fail, Available
                // stays 0 and the flag stays false.
                if (TryReadNonNegativeInt(entitlement, out int available, "available", "availableCredits"))
                {
                    snapshot.Available = available;
                }
                else if (TryReadNonNegativeInt(entitlement, out available, "effectiveCredits"))
                {
                    snapshot.Available = available;
                    snapshot.UsedEffectiveCreditsFallback = true;
                }

                // Each remaining count is optional and independent: an unusable value leaves that
                // field at 0 without affecting the others.
                if (TryReadNonNegativeInt(entitlement, out int reserved, "reserved", "reservedCredits"))
                {
                    snapshot.Reserved = reserved;
                }

                if (TryReadNonNegativeInt(entitlement, out int debt, "debt", "debtCredits"))
                {
                    snapshot.Debt = debt;
                }

                if (TryReadNonNegativeInt(entitlement, out int nextExpiring, "nextExpiring", "nextExpiringCredits"))
                {
                    snapshot.NextExpiring = nextExpiring;
                }

                snapshot.NextExpiresAt = ReadNullableDate(entitlement, "nextExpiresAt");
                // "creditCategorySummary" is preferred over "categorySummary"; a missing or
                // non-object summary gives all-zero categories.
                snapshot.CategorySummary = ParseCategorySummary(
                    ReadObject(entitlement, "creditCategorySummary", "categorySummary"));
                return snapshot;
            }
            catch
            {
                return Empty();
            }
        }

        private static GatewayEntitlementV2Snapshot Empty()
        {
            return new GatewayEntitlementV2Snapshot();
        }

        /// <summary>
        /// Returns null unless the text is exactly one JSON object. Date parsing is switched off so
        /// date strings stay strings and ReadNullableDate parses them itself with RoundtripKind.
        /// The final Read returning false confirms no second value follows, so "{} {}" is rejected.
        /// </summary>
        private static JObject ParseRootObject(string responseJson)
        {
            using (var stringReader = new System.IO.StringReader(responseJson))
            using (var reader = new JsonTextReader(stringReader))
            {
                reader.DateParseHandling = DateParseHandling.None;
                JToken token = JToken.ReadFrom(reader);
                return token is JObject obj && !reader.Read()
                    ? obj
                    : null;
            }
        }

        private static GatewayEntitlementCreditCategorySummary ParseCategorySummary(JObject summary)
        {
            var result = new GatewayEntitlementCreditCategorySummary();
            if (summary == null)
            {
                return result;
            }

            result.Plan = ReadCategoryAvailable(summary, "plan");
            result.Referral = ReadCategoryAvailable(summary, "referral");
            result.Permanent = ReadCategoryAvailable(summary, "permanent");
            return result;
        }

        /// <summary>
        /// A category may be a bare number or an object: {"plan": 5} and {"plan": {"credits": 5}}
        /// both give 5, with "available", then "availableCredits", then "credits" tried in the
        /// object form; anything else gives 0.
        /// </summary>
        private static int ReadCategoryAvailable(JObject summary, string categoryName)
        {
            if (!TryGetValue(summary, categoryName, out JToken categoryToken))
            {
                return 0;
            }

            if (TryConvertNonNegativeInt(categoryToken, out int available))
            {
                return available;
            }

            return categoryToken is JObject category &&
                TryReadNonNegativeInt(category, out available, "available", "availableCredits", "credits")
                    ? available
                    : 0;
        }

        /// <summary>
        /// Returns the first named property that holds a JSON object; a property of another type is
        /// skipped and the next name tried.
        /// </summary>
        private static JObject ReadObject(JObject source, params string[] propertyNames)
        {
            foreach (string propertyName in propertyNames ?? new string[0])
            {
                if (TryGetValue(source, propertyName, out JToken token) &&
                    token.Type == JTokenType.Object)
                {
                    return (JObject)token;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the names in order and stops at the first usable value, so {"available": -1,
        /// "availableCredits": 7} yields 7. The out value is 0 whenever false is returned.
        /// </summary>
        private static bool TryReadNonNegativeInt(
            JObject source,
            out int value,
            params string[] propertyNames)
        {
            foreach (string propertyName in propertyNames ?? new string[0])
            {
                if (TryGetValue(source, propertyName, out JToken token) &&
                    TryConvertNonNegativeInt(token, out value))
                {
                    return true;
                }
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Accepts only Integer tokens in 0 through int.MaxValue: 3000000000 is rejected, as are
        /// "5" and 5.0.
        /// </summary>
        private static bool TryConvertNonNegativeInt(JToken token, out int value)
        {
            if (token != null &&
                token.Type == JTokenType.Integer)
            {
                long integerValue = token.Value<long>();
                if (integerValue >= 0L && integerValue <= int.MaxValue)
                {
                    value = (int)integerValue;
                    return true;
                }
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Only Date or String tokens are parsed; a numeric timestamp or an unparseable string
        /// gives null.
        /// </summary>
        private static DateTimeOffset? ReadNullableDate(JObject source, string propertyName)
        {
            if (!TryGetValue(source, propertyName, out JToken token) ||
                (token.Type != JTokenType.Date && token.Type != JTokenType.String))
            {
                return null;
            }

            return DateTimeOffset.TryParse(
                token.ToString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTimeOffset value)
                ? value
                : (DateTimeOffset?)null;
        }

        /// <summary>
        /// Matches property names ignoring case, so "NextExpiresAt" finds "nextExpiresAt"; a null
        /// source or blank name never matches.
        /// </summary>
        private static bool TryGetValue(JObject source, string propertyName, out JToken token)
        {
            token = null;
            return source != null &&
                !string.IsNullOrWhiteSpace(propertyName) &&
                source.TryGetValue(propertyName, StringComparison.OrdinalIgnoreCase, out token);
        }
    }

    public sealed class GatewayModelCatalogEntry
    {
        public string InvocationProviderName { get; set; }

        public string InvocationProviderType { get; set; }

        public string InvocationModel { get; set; }

        public string DisplayProviderName { get; set; }

        public string DisplayModelName { get; set; }

        public string ProviderKey { get; set; }

        public string ModelKey { get; set; }

        public string UpstreamModel { get; set; }

        public int ContextTokens { get; set; }

        public bool SupportsImageInput { get; set; }

        public bool SupportsNativeFileInput { get; set; }

        public string NativeFileInputMode { get; set; }

        public bool HasCapabilityMetadata { get; set; }

        /// <summary>
        /// The model part is the first non-blank of UpstreamModel, ModelKey, InvocationModel and
        /// DisplayModelName, trimmed. With DisplayProviderName "Provider A" and only ModelKey
        /// "model-1" set, the result is "Provider A / model-1"; a blank provider gives "model-1".
        /// The provider name is used untrimmed.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string model = FirstNonWhiteSpace(
                    UpstreamModel,
                    ModelKey,
                    InvocationModel,
                    DisplayModelName);
                return string.IsNullOrWhiteSpace(DisplayProviderName)
                    ? model
                    : DisplayProviderName + " / " + model;
            }
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or "" when every value is blank or the array
        /// is null.
        /// </summary>
        private static string FirstNonWhiteSpace(params string[] values)
        {
            foreach (string value in values ?? System.Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }
    }
}
