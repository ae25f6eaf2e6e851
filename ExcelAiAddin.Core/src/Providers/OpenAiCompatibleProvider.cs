/*
 * Sends one generation request to an OpenAI-style chat-completions endpoint and turns the reply
 * into a generation response. GenerateScriptAsync builds the endpoint and the JSON payload, then
 * SendAsync hashes the exact body, lets the authorizer sign it and posts it. SendAsync reads
 * either a whole JSON body or, through ReadStreamAsync, an event stream. A 400 on a thinking
 * request comes back as null, which triggers one retry without the thinking keys, and
 * ExtractSource then splits the answer. One ModelCallDiagnostics object is shared by every step,
 * gathering hashes, status, error body, usage and elapsed time, and it travels both in the
 * response and in every ModelProviderRequestException.
 */
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Abstractions;
using ExcelAiAddin.Core.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ExcelAiAddin.Core.Providers
{
    /// <summary>
    /// Calls an OpenAI-style chat-completions endpoint. With a chunk handler the answer is read as
    /// a server-sent event stream and each content delta is handed on as it arrives. For source
    /// generation modes the code block of the answer becomes PythonScript and the rest the
    /// explanation.
    /// </summary>
    public sealed class OpenAiCompatibleProvider : IModelProvider
    {
        /// <summary>
        /// Matches a fence, an optional language tag of letters, digits, _ + # or -, a required
        /// line break, then the body up to the next fence. A fence with no line break after its
        /// tag, or one that is never closed, does not match.
        /// </summary>
        private static readonly Regex CodeBlockPattern = new Regex(
            @"```[ \t]*([A-Za-z0-9_+#-]*)[ \t]*\r?\n(.*?)```",
            RegexOptions.Singleline | RegexOptions.Compiled);

        private readonly HttpClient _httpClient;
        private readonly ExcelAIPromptBuilder _promptBuilder;
        private readonly IChatCompletionRequestAuthorizer _authorizer;

        public OpenAiCompatibleProvider(HttpClient httpClient, ExcelAIPromptBuilder promptBuilder)
            : this(httpClient, promptBuilder, new OpenAiBearerRequestAuthorizer())
        {
        }

        /// <summary>
        /// Only the HttpClient is required; a null prompt builder or authorizer falls back to the
        /// default builder and the bearer-key authorizer.
        /// </summary>
        public OpenAiCompatibleProvider(HttpClient httpClient, ExcelAIPromptBuilder promptBuilder, IChatCompletionRequestAuthorizer authorizer)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _promptBuilder = promptBuilder ?? new ExcelAIPromptBuilder();
            _authorizer = authorizer ?? new OpenAiBearerRequestAuthorizer();
        }

        public string ProviderType
        {
            get { return "openai_compatible"; }
        }

        /// <summary>
        /// Without a stream handler the answer is read as one body. If a handler is given, it is
        /// called with each piece of text as the stream is read.
        /// </summary>
        public async Task<PythonScriptGenerationResponse> GenerateScriptAsync(
            ChatTaskRequest request,
            CancellationToken cancellationToken,
            Action<string> streamChunkHandler = null)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A blank or invalid base URL throws here, before any diagnostics exist or any request
            // is sent.
            var endpoint = BuildEndpoint(request.ModelConfig?.BaseUrl);
            var diagnostics = new ModelCallDiagnostics
            {
                Endpoint = endpoint,
                AiCallId = request.GatewayClientContext?.AiCallId ?? request.TaskId
            };
            // RequestPayloadJson keeps this first payload, while SendAsync overwrites
            // FinalRequestPayloadJson on each attempt, so after a fallback the two differ.
            var payload = BuildPayload(request, streamChunkHandler != null, request.EnableThinking);
            diagnostics.RequestPayloadJson = payload;
            var watch = Stopwatch.StartNew();
            try
            {
                var answer = await SendAsync(request, endpoint, payload, request.EnableThinking, streamChunkHandler, diagnostics, cancellationToken).ConfigureAwait(false);
                // A model that rejects the thinking parameters is asked once more without them.
                if (answer == null && request.EnableThinking)
                {
                    // The retry passes thinking as false, so SendAsync can no longer return null.
                    // There is at most one retry, and it either answers or throws.
                    diagnostics.FallbackCount++;
                    diagnostics.ThinkingFallbackTriggered = true;
                    ModelStreamDiagnostics.Publish("thinking_fallback", request, endpoint, diagnostics.HttpStatusCode, "retry without thinking parameters");
                    payload = BuildPayload(request, streamChunkHandler != null, false);
                    answer = await SendAsync(request, endpoint, payload, false, streamChunkHandler, diagnostics, cancellationToken).ConfigureAwait(false);
                }

                if (answer == null)
                {
                    throw new ModelProviderRequestException(BuildErrorMessage(diagnostics), diagnostics);
                }

                var content = answer.Item1;
                var source = ExtractSource(content, request.GenerationMode, out var explanation);
                // The prefix is added even when the explanation is empty, giving just
                // "thinking_fallback: ".
                if (diagnostics.ThinkingFallbackTriggered)
                {
                    explanation = "thinking_fallback: " + explanation;
                }

                return new PythonScriptGenerationResponse
                {
                    TaskId = request.TaskId,
                    PythonScript = source,
                    Explanation = explanation,
                    ModelName = answer.Item2 ?? request.ModelConfig?.Model,
                    RawResponse = answer.Item3,
                    ModelCallDiagnostics = diagnostics
                };
            }
            finally
            {
                // This runs on failure too, and the exception holds the same diagnostics object,
                // so callers see the elapsed time including any retry.
                diagnostics.ElapsedMilliseconds = watch.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// A base URL without a path gets the usual /v1 prefix; one that already names the
        /// chat-completions path is kept as it is.
        /// </summary>
        private static string BuildEndpoint(string baseUrl)
        {
            // Trailing slashes go first, so a base ending in /v1/ and one ending in /v1 give the
            // same endpoint.
            var trimmed = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                throw new InvalidOperationException("模型地址无效：" + trimmed);
            }

            // The check is case-insensitive and runs on the trimmed text.
            if (trimmed.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }

            // A host-only base has the AbsolutePath "/", which trims to empty, so it gets
            // /v1/chat/completions. A base whose path is /v1 gets only /chat/completions, giving
            // the same final path.
            return uri.AbsolutePath.Trim('/').Length == 0
                ? trimmed + "/v1/chat/completions"
                : trimmed + "/chat/completions";
        }

        private string BuildPayload(ChatTaskRequest request, bool stream, bool thinking)
        {
            var messages = new JArray();
            var systemPrompt = _promptBuilder.BuildSystemPrompt(request);
            if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                messages.Add(new JObject { ["role"] = "system", ["content"] = systemPrompt });
            }

            var userText = _promptBuilder.BuildUserPrompt(request);
            // Images without data are dropped rather than sent as empty data URLs.
            var images = (request.ImageAttachments ?? new List<ChatImageAttachment>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Base64Data))
                .ToList();
            // With no images the user content is a plain string; with images it becomes a parts
            // array with the text first and one image_url part per image.
            if (images.Count == 0)
            {
                messages.Add(new JObject { ["role"] = "user", ["content"] = userText });
            }
            else
            {
                var parts = new JArray { new JObject { ["type"] = "text", ["text"] = userText } };
                foreach (var image in images)
                {
                    // A missing MIME type defaults to image/png in the data URL.
                    var mimeType = string.IsNullOrWhiteSpace(image.MimeType) ? "image/png" : image.MimeType.Trim();
                    parts.Add(new JObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JObject { ["url"] = "data:" + mimeType + ";base64," + image.Base64Data }
                    });
                }

                messages.Add(new JObject { ["role"] = "user", ["content"] = parts });
            }

            var payload = new JObject
            {
                ["model"] = request.ModelConfig?.Model ?? string.Empty,
                ["messages"] = messages,
                ["stream"] = stream
            };
            // The temperature key is left out entirely unless a value is set.
            if (request.Temperature.HasValue)
            {
                payload["temperature"] = request.Temperature.Value;
            }

            // These are the only keys that differ between the first attempt and the fallback
            // attempt.
            if (thinking)
            {
                payload["thinking"] = new JObject { ["type"] = "enabled" };
                if (!string.IsNullOrWhiteSpace(request.ThinkingEffort))
                {
                    payload["reasoning_effort"] = request.ThinkingEffort.Trim();
                }
            }

            // The compact string is the one hashed, signed and sent, so the hashes describe the
            // exact bytes on the wire.
            return payload.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns (content, model, raw body), or null when a thinking request was refused with
        /// HTTP 400 and may be retried without thinking. Any other failure throws.
        /// </summary>
        private async Task<Tuple<string, string, string>> SendAsync(
            ChatTaskRequest request,
            string endpoint,
            string payload,
            bool thinking,
            Action<string> streamChunkHandler,
            ModelCallDiagnostics diagnostics,
            CancellationToken cancellationToken)
        {
            // Client and final hashes are set equal here because the body is not changed between
            // hashing and sending.
            var hashes = JsonPayloadHasher.Compute(payload);
            diagnostics.FinalRequestPayloadJson = payload;
            diagnostics.ClientPayloadHash = hashes.PayloadHash;
            diagnostics.FinalPayloadHash = hashes.PayloadHash;
            diagnostics.ClientRawBodyHash = JsonPayloadHasher.Sha256Hex(payload);
            diagnostics.FinalRawBodyHash = diagnostics.ClientRawBodyHash;
            diagnostics.MessagesHash = hashes.MessagesHash;
            diagnostics.SystemPromptHash = hashes.SystemPromptHash;
            diagnostics.UserPromptHash = hashes.UserPromptHash;

            using (var message = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                message.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                // The authorizer runs after Content is set and receives the same payload string,
                // so any signature it derives matches the body sent.
                _authorizer.Apply(message, endpoint, payload, request);
                ModelStreamDiagnostics.Publish("request", request, endpoint, null, "POST", "length=" + payload.Length + "; sha256=" + diagnostics.ClientRawBodyHash);
                HttpResponseMessage response;
                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so a stream can be read
                    // while it is still being written. Only HttpRequestException is wrapped;
                    // cancellations and timeouts propagate as thrown.
                    response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    ModelStreamDiagnostics.Publish("error", request, endpoint, null, ex.Message);
                    throw new ModelProviderRequestException("模型请求失败：" + ex.Message, diagnostics);
                }

                using (response)
                {
                    diagnostics.HttpStatusCode = (int)response.StatusCode;
                    ModelStreamDiagnostics.Publish("response_headers", request, endpoint, diagnostics.HttpStatusCode, response.ReasonPhrase);
                    if (!response.IsSuccessStatusCode)
                    {
                        // The error body is kept for BuildErrorMessage and for the caller's
                        // diagnostics.
                        diagnostics.ErrorResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        ModelStreamDiagnostics.Publish("error", request, endpoint, diagnostics.HttpStatusCode, null, diagnostics.ErrorResponseBody);
                        // Only a 400 on a thinking request becomes null. For example, a 400
                        // without thinking or a 401 with thinking both throw.
                        if ((int)response.StatusCode == 400 && thinking)
                        {
                            return null;
                        }

                        throw new ModelProviderRequestException(BuildErrorMessage(diagnostics), diagnostics);
                    }

                    // Streaming is read only if a handler exists and the server really answers
                    // with text/event-stream. A JSON reply is parsed whole, and the handler is
                    // then never called.
                    var isEventStream = string.Equals(response.Content.Headers.ContentType?.MediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase);
                    if (streamChunkHandler != null && isEventStream)
                    {
                        return await ReadStreamAsync(request, endpoint, response, streamChunkHandler, diagnostics, cancellationToken).ConfigureAwait(false);
                    }

                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    ModelStreamDiagnostics.Publish("response_body", request, endpoint, diagnostics.HttpStatusCode, null, body);
                    JObject root;
                    try
                    {
                        root = JObject.Parse(body);
                    }
                    catch (JsonException ex)
                    {
                        diagnostics.ErrorResponseBody = body;
                        throw new ModelProviderRequestException("模型返回内容不是有效的 JSON：" + ex.Message, diagnostics);
                    }

                    diagnostics.UsageJson = root["usage"]?.ToString(Formatting.None);
                    // A missing first choice or content gives an empty answer, not an error.
                    var content = root.SelectToken("choices[0].message.content")?.ToString() ?? string.Empty;
                    return Tuple.Create(content, root.Value<string>("model"), body);
                }
            }
        }

        private static async Task<Tuple<string, string, string>> ReadStreamAsync(
            ChatTaskRequest request,
            string endpoint,
            HttpResponseMessage response,
            Action<string> streamChunkHandler,
            ModelCallDiagnostics diagnostics,
            CancellationToken cancellationToken)
        {
            // content gathers only the deltas, while raw keeps every line read, blanks and
            // non-data lines included, and becomes RawResponse.
            var content = new StringBuilder();
            var raw = new StringBuilder();
            string model = null;
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // Cancellation is checked once per line, so a stalled read is not interrupted
                    // by this check.
                    cancellationToken.ThrowIfCancellationRequested();
                    raw.AppendLine(line);
                    // Event names, ids, comments and blank separator lines are skipped.
                    if (!line.StartsWith("data:", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Dropping the five characters of "data:" and trimming also removes the
                    // optional space after the colon.
                    var data = line.Substring(5).Trim();
                    // The sentinel stops reading; a stream that closes without it simply ends at
                    // end of stream with what was gathered.
                    if (data == "[DONE]")
                    {
                        ModelStreamDiagnostics.Publish("done", request, endpoint, diagnostics.HttpStatusCode);
                        break;
                    }

                    ModelStreamDiagnostics.Publish("chunk", request, endpoint, diagnostics.HttpStatusCode, null, data);
                    JObject chunk;
                    try
                    {
                        chunk = JObject.Parse(data);
                    }
                    catch (JsonException)
                    {
                        // An unparseable data line is skipped silently; it stays in raw.
                        continue;
                    }

                    // An error chunk throws even after earlier deltas have already reached the
                    // handler.
                    if (chunk["error"] != null)
                    {
                        diagnostics.ErrorResponseBody = data;
                        throw new ModelProviderRequestException(BuildErrorMessage(diagnostics), diagnostics);
                    }

                    // The first chunk that names a model sets it; later ones are ignored.
                    model = model ?? chunk.Value<string>("model");
                    // Usage is overwritten by each chunk that carries an object, so the last one
                    // wins.
                    if (chunk["usage"] != null && chunk["usage"].Type == JTokenType.Object)
                    {
                        diagnostics.UsageJson = chunk["usage"].ToString(Formatting.None);
                    }

                    // Only the first choice's delta is used; chunks without text, such as
                    // role-only ones, add nothing.
                    var delta = chunk.SelectToken("choices[0].delta.content")?.ToString();
                    if (!string.IsNullOrEmpty(delta))
                    {
                        content.Append(delta);
                        // The handler runs on the reading path before the next line is read, and
                        // an exception from it ends the read.
                        streamChunkHandler(delta);
                    }
                }
            }

            return Tuple.Create(content.ToString(), model, raw.ToString());
        }

        private static string BuildErrorMessage(ModelCallDiagnostics diagnostics)
        {
            // With no status recorded, the message states that there was no response instead of an
            // HTTP code.
            var status = diagnostics.HttpStatusCode.HasValue ? "HTTP " + diagnostics.HttpStatusCode.Value : "无响应";
            var detail = string.Empty;
            try
            {
                // An empty or non-JSON body makes parsing throw, and the catch then uses the raw
                // body as the detail.
                var root = JToken.Parse(diagnostics.ErrorResponseBody ?? string.Empty);
                var error = root["error"];
                // For {"error":{"message":"m"}} the detail is "m", and for {"error":{"code":"c"}}
                // it is "c". For {"error":"quota"} it is "quota", and for {"message":"x"} it is
                // "x".
                detail = error?.Type == JTokenType.Object
                    ? (error.Value<string>("message") ?? error.Value<string>("code"))
                    : (root.Value<string>("message") ?? error?.ToString());
            }
            catch
            {
                // This also covers a JSON array or plain value at the root, where indexing by
                // "error" throws.
                detail = diagnostics.ErrorResponseBody;
            }

            return "模型请求失败（" + status + "）：" + (detail ?? string.Empty).Trim();
        }

        /// <summary>
        /// Source modes take the longest code block of the answer (an answer with no block is taken
        /// whole); other modes return the answer as it came.
        /// </summary>
        private static string ExtractSource(string content, string generationMode, out string explanation)
        {
            var text = content ?? string.Empty;
            explanation = string.Empty;
            // Intent-routing JSON and agent-plan answers also go through the block search, so a
            // fenced JSON reply loses its fences.
            if (!GenerationModes.IsSourceGeneration(generationMode) &&
                !string.Equals(generationMode, GenerationModes.IntentRoutingJson, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(generationMode, GenerationModes.AgentPlan, StringComparison.OrdinalIgnoreCase))
            {
                return text.Trim();
            }

            // The longest block body wins. On a tie the ordering is stable, so the earlier block
            // is chosen.
            var block = CodeBlockPattern.Matches(text).Cast<Match>()
                .OrderByDescending(x => x.Groups[2].Length)
                .FirstOrDefault();
            if (block == null)
            {
                return text.Trim();
            }

            // For "Here:\n```csharp\nclass A{}\n```\nDone" the source is "class A{}" and the
            // explanation is "Here:\n\nDone".
            explanation = text.Remove(block.Index, block.Length).Trim();
            return block.Groups[2].Value.Trim();
        }
    }
}
