/*
 * Talks to the gateway's support endpoints to list feedback tickets, read unread counts and ticket
 * details, create tickets, add replies and mark tickets read. Each public call builds an endpoint
 * from the provider's base URL, signs a request through BuildSignedRequest and sends it with
 * SendGatewayRequestAsync. On a non-success status it throws InvalidOperationException carrying
 * the server's message or a fixed fallback text. Successful JSON is mapped by tolerant readers
 * that put empty strings, zero or DateTimeOffset.MinValue in place of missing or malformed fields.
 * The only shared state is the injected HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
    public sealed class GatewaySupportClient
    {
        private readonly HttpClient _httpClient;

        public GatewaySupportClient(HttpClient httpClient)
        {
            // The client is injected and never disposed here, so the caller owns its lifetime.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public async Task<GatewaySupportTicketListResult> ListTicketsAsync(
            ProviderDefinition gatewayProvider,
            GatewayClientContext context,
            CancellationToken cancellationToken,
            int limit = 30)
        {
            // The limit is clamped to 1..100 before it goes into the query string, so 0 becomes 1,
            // 500 becomes 100 and the default 30 is sent as is; invariant culture keeps the digits
            // plain.
            var endpoint = BuildEndpoint(gatewayProvider, "support/tickets?limit=" + Math.Max(1, Math.Min(100, limit)).ToString(CultureInfo.InvariantCulture));
            // GET requests carry no content, but an empty payload string is still passed so the
            // signer has a body to sign.
            using (var message = BuildSignedRequest(gatewayProvider, endpoint, string.Empty, context, "gateway_support_list_", HttpMethod.Get))
            using (var response = await SendGatewayRequestAsync(message, endpoint, "Read support tickets", cancellationToken).ConfigureAwait(false))
            {
                // The body is read before the status check so an error response can supply its own
                // message through ReadError.
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(ReadError(body, "读取反馈失败，服务器未找到反馈接口或网关版本未更新。HTTP " + (int)response.StatusCode));
                }

                // JObject.Parse throws if a successful response is not a JSON object; a missing
                // tickets array yields an empty list and a missing unreadCount yields 0.
                var root = JObject.Parse(body);
                return new GatewaySupportTicketListResult
                {
                    UnreadCount = ReadInt(root, "unreadCount"),
                    Tickets = ReadTicketSummaries(root["tickets"] as JArray)
                };
            }
        }

        public async Task<GatewaySupportUnreadResult> GetUnreadCountAsync(
            ProviderDefinition gatewayProvider,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            var endpoint = BuildEndpoint(gatewayProvider, "support/unread-count");
            using (var message = BuildSignedRequest(gatewayProvider, endpoint, string.Empty, context, "gateway_support_unread_", HttpMethod.Get))
            using (var response = await SendGatewayRequestAsync(message, endpoint, "Read support unread count", cancellationToken).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(ReadError(body, "读取反馈未读数失败，服务器未找到反馈接口或网关版本未更新。HTTP " + (int)response.StatusCode));
                }

                var root = JObject.Parse(body);
                return new GatewaySupportUnreadResult { UnreadCount = ReadInt(root, "unreadCount") };
            }
        }


        public async Task<GatewaySupportTicketDetail> GetTicketAsync(
            ProviderDefinition gatewayProvider,
            long ticketId,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            // The id is formatted with invariant culture so the path segment is plain digits.
            var endpoint = BuildEndpoint(gatewayProvider, "support/tickets/" + ticketId.ToString(CultureInfo.InvariantCulture));
            using (var message = BuildSignedRequest(gatewayProvider, endpoint, string.Empty, context, "gateway_support_detail_", HttpMethod.Get))
            using (var response = await SendGatewayRequestAsync(message, endpoint, "Read support ticket", cancellationToken).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(ReadError(body, "读取反馈详情失败，服务器未找到反馈接口或网关版本未更新。HTTP " + (int)response.StatusCode));
                }

                // ParseTicketDetail is shared with the create and reply calls, which parse their
                // responses the same way.
                return ParseTicketDetail(body);
            }
        }

        public async Task<GatewaySupportTicketDetail> CreateTicketAsync(
            ProviderDefinition gatewayProvider,
            string category,
            string body,
            IReadOnlyList<GatewaySupportTicketAttachmentInput> attachments,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            var endpoint = BuildEndpoint(gatewayProvider, "support/tickets");
            // A null attachment list is sent as an empty JSON array rather than null; category and
            // body go through unchanged.
            var payload = JsonConvert.SerializeObject(new
            {
                category,
                body,
                attachments = attachments ?? Array.Empty<GatewaySupportTicketAttachmentInput>()
            });
            // The same payload string is both the request content and the input to signing, so
            // changing one without the other would make them disagree.
            using (var message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_support_create_", HttpMethod.Post))
            using (var response = await SendGatewayRequestAsync(message, endpoint, "Create support ticket", cancellationToken).ConfigureAwait(false))
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(ReadError(responseBody, "提交反馈失败，服务器未找到反馈接口或网关版本未更新。HTTP " + (int)response.StatusCode));
                }

                return ParseTicketDetail(responseBody);
            }
        }

        public async Task<GatewaySupportTicketDetail> AddMessageAsync(
            ProviderDefinition gatewayProvider,
            long ticketId,
            string body,
            IReadOnlyList<GatewaySupportTicketAttachmentInput> attachments,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            var endpoint = BuildEndpoint(gatewayProvider, "support/tickets/" + ticketId.ToString(CultureInfo.InvariantCulture) + "/messages");
            var payload = JsonConvert.SerializeObject(new
            {
                body,
                attachments = attachments ?? Array.Empty<GatewaySupportTicketAttachmentInput>()
            });
            using (var message = BuildSignedRequest(gatewayProvider, endpoint, payload, context, "gateway_support_reply_", HttpMethod.Post))
            using (var response = await SendGatewayRequestAsync(message, endpoint, "Add support message", cancellationToken).ConfigureAwait(false))
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(ReadError(responseBody, "追加反馈回复失败，服务器未找到反馈接口或网关版本未更新。HTTP " + (int)response.StatusCode));
                }

                return ParseTicketDetail(responseBody);
            }
        }

        public async Task MarkReadAsync(
            ProviderDefinition gatewayProvider,
            long ticketId,
            GatewayClientContext context,
            CancellationToken cancellationToken)
        {
            var endpoint = BuildEndpoint(gatewayProvider, "support/tickets/" + ticketId.ToString(CultureInfo.InvariantCulture) + "/read");
            // Mark-read posts the literal JSON object {} as its body, and its response body is
            // read only to build an error message.
            using (var message = BuildSignedRequest(gatewayProvider, endpoint, "{}", context, "gateway_support_read_", HttpMethod.Post))
            using (var response = await SendGatewayRequestAsync(message, endpoint, "Mark support ticket read", cancellationToken).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(ReadError(body, "标记反馈已读失败，服务器未找到反馈接口或网关版本未更新。HTTP " + (int)response.StatusCode));
                }
            }
        }

        /// <summary>
        /// Builds a one-off ChatTaskRequest only to give the signer context. Its TaskId is the
        /// caller's prefix plus a 32-character hex GUID, and its model config copies the provider's
        /// name, type, base URL and key, with an empty model.
        /// </summary>
        private static HttpRequestMessage BuildSignedRequest(ProviderDefinition gatewayProvider, string endpoint, string payload, GatewayClientContext context, string taskPrefix, HttpMethod method)
        {
            var request = new ChatTaskRequest
            {
                TaskId = taskPrefix + Guid.NewGuid().ToString("N"),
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
            var message = new HttpRequestMessage(method, endpoint);
            // Only non-GET requests get a JSON content body; a null payload becomes an empty
            // string both here and in the signer call.
            if (method != HttpMethod.Get)
            {
                message.Content = new StringContent(payload ?? string.Empty, Encoding.UTF8, "application/json");
            }
            // Signing runs after the content is attached and receives the same method, endpoint
            // and payload text that go on the wire.
            ExcelAiGatewayRequestSigner.Apply(message, endpoint, method.Method, payload ?? string.Empty, gatewayProvider.ApiKey, request);
            return message;
        }

        /// <summary>
        /// Wraps transport failures so that each message names the operation and the endpoint.
        /// </summary>
        private async Task<HttpResponseMessage> SendGatewayRequestAsync(HttpRequestMessage message, string endpoint, string operationName, CancellationToken cancellationToken)
        {
            try
            {
                return await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException taskCanceledException)
            {
                // A cancellation the caller asked for is rethrown unchanged. A
                // TaskCanceledException without that request is reported as a timeout, which is
                // what HttpClient raises when its own Timeout expires.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new InvalidOperationException(operationName + " request timed out: " + endpoint + ". " + taskCanceledException.Message, taskCanceledException);
            }
            catch (HttpRequestException httpRequestException)
            {
                // Network-level failures become InvalidOperationException with the original as the
                // inner exception; other exception types pass through untouched.
                throw new InvalidOperationException(operationName + " request failed: " + endpoint + ". " + httpRequestException.Message, httpRequestException);
            }
        }

        private static string BuildEndpoint(ProviderDefinition gatewayProvider, string path)
        {
            // A null provider or a blank base URL fails here, before any request is built.
            if (gatewayProvider == null || string.IsNullOrWhiteSpace(gatewayProvider.BaseUrl))
            {
                throw new InvalidOperationException("Gateway base URL is not configured.");
            }

            // Trailing slashes on the base and leading slashes on the path are stripped and a
            // single slash goes between them, so a base ending in 'v1/' and the path
            // '/support/tickets' join as 'v1/support/tickets'.
            return gatewayProvider.BaseUrl.TrimEnd('/') + "/" + (path ?? string.Empty).TrimStart('/');
        }

        private static GatewaySupportTicketDetail ParseTicketDetail(string body)
        {
            // A missing or non-object ticket gives Ticket = null, and a missing messages array
            // gives an empty list.
            var root = JObject.Parse(body);
            return new GatewaySupportTicketDetail
            {
                Ticket = ReadTicketSummary(root["ticket"] as JObject),
                Messages = ReadMessages(root["messages"] as JArray)
            };
        }

        private static List<GatewaySupportTicketSummary> ReadTicketSummaries(JArray array)
        {
            // Non-object entries are skipped; the null filter pairs with ReadTicketSummary, which
            // returns null for null input.
            return (array ?? new JArray()).OfType<JObject>()
                .Select(ReadTicketSummary)
                .Where(x => x != null)
                .ToList();
        }

        private static GatewaySupportTicketSummary ReadTicketSummary(JObject item)
        {
            if (item == null)
            {
                return null;
            }

            return new GatewaySupportTicketSummary
            {
                Id = ReadLong(item, "id"),
                TicketNo = ReadString(item, "ticketNo"),
                Category = ReadString(item, "category"),
                Status = ReadString(item, "status"),
                Subject = ReadString(item, "subject"),
                UserUnreadCount = ReadInt(item, "userUnreadCount"),
                AdminUnreadCount = ReadInt(item, "adminUnreadCount"),
                LastMessage = ReadString(item, "lastMessage"),
                CreatedAt = ReadDate(item, "createdAt"),
                LastMessageAt = ReadDate(item, "lastMessageAt")
            };
        }

        private static List<GatewaySupportTicketMessage> ReadMessages(JArray array)
        {
            // Each message's attachments are read from its own attachments array, and a message
            // without one gets an empty list.
            return (array ?? new JArray()).OfType<JObject>().Select(item => new GatewaySupportTicketMessage
            {
                Id = ReadLong(item, "id"),
                SenderRole = ReadString(item, "senderRole"),
                SenderName = ReadString(item, "senderName"),
                Body = ReadString(item, "body"),
                CreatedAt = ReadDate(item, "createdAt"),
                Attachments = ReadAttachments(item["attachments"] as JArray)
            }).ToList();
        }

        private static List<GatewaySupportTicketAttachment> ReadAttachments(JArray array)
        {
            return (array ?? new JArray()).OfType<JObject>().Select(item => new GatewaySupportTicketAttachment
            {
                Id = ReadLong(item, "id"),
                FileName = ReadString(item, "fileName"),
                MimeType = ReadString(item, "mimeType"),
                SizeBytes = ReadLong(item, "sizeBytes")
            }).ToList();
        }

        /// <summary>
        /// Prefers the server's message field, then error. An unparsable body, a non-object body or
        /// blank fields all give the fallback text, and the catch covers every exception, including
        /// JObject.Parse failing on an empty string.
        /// </summary>
        private static string ReadError(string body, string fallback)
        {
            try
            {
                var root = JObject.Parse(body ?? string.Empty);
                var message = ReadString(root, "message", "error");
                return string.IsNullOrWhiteSpace(message) ? fallback : message;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns the first non-blank value among the given names, trimmed, and an empty string
        /// otherwise, so callers never receive null.
        /// </summary>
        private static string ReadString(JToken token, params string[] names)
        {
            foreach (var name in names ?? Array.Empty<string>())
            {
                var value = token?[name]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the token's text with invariant culture; a missing field, a fractional value such
        /// as 3.5 or a number beyond int range gives 0. ReadLong below follows the same rule over
        /// the long range.
        /// </summary>
        private static int ReadInt(JToken token, params string[] names)
        {
            foreach (var name in names ?? Array.Empty<string>())
            {
                if (int.TryParse(token?[name]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                {
                    return value;
                }
            }

            return 0;
        }

        private static long ReadLong(JToken token, params string[] names)
        {
            foreach (var name in names ?? Array.Empty<string>())
            {
                if (long.TryParse(token?[name]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                {
                    return value;
                }
            }

            return 0;
        }

        /// <summary>
        /// JObject.Parse turns ISO-looking date strings into Date tokens by default, so the cast
        /// handles that case. Other text is parsed with RoundtripKind, and a missing or unparsable
        /// field gives DateTimeOffset.MinValue.
        /// </summary>
        private static DateTimeOffset ReadDate(JToken token, params string[] names)
        {
            foreach (var name in names ?? Array.Empty<string>())
            {
                var field = token?[name];
                if (field != null && field.Type == JTokenType.Date)
                {
                    return (DateTimeOffset)field;
                }

                if (DateTimeOffset.TryParse(field?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value))
                {
                    return value;
                }
            }

            return DateTimeOffset.MinValue;
        }
    }
}
