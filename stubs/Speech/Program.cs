// Stand-in for the realtime speech-recognition WebSocket service that AliyunRealtimeSpeechSession talks
// to, and for the token endpoint the pane reads (ResolveAliyunSpeechTokenAsync). One loopback port:
//   GET|POST /token                 -> {"Token":{"Id":"<random>","ExpireTime":<unix seconds>}}
//   GET /ws/v1?token=...            -> WebSocket (RFC 6455; Mono's HttpListener cannot accept WebSockets)
//   POST /__stub/expire-tokens      -> test only: every token issued so far expires now
//   GET /__stub/stats               -> test only: {"tokensIssued":n,"connections":n}
// WebSocket protocol (JSON text frames, audio as binary frames): StartTranscription -> TranscriptionStarted;
// each audio frame with speech -> TranscriptionResultChanged; StopTranscription -> SentenceEnd, TranscriptionCompleted.
// A token it did not issue, or one that expired, gets TaskFailed. No recogniser can be had here: the text
// is computed from the audio received: the length of its samples above a plain level (silence holds no
// words) at the announced sample rate, 16-bit mono, and the number of frames holding such samples.
// Usage: [http://127.0.0.x:port/ (port 0 = any free)] [--exit-on-stdin-close]; tokens last an hour;
// prints "listening <prefix>" once ready.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.SpeechStub
{
    internal static class Program
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, DateTimeOffset> Tokens = new Dictionary<string, DateTimeOffset>();
        private const int TokenTtlSeconds = 3600;
        private static int _connections;

        private static int Main(string[] args)
        {
            string prefix = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) ?? "http://127.0.0.2:18090/";
            Uri uri = new Uri(prefix);
            IPAddress address;
            if (!IPAddress.TryParse(uri.Host, out address) || !IPAddress.IsLoopback(address))
            {
                Console.Error.WriteLine("prefix must be a loopback address: " + prefix);
                return 2;
            }

            TcpListener listener = new TcpListener(address, uri.Port);
            listener.Start();
            Console.WriteLine("listening http://" + uri.Host + ":" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            Console.Out.Flush();
            if (args.Contains("--exit-on-stdin-close"))
            {
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }

                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
            }

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    string[] lines = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = lines[0].Split(' ');
                    Dictionary<string, string> headers = lines.Skip(1)
                        .Where(l => l.IndexOf(':') > 0)
                        .GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
                    Uri url = new Uri("http://stub" + requestLine[1]);
                    string path = url.AbsolutePath.TrimEnd('/');
                    string key;
                    if (headers.TryGetValue("Sec-WebSocket-Key", out key) && path == "/ws/v1")
                    {
                        Interlocked.Increment(ref _connections);
                        string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                        WriteAscii(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                        string token = url.Query.TrimStart('?').Split('&')
                            .Where(p => p.StartsWith("token=", StringComparison.Ordinal))
                            .Select(p => Uri.UnescapeDataString(p.Substring(6)))
                            .FirstOrDefault() ?? string.Empty;
                        new TranscriberSession(stream, token).Run();
                        return;
                    }

                    string length;
                    if (headers.TryGetValue("Content-Length", out length))
                    {
                        ReadExactly(stream, int.Parse(length));
                    }

                    // Any GET or POST here gets a token, and the request body is read but ignored,
                    // with no credentials checked; Aliyun's real token service issues a token only
                    // for a request signed with an AccessKey.
                    if (path == "/token")
                    {
                        WriteJson(stream, 200, IssueToken());
                    }
                    else if (path == "/__stub/expire-tokens" && requestLine[0] == "POST")
                    {
                        lock (Sync)
                        {
                            foreach (string issued in Tokens.Keys.ToList())
                            {
                                Tokens[issued] = DateTimeOffset.UtcNow.AddSeconds(-1);
                            }

                            WriteJson(stream, 200, new JObject { ["expired"] = Tokens.Count });
                        }
                    }
                    else if (path == "/__stub/stats")
                    {
                        lock (Sync)
                        {
                            WriteJson(stream, 200, new JObject { ["tokensIssued"] = Tokens.Count, ["connections"] = _connections });
                        }
                    }
                    else
                    {
                        WriteJson(stream, 404, new JObject { ["message"] = "not found: " + path });
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException)
                {
                    // The client went away.
                }
            }
        }

        private static JObject IssueToken()
        {
            byte[] random = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }

            string id = BitConverter.ToString(random).Replace("-", string.Empty).ToLowerInvariant();
            DateTimeOffset expiresAt = DateTimeOffset.UtcNow.AddSeconds(TokenTtlSeconds);
            lock (Sync)
            {
                Tokens[id] = expiresAt;
            }

            return new JObject { ["Token"] = new JObject { ["Id"] = id, ["ExpireTime"] = expiresAt.ToUnixTimeSeconds() } };
        }

        /// <summary>Empty when the token may be used, else why it is refused.</summary>
        internal static string CheckToken(string token)
        {
            DateTimeOffset expiresAt;
            lock (Sync)
            {
                if (!Tokens.TryGetValue(token, out expiresAt))
                {
                    return "403 Forbidden: token invalid (not issued by this service)";
                }
            }

            return expiresAt <= DateTimeOffset.UtcNow ? "403 Forbidden: token expired at " + expiresAt.ToString("u") : string.Empty;
        }

        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Length > 16384)
                {
                    throw new EndOfStreamException();
                }

                head.Append((char)b);
            }

            return head.ToString();
        }

        internal static byte[] ReadExactly(Stream stream, long count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(data, read, (int)count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }

                read += n;
            }

            return data;
        }

        private static void WriteAscii(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteJson(Stream stream, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            WriteAscii(stream, "HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>One WebSocket connection: one transcription task.</summary>
    internal sealed class TranscriberSession
    {
        private readonly Stream _stream;
        private readonly string _token;
        private string _taskId = string.Empty;
        private bool _started;
        private bool _intermediate;
        private bool _punctuation;
        private int _sampleRate = 16000;
        private long _audioBytes;
        private int _audioFrames;
        private const int SpeechLevel = 500;

        public TranscriberSession(Stream stream, string token)
        {
            _stream = stream;
            _token = token;
        }

        public void Run()
        {
            MemoryStream message = new MemoryStream();
            int messageOpcode = 0;
            bool closing = false;
            while (true)
            {
                int b0 = _stream.ReadByte();
                int b1 = _stream.ReadByte();
                if (b0 < 0 || b1 < 0)
                {
                    return;
                }

                long length = b1 & 0x7F;
                if (length >= 126)
                {
                    byte[] extended = Program.ReadExactly(_stream, length == 126 ? 2 : 8);
                    length = extended.Aggregate(0L, (acc, x) => (acc << 8) | x);
                }

                byte[] mask = (b1 & 0x80) != 0 ? Program.ReadExactly(_stream, 4) : null;
                byte[] payload = Program.ReadExactly(_stream, length);
                for (int i = 0; mask != null && i < payload.Length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }

                int opcode = b0 & 0x0F;
                if (opcode == 8)
                {
                    // The client's close: answered unless this side closed first.
                    if (!closing)
                    {
                        WriteFrame(8, payload.Take(2).ToArray());
                    }

                    return;
                }

                if (opcode == 9)
                {
                    WriteFrame(10, payload);
                    continue;
                }

                if (opcode == 1 || opcode == 2)
                {
                    messageOpcode = opcode;
                }

                if (opcode > 2 || closing)
                {
                    continue;
                }

                message.Write(payload, 0, payload.Length);
                if ((b0 & 0x80) == 0)
                {
                    continue;
                }

                byte[] data = message.ToArray();
                message.SetLength(0);
                if (!(messageOpcode == 1 ? OnText(Encoding.UTF8.GetString(data)) : OnAudio(data)))
                {
                    // The task is over: close, then wait (a while) for the client's close frame.
                    WriteFrame(8, new byte[] { 0x03, 0xE8 });
                    closing = true;
                    _stream.ReadTimeout = 5000;
                }
            }
        }

        private bool OnText(string text)
        {
            JObject command = JObject.Parse(text);
            string name = (string)command.SelectToken("header.name") ?? string.Empty;
            _taskId = (string)command.SelectToken("header.task_id") ?? _taskId;
            if (name == "StartTranscription")
            {
                string refusal = Program.CheckToken(_token);
                if (refusal.Length == 0 && string.IsNullOrWhiteSpace((string)command.SelectToken("header.appkey")))
                {
                    refusal = "appkey missing";
                }

                // Only pcm is accepted here, while the real realtime recogniser also takes other
                // formats such as wav and opus.
                if (refusal.Length == 0 && !string.Equals((string)command.SelectToken("payload.format"), "pcm", StringComparison.OrdinalIgnoreCase))
                {
                    refusal = "unsupported format: only pcm";
                }

                if (refusal.Length > 0)
                {
                    return Fail(refusal);
                }

                _sampleRate = (int?)command.SelectToken("payload.sample_rate") ?? 16000;
                _intermediate = (bool?)command.SelectToken("payload.enable_intermediate_result") ?? false;
                _punctuation = (bool?)command.SelectToken("payload.enable_punctuation_prediction") ?? false;
                _started = true;
                // Status codes in this stub are plain HTTP-style values (200, 400, 403), whereas
                // the real service reports eight-digit codes such as 20000000 in header.status.
                Send("TranscriptionStarted", 200, "OK", null);
                return true;
            }

            if (name == "StopTranscription" && _started)
            {
                if (_audioBytes > 0)
                {
                    // This stub sends a single SentenceEnd, holding only index and result, and
                    // only once StopTranscription arrives; the real service sends SentenceBegin
                    // and SentenceEnd for each sentence as it detects them, and its SentenceEnd
                    // also carries timing and confidence fields.
                    Send("SentenceEnd", 200, "OK", new JObject { ["index"] = 1, ["result"] = Describe(true) });
                }

                Send("TranscriptionCompleted", 200, "OK", null);
                return false;
            }

            return Fail(_started ? "unknown command: " + name : name + " before StartTranscription");
        }

        private bool OnAudio(byte[] pcm)
        {
            if (!_started)
            {
                return Fail("audio before StartTranscription");
            }

            long heard = 0;
            for (int i = 0; i + 1 < pcm.Length; i += 2)
            {
                heard += Math.Abs((int)BitConverter.ToInt16(pcm, i)) > SpeechLevel ? 2 : 0;
            }

            _audioBytes += heard;
            _audioFrames += heard > 0 ? 1 : 0;
            if (_intermediate && heard > 0)
            {
                Send("TranscriptionResultChanged", 200, "OK", new JObject { ["index"] = 1, ["result"] = Describe(false) });
            }

            return true;
        }

        private string Describe(bool sentence)
        {
            long milliseconds = _audioBytes * 1000 / (Math.Max(1, _sampleRate) * 2);
            string text = "收到语音 " + milliseconds + " 毫秒";
            return sentence ? text + "，共 " + _audioFrames + " 段" + (_punctuation ? "。" : string.Empty) : text;
        }

        private bool Fail(string statusText)
        {
            Send("TaskFailed", statusText.StartsWith("403", StringComparison.Ordinal) ? 403 : 400, statusText, null);
            return false;
        }

        private void Send(string name, int status, string statusText, JObject payload)
        {
            JObject reply = new JObject
            {
                ["header"] = new JObject
                {
                    ["message_id"] = Guid.NewGuid().ToString("N"),
                    ["task_id"] = _taskId,
                    ["namespace"] = "SpeechTranscriber",
                    ["name"] = name,
                    ["status"] = status,
                    ["status_text"] = statusText
                },
                ["payload"] = payload ?? new JObject()
            };
            WriteFrame(1, Encoding.UTF8.GetBytes(reply.ToString(Formatting.None)));
        }

        private void WriteFrame(int opcode, byte[] payload)
        {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }

            frame.Write(payload, 0, payload.Length);
            _stream.Write(frame.ToArray(), 0, (int)frame.Length);
        }
    }
}
