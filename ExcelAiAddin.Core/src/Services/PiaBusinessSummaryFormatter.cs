/*
 * Turns an arbitrary value (JSON tokens, strings, byte arrays, COM objects, dictionaries,
 * sequences, numbers and dates) into one flat, culture-invariant text line. The public FormatValue
 * dispatches on runtime type. Dictionaries, sequences and JSON objects or arrays recurse back into
 * it with a growing depth, and their non-blank pieces are joined with a full-width semicolon.
 * Null, blank and over-deep values become empty strings and are dropped from their container.
 */
using System;
using System.Collections;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.Core.Services
{
    public static class PiaBusinessSummaryFormatter
    {
        /// <summary>
        /// Depth starts at 0 and anything reached at depth 7 formats as empty. A JSON scalar costs
        /// an extra level because JValue unwrapping adds one: a property value inside a top-level
        /// JObject is formatted at depth 2.
        /// </summary>
        private const int MaxDepth = 6;
        private const string Separator = "；";

        public static string FormatValue(object value)
        {
            return FormatValue(value, 0).Trim();
        }

        private static string FormatValue(object value, int depth)
        {
            // Bounding depth also stops self-referencing collections from recursing indefinitely.
            if (value == null || depth > MaxDepth)
            {
                return string.Empty;
            }

            if (value is JToken token)
            {
                return FormatToken(token, depth);
            }

            // Strings must be caught before the IEnumerable check, or each character would be
            // joined as a separate part.
            if (value is string s)
            {
                return s.Trim();
            }

            if (value is char)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }

            if (value is byte[] bytes)
            {
                return bytes.Length == 0
                    ? string.Empty
                    : "Binary data " + bytes.Length.ToString(CultureInfo.InvariantCulture) + " bytes";
            }

            // This check precedes the collection checks, so a COM wrapper that also implements
            // IEnumerable is summarized by type name rather than enumerated.
            if (IsComObject(value))
            {
                return "COM object: " + value.GetType().Name;
            }

            // IDictionary is itself IEnumerable, so it must be tested first to keep "key: value"
            // pairs.
            if (value is IDictionary dictionary)
            {
                return FormatDictionary(dictionary, depth);
            }

            if (value is IEnumerable enumerable)
            {
                return FormatEnumerable(enumerable, depth);
            }

            if (value is double doubleValue)
            {
                // "0.####" gives at most four decimals and no trailing zeros: 3.14159 gives
                // "3.1416" and 2.0 gives "2". NaN and infinities use the default invariant text
                // instead.
                return double.IsNaN(doubleValue) || double.IsInfinity(doubleValue)
                    ? doubleValue.ToString(CultureInfo.InvariantCulture)
                    : doubleValue.ToString("0.####", CultureInfo.InvariantCulture);
            }

            if (value is float floatValue)
            {
                return float.IsNaN(floatValue) || float.IsInfinity(floatValue)
                    ? floatValue.ToString(CultureInfo.InvariantCulture)
                    : floatValue.ToString("0.####", CultureInfo.InvariantCulture);
            }

            if (value is decimal decimalValue)
            {
                return decimalValue.ToString("0.####", CultureInfo.InvariantCulture);
            }

            if (value is DateTime dateTime)
            {
                // The seconds-level pattern drops fractional seconds and does not show
                // DateTime.Kind.
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            if (value is DateTimeOffset dateTimeOffset)
            {
                return dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static string FormatToken(JToken token, int depth)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return string.Empty;
            }

            // The CLR value inside the JValue is re-dispatched through FormatValue, so JSON dates
            // and numbers get the same formatting as plain values.
            if (token is JValue value)
            {
                return FormatValue(value.Value, depth + 1);
            }

            if (token.Type == JTokenType.Array)
            {
                // The array itself keeps the current depth. FormatEnumerable then adds one level
                // for each child.
                return FormatEnumerable(token.Children(), depth);
            }

            if (token.Type == JTokenType.Object)
            {
                var obj = (JObject)token;
                var parts = new System.Collections.Generic.List<string>();
                foreach (var property in obj.Properties())
                {
                    var formatted = FormatToken(property.Value, depth + 1);
                    if (!string.IsNullOrWhiteSpace(formatted))
                    {
                        parts.Add(property.Name + ": " + formatted);
                    }
                }

                // If every property is null or blank, the whole object is empty and its parent
                // drops it.
                return parts.Count == 0 ? string.Empty : string.Join(Separator, parts);
            }

            // Remaining token kinds fall back to compact JSON text.
            return token.ToString(Formatting.None).Trim();
        }

        private static string FormatDictionary(IDictionary dictionary, int depth)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (DictionaryEntry entry in dictionary)
            {
                // A null key converts to an empty string, so that entry is skipped along with
                // blank keys and blank values.
                var key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture);
                var value = FormatValue(entry.Value, depth + 1);
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                {
                    parts.Add(key.Trim() + ": " + value);
                }
            }

            return parts.Count == 0 ? string.Empty : string.Join(Separator, parts);
        }

        private static string FormatEnumerable(IEnumerable enumerable, int depth)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Any exception while enumerating discards every part already collected, and the whole
            // sequence becomes empty.
            try
            {
                foreach (var item in enumerable)
                {
                    var formatted = FormatValue(item, depth + 1);
                    if (!string.IsNullOrWhiteSpace(formatted))
                    {
                        parts.Add(formatted);
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return parts.Count == 0 ? string.Empty : string.Join(Separator, parts);
        }

        private static bool IsComObject(object value)
        {
            try
            {
                // Marshal.IsComObject throws on null, hence the null guard. Any other failure is
                // treated as "not COM".
                return value != null && System.Runtime.InteropServices.Marshal.IsComObject(value);
            }
            catch
            {
                return false;
            }
        }
    }
}
