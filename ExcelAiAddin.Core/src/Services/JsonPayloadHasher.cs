/*
 * Fingerprints a chat-style JSON request with SHA-256, so requests with the same content hash the
 * same even when property order or whitespace differ. Compute parses the text, then hashes a
 * canonical form of the whole document and of its "messages" token. It also hashes the joined text
 * of system/developer messages and, separately, of user messages. Canonicalize rewrites any token
 * as compact JSON with object keys sorted ordinally, so the hash depends on values, not
 * formatting. Any failure while parsing or hashing yields the shared empty result instead of an
 * exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ExcelAiAddin.Core.Services
{
    internal static class JsonPayloadHasher
    {
        /// <summary>
        /// Each field stays empty when its source is missing; for example, a body with no
        /// "messages" key gets only PayloadHash.
        /// </summary>
        public static JsonPayloadHashSet Compute(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return JsonPayloadHashSet.Empty;
            }

            try
            {
                var root = JToken.Parse(json);
                var messagesToken = root.SelectToken("messages");
                // A "messages" value that is not an array still gets MessagesHash, but its prompt
                // hashes stay empty.
                var promptHashes = ComputePromptHashes(messagesToken as JArray);
                return new JsonPayloadHashSet
                {
                    PayloadHash = Sha256Hex(Canonicalize(root)),
                    MessagesHash = messagesToken == null ? string.Empty : Sha256Hex(Canonicalize(messagesToken)),
                    SystemPromptHash = promptHashes.SystemPromptHash,
                    UserPromptHash = promptHashes.UserPromptHash
                };
            }
            catch
            {
                // Malformed JSON or any other exception inside the try maps to the shared empty
                // set, so callers get no exception from this method.
                return JsonPayloadHashSet.Empty;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of text, with null treated as empty, and returns 64 lowercase hex
        /// characters (32 bytes, two digits each).
        /// </summary>
        public static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return ToLowerHex(bytes);
            }
        }

        /// <summary>
        /// Gathers the text of system and developer messages into one group and user messages into
        /// another. Other roles, such as assistant, are ignored, as are messages whose extracted
        /// content is blank.
        /// </summary>
        private static PromptHashSet ComputePromptHashes(JArray messages)
        {
            if (messages == null)
            {
                return PromptHashSet.Empty;
            }

            var systemParts = new List<string>();
            var userParts = new List<string>();
            // Entries that are not JSON objects are skipped.
            foreach (var item in messages.OfType<JObject>())
            {
                // The role is trimmed and compared case-insensitively, so " System " counts as a
                // system message.
                var role = (item.Value<string>("role") ?? string.Empty).Trim();
                var text = ExtractContentText(item["content"]);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (string.Equals(role, "system", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(role, "developer", StringComparison.OrdinalIgnoreCase))
                {
                    systemParts.Add(text);
                }
                else if (string.Equals(role, "user", StringComparison.OrdinalIgnoreCase))
                {
                    userParts.Add(text);
                }
            }

            // Parts are joined with a blank line in message order, so system messages "A" then "B"
            // hash as "A\n\nB"; swapping them changes the hash.
            var systemPrompt = string.Join("\n\n", systemParts);
            var userPrompt = string.Join("\n\n", userParts);
            // A group with no text gets an empty hash rather than the hash of an empty string.
            return new PromptHashSet(
                string.IsNullOrWhiteSpace(systemPrompt) ? string.Empty : Sha256Hex(systemPrompt),
                string.IsNullOrWhiteSpace(userPrompt) ? string.Empty : Sha256Hex(userPrompt));
        }

        /// <summary>
        /// Strings are returned as-is. Arrays are joined with newlines from their string items and
        /// the "text" field of object parts. Any other shape falls back to its canonical JSON.
        /// </summary>
        private static string ExtractContentText(JToken content)
        {
            if (content == null || content.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            if (content.Type == JTokenType.String)
            {
                return content.Value<string>() ?? string.Empty;
            }

            var array = content as JArray;
            if (array != null)
            {
                var parts = new List<string>();
                foreach (var item in array)
                {
                    if (item == null || item.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    if (item.Type == JTokenType.String)
                    {
                        parts.Add(item.Value<string>() ?? string.Empty);
                        continue;
                    }

                    // Object parts without a non-blank "text" field contribute nothing.
                    var text = item["text"]?.Value<string>();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        parts.Add(text);
                    }
                }

                // For example, ["a", {"text":"b"}] becomes "a\nb".
                return string.Join("\n", parts);
            }

            return Canonicalize(content);
        }

        /// <summary>
        /// Produces compact, deterministic JSON: object properties are sorted by name, arrays keep
        /// their order, strings are re-quoted with JSON escaping, and numbers use invariant
        /// culture.
        /// </summary>
        private static string Canonicalize(JToken token)
        {
            if (token == null)
            {
                return "null";
            }

            switch (token.Type)
            {
                case JTokenType.Object:
                    {
                        var obj = (JObject)token;
                        // The ordinal sort keeps the result independent of the current culture;
                        // for example, {"b":1,"a":2} becomes {"a":2,"b":1}.
                        var properties = obj.Properties().OrderBy(x => x.Name, StringComparer.Ordinal);
                        return "{" + string.Join(",", properties.Select(x => Quote(x.Name) + ":" + Canonicalize(x.Value))) + "}";
                    }
                case JTokenType.Array:
                    {
                        var array = (JArray)token;
                        return "[" + string.Join(",", array.Select(Canonicalize)) + "]";
                    }
                case JTokenType.String:
                    return Quote(token.Value<string>() ?? string.Empty);
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Invariant culture keeps "." as the decimal separator whatever the machine
                    // locale is.
                    return Convert.ToString(((JValue)token).Value, System.Globalization.CultureInfo.InvariantCulture) ?? "0";
                case JTokenType.Boolean:
                    return token.Value<bool>() ? "true" : "false";
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return "null";
                default:
                    // Remaining token types, such as dates, use Newtonsoft's compact
                    // serialization.
                    return token.ToString(Formatting.None);
            }
        }

        private static string Quote(string value)
        {
            // Emits the value as a double-quoted JSON string literal with default escaping.
            return JsonConvert.ToString(value ?? string.Empty, '\"', StringEscapeHandling.Default);
        }

        /// <summary>
        /// The "x2" format pads each byte to two lowercase digits, so 0x0A becomes "0a".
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
        /// Immutable pair of prompt hashes; the constructor turns null into empty.
        /// </summary>
        private sealed class PromptHashSet
        {
            public static PromptHashSet Empty { get; } = new PromptHashSet(string.Empty, string.Empty);

            public PromptHashSet(string systemPromptHash, string userPromptHash)
            {
                SystemPromptHash = systemPromptHash ?? string.Empty;
                UserPromptHash = userPromptHash ?? string.Empty;
            }

            public string SystemPromptHash { get; }

            public string UserPromptHash { get; }
        }
    }
}
