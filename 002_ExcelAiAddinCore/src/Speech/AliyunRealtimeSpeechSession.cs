using System;
using System.Threading.Tasks;

namespace ExcelAiAddin.Core.Speech
{
    // Skeleton; the real WebSocket client is being written (issue 9).
    public sealed class AliyunRealtimeSpeechSession : IDisposable
    {
        public AliyunRealtimeSpeechSession(string webSocketUri, string appKey, Action<AliyunSpeechSessionEvent> onEvent)
        {
        }

        public Task StartAsync()
        {
            return Task.FromResult(0);
        }

        public Task SendAudioAsync(byte[] pcm)
        {
            return Task.FromResult(0);
        }

        public Task<string> StopAsync(bool commitResult, int timeoutMilliseconds)
        {
            return Task.FromResult(string.Empty);
        }

        public void Dispose()
        {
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
