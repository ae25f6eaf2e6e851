/*
 * Runs one Python script on the sidecar process over a named pipe. It makes sure the host is
 * started, connects, writes the request as a single JSON line, and reads a single JSON line back
 * as the ExecutionResult. A connect timeout, a pipe I/O failure, an unexpectedly closed pipe, an
 * empty reply or malformed JSON each become a failed result carrying a user-facing message.
 * Cancellation is the one outcome that escapes as an exception.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Abstractions;
using ExcelAiAddin.Core.Hosting;
using Newtonsoft.Json;

namespace ExcelAiAddin.Core.Services
{
    public sealed class SidecarExecutionGateway : IExecutionGateway
    {
        private const int DefaultConnectTimeoutMs = 30000;
        private readonly PythonSidecarHost _host;

        public SidecarExecutionGateway(PythonSidecarHost host)
        {
            _host = host;
        }

        public async Task<ExecutionResult> ExecuteAsync(ExecutionRequest request, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                _host.EnsureStarted();
                using (var pipe = new NamedPipeClientStream(".", _host.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    // Connect is a blocking call, so it runs on the thread pool. The token only
                    // stops it from starting, and a connect still pending after 30000 ms throws
                    // the TimeoutException handled below.
                    await Task.Run(() => pipe.Connect(DefaultConnectTimeoutMs), cancellationToken).ConfigureAwait(false);

                    // The encoding has no BOM, so nothing precedes the JSON on the first line.
                    // AutoFlush pushes the line out before the read begins. leaveOpen lets the
                    // outer using own the pipe.
                    using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true })
                    using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true))
                    {
                        var msg = new { type = "execute", taskId = request.TaskId, code = request.PythonScript, context = request.Context };
                        await writer.WriteLineAsync(JsonConvert.SerializeObject(msg)).ConfigureAwait(false);
                        string response;
                        // ReadLineAsync takes no token, so cancellation disposes the pipe to
                        // unblock the read. The filter then turns the resulting exception into
                        // OperationCanceledException; without a cancel, exceptions fall through to
                        // the outer handlers.
                        using (cancellationToken.Register(() => pipe.Dispose()))
                        {
                            try
                            {
                                response = await reader.ReadLineAsync().ConfigureAwait(false);
                            }
                            catch (Exception) when (cancellationToken.IsCancellationRequested)
                            {
                                throw new OperationCanceledException(cancellationToken);
                            }
                        }

                        // A null line means the sidecar closed the pipe without replying.
                        if (string.IsNullOrWhiteSpace(response))
                        {
                            return new ExecutionResult { TaskId = request.TaskId, Success = false, Error = "Python 执行服务未返回任何结果。请检查 Python 进程是否正常启动。" };
                        }

                        ExecutionResult result;
                        try
                        {
                            // The reply's own TaskId is kept, not overwritten with the request's.
                            result = JsonConvert.DeserializeObject<ExecutionResult>(response);
                        }
                        catch (JsonException)
                        {
                            result = null;
                        }
                        // A JSON literal null also deserializes to null and lands in this
                        // fallback.
                        return result ?? new ExecutionResult
                        {
                            TaskId = request.TaskId,
                            Success = false,
                            Error = "Python 执行服务返回的数据格式无效，无法解析执行结果。"
                        };
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation reaches the caller instead of being reported as a
                // failed result; TaskCanceledException from Task.Run also lands here.
                throw;
            }
            catch (TimeoutException)
            {
                return new ExecutionResult { TaskId = request.TaskId, Success = false, Error = "连接 Python 执行服务超时（30 秒）。请检查 Python 是否已安装、脚本路径是否正确，以及管道服务是否可用。" };
            }
            catch (IOException ex)
            {
                return new ExecutionResult { TaskId = request.TaskId, Success = false, Error = "与 Python 执行服务通信失败：" + ex.Message };
            }
            catch (ObjectDisposedException ex)
            {
                return new ExecutionResult { TaskId = request.TaskId, Success = false, Error = "与 Python 执行服务的通信管道已意外关闭：" + ex.Message };
            }
        }
    }
}
