/*
 * Scrubs log text in three regex passes, each taking the previous pass's output. Base64 image data
 * URIs become a summary of MIME type, byte count and SHA-256 hash. Non-loopback IP addresses are
 * replaced with placeholders, whether they are the host of an http(s) URL or a bare address with
 * an optional port. ShouldRedactHost decides for each match whether it is redacted.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ExcelAiAddin.Core.Services
{
    internal static class SensitiveLogRedactor
    {
        private const string RedactedEndpoint = "[redacted-endpoint]";
        private const string RedactedIp = "[redacted-ip]";
        /// <summary>
        /// The host is tried as a bracketed IPv6 literal, then as dotted IPv4, then as any name.
        /// The path group runs to the next whitespace or quote, so a redacted match also swallows
        /// the port and path.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(
            @"\b(?<scheme>https?://)(?<host>\[(?<ipv6>[^\]]+)\]|(?<ipv4>(?:\d{1,3}\.){3}\d{1,3})|(?<name>[^/\s""'<>:]+))(?<port>:\d{2,5})?(?<path>[^\s""'<>]*)?",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookarounds stop matches inside longer dotted numbers: in 1.2.3.4.5 no four-part run
        /// is bounded by non-digit, non-dot characters, so nothing is replaced.
        /// </summary>
        private static readonly Regex Ipv4EndpointRegex = new Regex(
            @"(?<![\d.])(?<host>(?:\d{1,3}\.){3}\d{1,3})(?<port>:\d{2,5})?(?![\d.])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex ImageDataUriRegex = new Regex(
            @"data:(?<mime>image/(?:png|jpe?g|webp));base64,(?<data>[A-Za-z0-9+/=]+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string RedactNetworkEndpoints(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var redacted = ImageDataUriRegex.Replace(text, match =>
                RedactImageDataUri(match.Groups["mime"].Value, match.Groups["data"].Value));
            redacted = UrlRegex.Replace(redacted, match =>
                ShouldRedactHost(match.Groups["host"].Value)
                    ? match.Groups["scheme"].Value + RedactedEndpoint
                    : match.Value);
            return Ipv4EndpointRegex.Replace(redacted, match =>
                ShouldRedactHost(match.Groups["host"].Value)
                    ? match.Groups["port"].Success ? RedactedEndpoint : RedactedIp
                    : match.Value);
        }

        private static string RedactImageDataUri(string mimeType, string base64)
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(base64 ?? string.Empty);
            }
            catch
            {
                // Malformed base64 is reported as zero bytes with an empty hash instead of
                // failing.
                bytes = new byte[0];
            }

            var hash = string.Empty;
            if (bytes.Length > 0)
            {
                using (var sha = SHA256.Create())
                {
                    hash = ToLowerHex(sha.ComputeHash(bytes));
                }
            }

            // A PNG payload decoding to 2048 bytes yields mime=image/png, bytes=2048 and a
            // 64-character hex hash.
            return "[image data redacted; mime=" + (mimeType ?? string.Empty) +
                "; bytes=" + bytes.Length.ToString() + "; sha256=" + hash + "]";
        }

        private static string ToLowerHex(byte[] bytes)
        {
            var builder = new StringBuilder((bytes == null ? 0 : bytes.Length) * 2);
            foreach (var value in bytes ?? new byte[0])
            {
                builder.Append(value.ToString("x2"));
            }
            return builder.ToString();
        }

        private static bool ShouldRedactHost(string host)
        {
            var value = (host ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return false;
            }
            // The URL regex keeps the brackets around IPv6 hosts, so they are stripped before
            // parsing; [::1] then counts as loopback and is kept.
            if (value.StartsWith("[", StringComparison.Ordinal) &&
                value.EndsWith("]", StringComparison.Ordinal))
            {
                value = value.Substring(1, value.Length - 2);
            }
            if (string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            System.Net.IPAddress address;
            // Host names that are not IP literals fail to parse, so they are never redacted.
            return IPAddress.TryParse(value, out address) && !IPAddress.IsLoopback(address);
        }
    }
}
