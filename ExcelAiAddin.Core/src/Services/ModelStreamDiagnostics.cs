/*
 * Routes model-stream diagnostic events to a callback scoped to the current async flow.
 * BeginCapture stores a sink in an AsyncLocal slot and returns a scope whose Dispose restores the
 * previous sink, so captures can nest and concurrent tasks each keep their own. Publish does
 * nothing when no sink is set. Otherwise it builds an event with a process-wide sequence number,
 * passes every text field through Sanitize and a length cap, and calls the sink while swallowing
 * its exceptions. Sanitize applies SensitiveLogRedactor's endpoint redaction first, then masks
 * bearer tokens, named secrets and secret query parameters.
 */
using System;
using System.Threading;
using System.Text.RegularExpressions;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Core.Services
{
    /// <summary>
    /// 模型流诊断事件，事件载荷不得包含原始 API Key 或完整请求体。
    /// </summary>
    public sealed class ModelStreamDiagnosticEvent
    {
        /// <summary>
        /// Publish assigns this from one process-wide counter, so events in one capture are ordered
        /// but not consecutive when other flows also publish.
        /// </summary>
        public long Sequence { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public string EventType { get; set; }

        public string TaskId { get; set; }

        public string ProviderName { get; set; }

        public string ProviderType { get; set; }

        public string Model { get; set; }

        /// <summary>
        /// Falls back to the model config's BaseUrl when Publish receives no endpoint.
        /// </summary>
        public string Endpoint { get; set; }

        public int? HttpStatusCode { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Sanitized and capped at MaxFieldLength like the other text fields.
        /// </summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// 使用 AsyncLocal 记录当前执行流程上的诊断流，不影响其他并发 Agent 任务。
    /// </summary>
    public static class ModelStreamDiagnostics
    {
        /// <summary>
        /// Applied after sanitizing; longer values keep their first 60000 characters plus a
        /// truncation marker.
        /// </summary>
        private const int MaxFieldLength = 60000;
        /// <summary>
        /// The AsyncLocal value flows into continuations and child tasks started from this flow,
        /// but changes made inside them do not flow back.
        /// </summary>
        private static readonly AsyncLocal<Action<ModelStreamDiagnosticEvent>> CurrentSink =
            new AsyncLocal<Action<ModelStreamDiagnosticEvent>>();
        /// <summary>
        /// Group 1 keeps the "Authorization: Bearer " prefix and only the token is replaced; for
        /// example, "Authorization: Bearer abc123" becomes "Authorization: Bearer ***".
        /// </summary>
        private static readonly Regex AuthorizationPattern = new Regex(
            @"(?i)(authorization\s*[:=]\s*[""']?\s*bearer\s+)[^""'\s,;]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches optionally quoted keys such as api_key, access-token, token or secret, followed
        /// by ":" or "=", and masks the value up to a quote, whitespace, comma, semicolon or
        /// ampersand; for example, "api_key": "xyz" becomes "api_key": "***".
        /// </summary>
        private static readonly Regex NamedSecretPattern = new Regex(
            @"(?i)([""']?(?:api[_-]?key|access[_-]?token|token|secret)[""']?\s*[:=]\s*[""']?)[^""'\s,;&]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Masks secret query parameters; for example, "?key=abc&amp;x=1" becomes
        /// "?key=***&amp;x=1".
        /// </summary>
        private static readonly Regex QuerySecretPattern = new Regex(
            @"(?i)([?&](?:key|api_key|api-key|access_token|token)=)[^&\s]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static long _sequence;

        /// <summary>
        /// True only while a scope with a non-null sink is active on this async flow, which lets
        /// callers skip building diagnostic data.
        /// </summary>
        public static bool IsCaptureEnabled
        {
            get { return CurrentSink.Value != null; }
        }

        /// <summary>
        /// A null sink returns a no-op scope and leaves the current sink in place. Disposing the
        /// returned scope on the same flow restores the sink that was active before, which allows
        /// nesting.
        /// </summary>
        public static IDisposable BeginCapture(Action<ModelStreamDiagnosticEvent> sink)
        {
            if (sink == null)
            {
                return EmptyDisposable.Instance;
            }

            Action<ModelStreamDiagnosticEvent> previous = CurrentSink.Value;
            CurrentSink.Value = sink;
            return new CaptureScope(previous);
        }

        public static void Publish(
            string eventType,
            ChatTaskRequest request,
            string endpoint = null,
            int? httpStatusCode = null,
            string message = null,
            string data = null)
        {
            // Read once, so the event goes to the sink that was active when Publish was entered.
            Action<ModelStreamDiagnosticEvent> sink = CurrentSink.Value;
            if (sink == null)
            {
                return;
            }

            // A null request or config leaves the task and provider fields empty after SafeField.
            var config = request?.ModelConfig;
            var evt = new ModelStreamDiagnosticEvent
            {
                Sequence = Interlocked.Increment(ref _sequence),
                Timestamp = DateTimeOffset.Now,
                EventType = SafeField(eventType),
                TaskId = SafeField(request?.TaskId),
                ProviderName = SafeField(config?.ProviderName),
                ProviderType = SafeField(config?.ProviderType),
                Model = SafeField(config?.Model),
                Endpoint = SafeField(endpoint ?? config?.BaseUrl),
                HttpStatusCode = httpStatusCode,
                Message = SafeField(message),
                Data = SafeField(data)
            };

            try
            {
                sink(evt);
            }
            catch
            {
                // 诊断窗口异常不能中断模型流；主流程仍应可继续。
            }
        }

        /// <summary>
        /// Null or empty input returns empty. Otherwise endpoint redaction runs first, then each
        /// secret pattern replaces only the captured value with "***".
        /// </summary>
        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            string value = SensitiveLogRedactor.RedactNetworkEndpoints(text);
            value = AuthorizationPattern.Replace(value, "$1***");
            value = NamedSecretPattern.Replace(value, "$1***");
            value = QuerySecretPattern.Replace(value, "$1***");
            return value;
        }

        private static string SafeField(string value)
        {
            string safe = Sanitize(value ?? string.Empty);
            if (safe.Length <= MaxFieldLength)
            {
                return safe;
            }

            // For example, a 70000-character value becomes its first 60000 characters plus
            // "...[truncated]", 60014 characters in total.
            return safe.Substring(0, MaxFieldLength) + "...[truncated]";
        }

        private sealed class CaptureScope : IDisposable
        {
            private readonly Action<ModelStreamDiagnosticEvent> _previous;
            private bool _disposed;

            public CaptureScope(Action<ModelStreamDiagnosticEvent> previous)
            {
                _previous = previous;
            }

            /// <summary>
            /// Repeat calls return early, so a second Dispose cannot overwrite a sink installed
            /// after the first one.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                CurrentSink.Value = _previous;
                _disposed = true;
            }
        }

        /// <summary>
        /// Returned by BeginCapture for a null sink, so callers can always wrap the result in a
        /// using block.
        /// </summary>
        private sealed class EmptyDisposable : IDisposable
        {
            public static readonly EmptyDisposable Instance = new EmptyDisposable();

            public void Dispose()
            {
            }
        }
    }
}
