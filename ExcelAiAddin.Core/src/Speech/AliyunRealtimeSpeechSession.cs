using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.Core.Speech
{
    /// <summary>
    /// One realtime transcription task over a WebSocket: JSON text frames carry the commands
    /// (StartTranscription, StopTranscription) and the service's answers, binary frames carry
    /// 16 kHz 16-bit mono PCM. The token travels in the URI. Events are raised on the
    /// synchronization context that created the session (the pane's UI thread), in order.
    /// </summary>
    public sealed class AliyunRealtimeSpeechSession : IDisposable
    {
        private const string Namespace = "SpeechTranscriber";
        private readonly Uri _uri;
        private readonly string _appKey;
        private readonly Action<AliyunSpeechSessionEvent> _onEvent;
        private readonly SynchronizationContext _context;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One task id per session, carried in every command's header.
        /// </summary>
        private readonly string _taskId = Guid.NewGuid().ToString("N");
        private readonly List<string> _sentences = new List<string>();
        /// <summary>
        /// RunContinuationsAsynchronously keeps StartAsync's and StopAsync's continuations off the
        /// receive loop's thread when it sets these results.
        /// </summary>
        private readonly TaskCompletionSource<bool> _started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<bool> _completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private Task _receiveLoop = Task.FromResult(0);
        private volatile bool _closing;
        private int _disposed;

        public AliyunRealtimeSpeechSession(string webSocketUri, string appKey, Action<AliyunSpeechSessionEvent> onEvent)
        {
            _uri = new Uri(webSocketUri);
            _appKey = appKey ?? string.Empty;
            _onEvent = onEvent;
            _context = SynchronizationContext.Current;
        }

        /// <summary>Connects and sends StartTranscription; completes at TranscriptionStarted, throws at TaskFailed.</summary>
        public async Task StartAsync()
        {
            // The connect gets ten seconds; on expiry ConnectAsync throws and no receive loop is
            // started.
            using (CancellationTokenSource timeout = new CancellationTokenSource(10000))
            {
                await _socket.ConnectAsync(_uri, timeout.Token).ConfigureAwait(false);
            }

            // The loop must be running before the command goes out, because only it completes
            // _started when TranscriptionStarted or TaskFailed arrives.
            _receiveLoop = Task.Run(ReceiveLoopAsync);
            await SendCommandAsync("StartTranscription", new JObject
            {
                ["format"] = "pcm",
                ["sample_rate"] = 16000,
                ["enable_intermediate_result"] = true,
                ["enable_punctuation_prediction"] = true
            }).ConfigureAwait(false);

            if (await Task.WhenAny(_started.Task, Task.Delay(10000)).ConfigureAwait(false) != _started.Task)
            {
                throw new TimeoutException("等待语音服务 TranscriptionStarted 超时。");
            }

            // WhenAny returns the finished task without throwing; awaiting it again rethrows the
            // TaskFailed or early-close exception.
            await _started.Task.ConfigureAwait(false);
        }

        /// <summary>Sends one chunk of PCM audio; waits for the start when it is still under way.</summary>
        public async Task SendAudioAsync(byte[] pcm)
        {
            await _started.Task.ConfigureAwait(false);
            await SendAsync(new ArraySegment<byte>(pcm ?? new byte[0]), WebSocketMessageType.Binary).ConfigureAwait(false);
        }

        /// <summary>
        /// With commitResult, sends StopTranscription and waits up to the time-out for
        /// TranscriptionCompleted, then returns the recognised sentences. Without, just closes and
        /// returns an empty text.
        /// </summary>
        public async Task<string> StopAsync(bool commitResult, int timeoutMilliseconds)
        {
            // The clock starts before StopTranscription is sent, so the send counts against the
            // same budget. A negative value becomes 0, meaning no wait at all.
            Task timeout = Task.Delay(Math.Max(0, timeoutMilliseconds));
            // StopTranscription is sent only to a task the service has confirmed as started.
            bool started = _started.Task.Status == TaskStatus.RanToCompletion;
            if (commitResult && started && _socket.State == WebSocketState.Open)
            {
                await SendCommandAsync("StopTranscription", null).ConfigureAwait(false);
                await Task.WhenAny(_completed.Task, timeout).ConfigureAwait(false);
            }

            // This is set before closing so that the exception the receive loop may get from the
            // close is not reported as an error.
            _closing = true;
            try
            {
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                {
                    // CloseOutputAsync counts as a send, so it takes the same lock as pending
                    // audio chunks.
                    await _sendLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                    }
                    finally
                    {
                        _sendLock.Release();
                    }
                }

                // This waits at most one second for the loop to see the close; the sentences are
                // read either way.
                await Task.WhenAny(_receiveLoop, Task.Delay(1000)).ConfigureAwait(false);
            }
            catch (WebSocketException)
            {
                // The service has already gone; nothing is left to close.
            }

            if (!commitResult)
            {
                return string.Empty;
            }

            // This returns whatever sentences arrived, even when TranscriptionCompleted timed out.
            return JoinSentences().Trim();
        }

        public void Dispose()
        {
            // Only the first call disposes the socket; later calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _closing = true;
                _socket.Dispose();
            }
        }

        private async Task ReceiveLoopAsync()
        {
            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    // Fragments are collected until EndOfMessage. Binary messages from the service
                    // are read and then dropped.
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            HandleMessage(Encoding.UTF8.GetString(message.ToArray()));
                        }

                        message.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_closing)
                {
                    Raise(null, null, ex.Message);
                }
            }
            finally
            {
                // TrySet does nothing if the result is already set. Otherwise it releases
                // StartAsync, any SendAudioAsync waiting on the start, and StopAsync waiting for
                // completion.
                _started.TrySetException(new WebSocketException("语音服务在开始识别前关闭了连接。"));
                _completed.TrySetResult(false);
            }
        }

        private void HandleMessage(string text)
        {
            // Text that is not JSON throws here, which ends the receive loop through its catch.
            JObject message = JObject.Parse(text);
            string name = (string)message.SelectToken("header.name") ?? string.Empty;
            string result = (string)message.SelectToken("payload.result") ?? string.Empty;
            switch (name)
            {
                case "TranscriptionStarted":
                    Raise(null, "已连接阿里云语音，正在识别...", null);
                    _started.TrySetResult(true);
                    break;
                case "TranscriptionResultChanged":
                    // The live text is the finished sentences plus the current partial one. For
                    // example, "Hello. " plus "How" gives "Hello. How".
                    Raise(JoinSentences() + result, "正在实时识别...", null);
                    break;
                case "SentenceEnd":
                    // The list is locked because StopAsync reads it from another thread through
                    // JoinSentences.
                    lock (_sentences)
                    {
                        _sentences.Add(result);
                    }

                    Raise(JoinSentences(), "识别到一句，继续说话...", null);
                    break;
                case "TranscriptionCompleted":
                    Raise(null, "语音识别完成。", null);
                    _completed.TrySetResult(true);
                    break;
                case "TaskFailed":
                    string statusText = (string)message.SelectToken("header.status_text");
                    string error = string.IsNullOrWhiteSpace(statusText) ? "语音服务返回异常。" : statusText;
                    // The event goes first, so the pane sees it before StartAsync's failure.
                    Raise(null, null, error);
                    _started.TrySetException(new InvalidOperationException("语音服务 TaskFailed: " + error));
                    _completed.TrySetResult(false);
                    break;
            }
        }

        private string JoinSentences()
        {
            lock (_sentences)
            {
                // Sentences are joined with no separator; an empty list gives an empty string.
                return string.Concat(_sentences);
            }
        }

        private Task SendCommandAsync(string name, JObject payload)
        {
            JObject command = new JObject
            {
                ["header"] = new JObject
                {
                    ["message_id"] = Guid.NewGuid().ToString("N"),
                    ["task_id"] = _taskId,
                    ["namespace"] = Namespace,
                    ["name"] = name,
                    ["appkey"] = _appKey
                }
            };
            if (payload != null)
            {
                command["payload"] = payload;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(command.ToString(Formatting.None));
            // Each command goes out as one complete text frame.
            return SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text);
        }

        private async Task SendAsync(ArraySegment<byte> data, WebSocketMessageType type)
        {
            // ClientWebSocket allows one send at a time; chunks arrive unawaited from the pane.
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _socket.SendAsync(data, type, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private void Raise(string liveText, string statusText, string errorMessage)
        {
            if (_onEvent == null)
            {
                return;
            }

            AliyunSpeechSessionEvent eventData = new AliyunSpeechSessionEvent
            {
                LiveText = liveText,
                StatusText = statusText,
                ErrorMessage = errorMessage
            };
            if (_context != null)
            {
                // Post queues the handler, so the receive loop never waits on the UI. With no
                // context, the handler runs on the receive thread.
                _context.Post(_ => _onEvent(eventData), null);
            }
            else
            {
                _onEvent(eventData);
            }
        }
    }

    public sealed class AliyunSpeechSessionEvent
    {
        public string LiveText { get; set; }
        public string StatusText { get; set; }
        public string ErrorMessage { get; set; }
    }

    public sealed class AliyunSpeechTokenInfo
    {
        public string Token { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }
    }
}
