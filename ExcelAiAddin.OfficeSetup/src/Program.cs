/*
 * Unpacks and runs an installer that carries its own payload: a zip archive appended to this
 * executable after a fixed marker. Main copies the bytes after the last marker into a fresh temp
 * folder, extracts them, and runs install-user.ps1 through PowerShell. Two environment variables
 * tell the script where to write its log and the installed version. The result is reported in a
 * message box, and the exit code is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // A new GUID per run gives each launch its own folder, so leftovers from an earlier run
        // never collide with this extraction.
        string workDir = Path.Combine(Path.GetTempPath(), "ExcelAiAddinOfficeSetup_" + Guid.NewGuid().ToString("N"));
        // The log lives outside workDir so it survives the cleanup of that folder.
        string logPath = Path.Combine(Path.GetTempPath(), "ExcelAiAddin-Office-Install-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        string versionPath = Path.Combine(workDir, "installed-version.txt");
        try
        {
            Directory.CreateDirectory(workDir);
            string zipPath = Path.Combine(workDir, "payload.zip");
            ExtractPayloadZip(zipPath);
            ZipFile.ExtractToDirectory(zipPath, workDir);

            string script = Path.Combine(workDir, "install-user.ps1");
            if (!File.Exists(script))
            {
                throw new FileNotFoundException("The installer payload does not contain install-user.ps1.", script);
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "powershell.exe";
            // The script path is quoted so spaces in the temp path survive; -NoPause is handed to
            // the script itself.
            psi.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script) + " -NoPause";
            psi.WorkingDirectory = workDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.EnvironmentVariables["EXCEL_AI_ADDIN_INSTALL_LOG"] = logPath;
            psi.EnvironmentVariables["EXCEL_AI_ADDIN_INSTALL_VERSION_FILE"] = versionPath;

            using (Process process = Process.Start(psi))
            {
                process.WaitForExit();
                // On failure the script's own exit code is passed back, and workDir is left in
                // place.
                if (process.ExitCode != 0)
                {
                    MessageBox.Show(
                        "Excel AI 万能助手 Office Excel 版安装未完成。\r\n\r\n请关闭 Excel 后重新运行安装程序。\r\n如果仍无法安装，请联系服务人员处理。",
                        "Excel AI 万能助手 Office Excel 安装",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return process.ExitCode;
                }
            }

            // This must run before TryDeleteDirectory, because the version file sits inside
            // workDir.
            string installedVersion = ReadInstalledVersion(versionPath);
            TryDeleteDirectory(workDir);
            MessageBox.Show(
                "Excel AI 万能助手 Office Excel 版已安装完成。\r\n\r\n当前版本：" + installedVersion + "\r\n\r\n请关闭所有 Excel 窗口，然后重新打开 Excel。",
                "Excel AI 万能助手 Office Excel 安装",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            // A failure to write the log is swallowed so the error box still appears.
            try { File.WriteAllText(logPath, ex.ToString(), Encoding.UTF8); } catch { }
            MessageBox.Show(
                "Excel AI 万能助手 Office Excel 版安装程序无法继续运行。\r\n\r\n请关闭 Excel 后重新运行安装程序。\r\n如果仍无法安装，请联系服务人员处理。",
                "Excel AI 万能助手 Office Excel 安装",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string ReadInstalledVersion(string versionPath)
    {
        try
        {
            if (File.Exists(versionPath))
            {
                string value = File.ReadAllText(versionPath, Encoding.UTF8).Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch
        {
        }

        // This fixed string is returned when the file is missing, unreadable, or holds only
        // whitespace.
        return "0.0.2.260";
    }

    private static void ExtractPayloadZip(string zipPath)
    {
        string exePath = Assembly.GetExecutingAssembly().Location;
        // The whole executable is read into memory to search it.
        byte[] bytes = File.ReadAllBytes(exePath);
        int markerIndex = LastIndexOf(bytes, Marker);
        if (markerIndex < 0)
        {
            throw new InvalidOperationException("The installer payload marker was not found.");
        }

        // Everything after the marker is the zip. For example, a 1000-byte file with the marker at
        // 900 gives start 900 + 36 = 936, so 64 bytes are written.
        int start = markerIndex + Marker.Length;
        using (FileStream output = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
        {
            output.Write(bytes, start, bytes.Length - start);
        }
    }

    private static int LastIndexOf(byte[] source, byte[] pattern)
    {
        // The scan runs backward from the last offset where a full match fits. If the pattern is
        // longer than the source, the loop never runs and -1 comes back.
        for (int i = source.Length - pattern.Length; i >= 0; i--)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                if (source[i + j] != pattern[j])
                {
                    match = false;
                    break;
                }
            }
            if (match)
            {
                return i;
            }
        }
        return -1;
    }

    private static string Quote(string value)
    {
        // Embedded double quotes are backslash-escaped, so C:\a b\x.ps1 becomes "C:\a b\x.ps1".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Errors are ignored, so locked files just leave the folder behind.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The newlines on both sides make the marker a line of its own between the executable and the
    /// appended zip.
    /// </summary>
    private static readonly byte[] Marker = Encoding.UTF8.GetBytes("\n--EXCEL_AI_ADDIN_PAYLOAD_ZIP_V1--\n");
}
