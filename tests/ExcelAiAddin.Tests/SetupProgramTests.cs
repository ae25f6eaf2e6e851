/*
 * Runs the built setup program under mono on an X display and checks what it installs, shows and
 * logs. RunSetup points TMPDIR, LOCALAPPDATA and REG_STUB_FILE into a per-test folder, copies the
 * message box's text with xdotool and xclip, and closes the box. It then collects the exit code,
 * the shown text and the log files. One test checks a normal install against the installed
 * add-in's version and the registry lines. The other cuts the payload off the built program, and
 * blocks the install folder, to force the two failure exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ExcelAiAddin.Tests
{
    /// <summary>
    /// Runs the built setup program (ExcelAiAddin.OfficeSetup) under Mono on the display of xvfb-run. Needs on PATH:
    /// powershell.exe and reg.exe (ExcelAiAddin.OfficeSetup/setup-tools.sh), mono, xdotool and xclip.
    /// </summary>
    public class SetupProgramTests
    {
        /// <summary>
        /// Marks where the payload zip follows the setup program; cutting the file at its last
        /// occurrence leaves the program without a payload.
        /// </summary>
        private static readonly byte[] Marker = Encoding.UTF8.GetBytes("\n--EXCEL_AI_ADDIN_PAYLOAD_ZIP_V1--\n");

        [Fact]
        public void BuiltSetupInstallsTheAddinAndShowsItsVersion()
        {
            string dir = NewTempDir();
            SetupRun run = RunSetup(SetupExe(), dir);

            string installed = Path.Combine(dir, "local", "ExcelAiAddin", "Addin", "ExcelAiAddin.Vsto.dll");
            Assert.True(run.ExitCode == 0, "exit " + run.ExitCode + ", shown: " + run.Shown + ", log: " + run.Log);
            Assert.True(File.Exists(installed), "not installed: " + installed);
            // The expected version is read from the installed assembly's metadata, so the test
            // does not depend on a fixed number.
            string version = AssemblyName.GetAssemblyName(installed).Version.ToString();
            Assert.Contains("当前版本：" + version, run.Shown);
            Assert.Contains("Installed version " + version, run.Log);
            string reg = File.ReadAllText(Path.Combine(dir, "reg.txt"));
            // The registry file holds one line per value: key, value name, type and data,
            // separated by tabs.
            Assert.Contains("HKCU\\Software\\Microsoft\\Office\\Excel\\Addins\\ExcelAiAddin.Vsto\tLoadBehavior\tREG_DWORD\t3", reg);
            Assert.Contains("\tManifest\tREG_SZ\tfile:///", reg);
        }

        [Fact]
        public void SetupWithoutPayloadOrWithFailingScriptReportsTheFailure()
        {
            // The built setup cut at its last marker carries no payload.
            byte[] bytes = File.ReadAllBytes(SetupExe());
            int cut = LastIndexOf(bytes, Marker);
            Assert.True(cut > 0, "the built setup carries no payload");
            string dir = NewTempDir();
            string bare = Path.Combine(dir, "bare-setup.exe");
            File.WriteAllBytes(bare, bytes.Take(cut).ToArray());
            SetupRun bareRun = RunSetup(bare, dir);
            Assert.Equal(1, bareRun.ExitCode);
            Assert.Contains("The installer payload marker was not found.", bareRun.Log);
            Assert.Contains("安装程序无法继续运行", bareRun.Shown);

            // A file where the install folder's parent should be makes the script fail (exit 2).
            dir = NewTempDir();
            // A plain file named local sits where LOCALAPPDATA should be a folder, so the install
            // cannot create its folders under it.
            File.WriteAllText(Path.Combine(dir, "local"), "");
            SetupRun failed = RunSetup(SetupExe(), dir);
            Assert.Equal(2, failed.ExitCode);
            Assert.Contains("Install failed", failed.Log);
            Assert.Contains("安装未完成", failed.Shown);
            // No registry values are written when the install fails.
            Assert.False(File.Exists(Path.Combine(dir, "reg.txt")));
        }

        private sealed class SetupRun
        {
            public int ExitCode;
            public string Shown;
            public string Log;
        }

        private static SetupRun RunSetup(string exe, string dir)
        {
            foreach (string tool in new[] { "mono", "powershell.exe", "reg.exe", "xdotool", "xclip" })
            {
                Assert.True(OnPath(tool), tool + " is not on PATH: export PATH=\"$(bash ExcelAiAddin.OfficeSetup/setup-tools.sh):$PATH\" and apt-get install mono-devel xdotool xclip");
            }
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "no X display: run the tests under xvfb-run -a");

            // The setup writes its log to TMPDIR; the script installs under LOCALAPPDATA.
            string tmp = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["TMPDIR"] = tmp;
            psi.EnvironmentVariables["LOCALAPPDATA"] = Path.Combine(dir, "local");
            psi.EnvironmentVariables["REG_STUB_FILE"] = Path.Combine(dir, "reg.txt");
            using (Process setup = Process.Start(psi))
            {
                try
                {
                    // Mono's message box copies its text on Ctrl+C; Return presses its OK button.
                    string window = Tool("xdotool", "search --sync --onlyvisible --name \"Office Excel\"").Split('\n')[0];
                    string shown = "";
                    // Copying is retried up to 50 times, 200 ms apart (about ten seconds), until
                    // the clipboard holds text.
                    for (int i = 0; i < 50 && shown.Length == 0; i++)
                    {
                        Tool("xdotool", "key --window " + window + " ctrl+c");
                        Thread.Sleep(200);
                        shown = Tool("xclip", "-o -selection clipboard");
                    }
                    Tool("xdotool", "key --window " + window + " Return");
                    Assert.True(setup.WaitForExit(30000), "the setup did not close");
                    string log = string.Concat(Directory.GetFiles(tmp, "*.log").Select(File.ReadAllText));
                    return new SetupRun { ExitCode = setup.ExitCode, Shown = shown, Log = log };
                }
                finally
                {
                    // This is also reached when an assertion fails, so a hung setup is killed
                    // rather than left running.
                    if (!setup.HasExited)
                    {
                        setup.Kill();
                    }
                }
            }
        }

        private static string SetupExe()
        {
            string exe = StubProcess.BuiltExe("ExcelAiAddin.OfficeSetup", "ExcelAiAddin.OfficeSetup.exe");
            Assert.True(File.Exists(exe), "build ExcelAiAddin.OfficeSetup first: " + exe);
            return exe;
        }

        private static string Tool(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process tool = Process.Start(psi))
            {
                // Output is read asynchronously before waiting, so a tool that fills its pipe
                // cannot stall WaitForExit. After 60 seconds the tool is killed and the call
                // throws.
                Task<string> output = tool.StandardOutput.ReadToEndAsync();
                if (!tool.WaitForExit(60000))
                {
                    tool.Kill();
                    throw new TimeoutException(file + " " + args);
                }
                return output.Result.Trim();
            }
        }

        private static bool OnPath(string file)
        {
            // PATH is split on colons as on Unix, empty entries are skipped, and only an exact
            // file-name match counts.
            return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => d.Length > 0 && File.Exists(Path.Combine(d, file)));
        }

        private static string NewTempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Scans backwards from the last offset where the pattern fits, so the first match found is
        /// the last one. Returns -1 when the pattern is absent or longer than the source.
        /// </summary>
        private static int LastIndexOf(byte[] source, byte[] pattern)
        {
            int i = source.Length - pattern.Length;
            while (i >= 0)
            {
                int j = 0;
                while (j < pattern.Length && source[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
                i--;
            }
            return -1;
        }
    }
}
