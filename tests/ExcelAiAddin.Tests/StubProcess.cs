using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ExcelAiAddin.Tests
{
    /// <summary>
    /// A stand-in program from stubs/ run with mono for the life of a test; it exits when its
    /// standard input closes.
    /// </summary>
    public abstract class StubProcess : IDisposable
    {
        private Process _process;

        /// <summary>The folder above the tests that holds the given path, e.g. "stubs/opener".</summary>
        internal static string RepositoryRoot(string marker)
        {
            DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, marker)))
            {
                directory = directory.Parent;
            }

            return directory?.FullName ?? throw new DirectoryNotFoundException(marker + " not found above the test folder.");
        }

        /// <summary>A project's build in the tests' own configuration: project/bin/Configuration/net48/exe.</summary>
        internal static string BuiltExe(string project, string exe)
        {
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Parent.Name;
            return Path.Combine(RepositoryRoot(project), project, "bin", configuration, "net48", exe);
        }

        /// <summary>A 127.0.0.2 port that was free a moment ago.</summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Starts the program with the arguments and --exit-on-stdin-close, and returns its
        /// "listening ..." line, or null when it ended first.
        /// </summary>
        protected string Start(string exe, string arguments)
        {
            _process?.Dispose();
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments + " --exit-on-stdin-close")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening", StringComparison.Ordinal))
            {
            }

            return line;
        }

        public virtual void Dispose()
        {
            try
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(3000))
                {
                    _process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }

            _process.Dispose();
        }
    }
}
