/*
 * Launches a bundled Python runtime to run a compiled app script, after checking that the listed
 * runtime files and folders exist and that Tcl and Tk library folders can be found. Main builds a
 * separate command line and environment for the child process, and passes the caller's arguments
 * through, quoted for the child's argument parser. A normal launch returns 0 as soon as the child
 * starts. Control-mode flags make the launcher silent, make it wait with a per-flag timeout, and
 * return the child's exit code. When --diagnostics is given and a step fails, FallbackDiagnostics
 * writes a zip of recent logs instead.
 */
using System;
using System.Diagnostics;
using static System.Environment;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class Program
{
    private const string ProductName = "MN HOTKEY";

    /// <summary>
    /// The call returns an HRESULT, where 0 means success. On success the path buffer is allocated
    /// by COM and the caller must free it, as FallbackDiagnostics does.
    /// </summary>
    [DllImport("shell32.dll", CharSet=CharSet.Unicode, PreserveSig=true)]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags,
                                                   IntPtr token, out IntPtr path);

    [STAThread]
    private static int Main(string[] args)
    {
        // This is computed before the try so that the catch block can also tell whether to
        // suppress the message box.
        bool controlMode = IsControlMode(args);
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string runtimeDir = Path.Combine(baseDir, "runtime");
            string pythonw = Path.Combine(runtimeDir,
                                          "MN_HOTKEY_Runtime.exe");
            string pth = Path.Combine(runtimeDir, "python314._pth");
            string python = Path.Combine(runtimeDir, "python314.dll");
            string lib = Path.Combine(runtimeDir, "Lib");
            string dlls = Path.Combine(runtimeDir, "DLLs");
            string pyc = Path.Combine(baseDir, "app", "MN_HOTKEY.pyc");
            string tcl = Path.Combine(runtimeDir, "tcl");
            // Each search looks under runtime\tcl for a subfolder matching the pattern that holds
            // the marker script. An empty result counts as missing in the check below.
            string tclLibrary = FindRuntimeLibrary(tcl, "tcl*", "init.tcl");
            string tkLibrary = FindRuntimeLibrary(tcl, "tk*", "tk.tcl");
            // Any missing piece stops the launch with exit code 2. With --diagnostics, the
            // fallback archive's result (0 or 1) is returned instead.
            if (!File.Exists(pythonw) || !File.Exists(pth) ||
                !File.Exists(python) || !Directory.Exists(lib) ||
                !Directory.Exists(dlls) || !File.Exists(pyc) ||
                string.IsNullOrEmpty(tclLibrary) ||
                string.IsNullOrEmpty(tkLibrary))
            {
                if (!controlMode)
                    MessageBox.Show("קבצי התוכנה חסרים או פגומים.\n" +
                                    "יש להתקין מחדש את MN HOTKEY.",
                                    ProductName, MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                return HasArgument(args, "--diagnostics") ?
                    FallbackDiagnostics("Runtime files are missing") : 2;
            }
            var info = new ProcessStartInfo();
            info.FileName = pythonw;
            info.WorkingDirectory = baseDir;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // -I isolates the interpreter from user site-packages and PYTHON* variables, -B stops
            // bytecode writes, and -X utf8 turns on UTF-8 mode. Each caller argument is appended
            // after the script path with a leading space.
            info.Arguments = "-I -B -X utf8 " + Quote(pyc) +
                             BuildArguments(args);
            // Inherited variables that could redirect the interpreter, Tcl/Tk or the tray backend
            // are cleared before the launcher sets its own values.
            info.EnvironmentVariables.Remove("PYTHONHOME");
            info.EnvironmentVariables.Remove("PYTHONPATH");
            info.EnvironmentVariables.Remove("PYTHONSTARTUP");
            info.EnvironmentVariables.Remove("TCL_LIBRARY");
            info.EnvironmentVariables.Remove("TK_LIBRARY");
            info.EnvironmentVariables.Remove("TCLLIBPATH");
            info.EnvironmentVariables.Remove("PYSTRAY_BACKEND");
            info.EnvironmentVariables["MN_HOTKEY_LAUNCHER"] =
                Process.GetCurrentProcess().MainModule.FileName;
            info.EnvironmentVariables["MN_HOTKEY_APP_DIR"] = baseDir;
            info.EnvironmentVariables["PYSTRAY_BACKEND"] = "win32";
            string windowsDir =
                GetFolderPath(SpecialFolder.Windows);
            // PATH is replaced rather than extended. The order is the runtime folder, then DLLs,
            // then System32, then the Windows folder.
            info.EnvironmentVariables["PATH"] = runtimeDir +
                Path.PathSeparator + dlls +
                Path.PathSeparator + Path.Combine(windowsDir, "System32") +
                Path.PathSeparator + windowsDir;
            info.EnvironmentVariables["TCL_LIBRARY"] = tclLibrary;
            info.EnvironmentVariables["TK_LIBRARY"] = tkLibrary;
            Process child = Process.Start(info);
            // Exit code 3 is returned when Process.Start gives back no process object.
            if (child == null) return 3;
            // Only control mode waits for the child. A normal launch has already succeeded at this
            // point.
            if (controlMode)
            {
                int timeout = ControlModeTimeout(args);
                if (!child.WaitForExit(timeout))
                {
                    // Kill can throw if the child exits between the wait and the kill. That
                    // exception is ignored, and the timeout still yields 4.
                    try { child.Kill(); child.WaitForExit(2000); }
                    catch { }
                    return 4;
                }
                // A zero exit code is returned as is. A failed diagnostic run falls back to the
                // launcher-side archive.
                if (child.ExitCode != 0 && HasArgument(args, "--diagnostics"))
                    return FallbackDiagnostics("Python diagnostic exited with code " +
                                               child.ExitCode);
                return child.ExitCode;
            }
            return 0;
        }
        catch (Exception ex)
        {
            if (!controlMode)
                MessageBox.Show("MN HOTKEY לא הצליחה להיפתח.\n\n" + ex.Message,
                                ProductName, MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            // With --diagnostics, the return value is the archive result (0 written, 1 failed)
            // instead of 1.
            return HasArgument(args, "--diagnostics") ?
                FallbackDiagnostics(ex.Message) : 1;
        }
    }

    /// <summary>
    /// Writes a zip named with a timestamp and six random hex characters. It writes to a .tmp file
    /// first and renames it only after the archive is closed, so a partial file never carries the
    /// final name. It returns 0 on success and 1 on any exception.
    /// </summary>
    private static int FallbackDiagnostics(string reason)
    {
        string tempPath = null;
        try
        {
            string mnDir = Path.Combine(GetFolderPath(SpecialFolder.Personal),
                                        "MNOTkey");
            // This is the known-folder ID passed to the shell. If the call fails or returns no
            // pointer, the UserProfile\Downloads path built below stays in use.
            var downloadsGuid =
                new Guid("374DE290-123F-4565-9164-39C4925E467B");
            IntPtr downloadsPath;
            string downloads = Path.Combine(
                GetFolderPath(SpecialFolder.UserProfile), "Downloads");
            if (SHGetKnownFolderPath(ref downloadsGuid, 0,
                                     IntPtr.Zero, out downloadsPath) == 0 &&
                downloadsPath != IntPtr.Zero)
            {
                try { downloads = Marshal.PtrToStringUni(downloadsPath); }
                finally { Marshal.FreeCoTaskMem(downloadsPath); }
            }
            Directory.CreateDirectory(downloads);
            string outputPath = Path.Combine(downloads,
                "MN_HOTKEY_Diagnostic_1.4_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" +
                Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
            tempPath = outputPath + ".tmp";
            // CreateNew throws if the .tmp name already exists, and the outer catch turns that
            // into a return of 1.
            using (var archiveStream = new FileStream(
                tempPath, FileMode.CreateNew))
            using (var archive = new System.IO.Compression.ZipArchive(
                       archiveStream,
                       System.IO.Compression.ZipArchiveMode.Create))
            {
                var report = archive.CreateEntry("FALLBACK_REPORT.txt");
                using (var writer = new StreamWriter(report.Open(),
                                                     Encoding.UTF8))
                {
                    writer.WriteLine("MN HOTKEY 1.4 Build 161\n" +
                        "Fallback diagnostics: " + reason +
                        "\nWindows: " + OSVersion +
                        "\nRuntime could not complete the full " +
                        "diagnostic. No keys sent; nothing uploaded.");
                }
                // Each entry keeps its relative name, so the zip mirrors the layout under the
                // MNOTkey folder.
                foreach (string name in new [] {
                    "logs/mn_hotkey.log", "logs/crash.log",
                    "logs/install_1.4.log", "logs/install_result_1.4.txt",
                    "runtime_status.json"
                })
                {
                    string source = Path.Combine(mnDir, name);
                    if (File.Exists(source))
                    {
                        // Missing files are skipped. A file that is locked or denied is also
                        // skipped, without failing the whole archive.
                        try
                        {
                            // ReadWrite and Delete sharing lets the file open while the app still
                            // has the log open for writing.
                            using (var sourceStream = new FileStream(
                                source, FileMode.Open,
                                FileAccess.Read,
                                FileShare.ReadWrite | FileShare.Delete))
                            {
                                // Only the last 2,097,152 bytes (2 MiB) are copied. A 5 MiB log is
                                // read from offset 3,145,728, and a smaller log from offset 0.
                                sourceStream.Seek(Math.Max(0,
                                    sourceStream.Length - 2097152),
                                    SeekOrigin.Begin);
                                using (var reader = new StreamReader(
                                    sourceStream, Encoding.UTF8))
                                using (var writer = new StreamWriter(
                                    archive.CreateEntry(name).Open(),
                                    Encoding.UTF8))
                                    writer.Write(reader.ReadToEnd().Replace(
                                        GetFolderPath(
                                            SpecialFolder.UserProfile),
                                        "%USERPROFILE%"));
                            }
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
            // The move runs after both using blocks have disposed the archive, so the zip is
            // complete when it receives its final name.
            File.Move(tempPath, outputPath);
            return 0;
        }
        catch { return 1; }
        finally
        {
            // After a successful move the .tmp file no longer exists, so this only removes what a
            // failed run left behind.
            if (tempPath != null && File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Matches whole arguments exactly, ignoring case. "--DIAGNOSTICS" matches, but
    /// "--diagnostics=1" does not.
    /// </summary>
    private static bool HasArgument(string[] args, string expected)
    {
        if (args == null) return false;
        foreach (string arg in args)
            if (string.Equals(arg, expected,
                              StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Any one of these flags suppresses message boxes and makes Main wait for the child.
    /// </summary>
    private static bool IsControlMode(string[] args)
    {
        return HasArgument(args, "--diagnostics") ||
               HasArgument(args, "--prepare-support") ||
               HasArgument(args, "--enable-startup") ||
               HasArgument(args, "--build-self-test") ||
               HasArgument(args, "--shutdown-existing");
    }

    /// <summary>
    /// Timeouts are in milliseconds and checked in this order, so --diagnostics wins when several
    /// flags are present. --build-self-test gets the 25-second default.
    /// </summary>
    private static int ControlModeTimeout(string[] args)
    {
        if (HasArgument(args, "--diagnostics")) return 60000;
        if (HasArgument(args, "--prepare-support")) return 15000;
        if (HasArgument(args, "--shutdown-existing")) return 7000;
        if (HasArgument(args, "--enable-startup")) return 15000;
        return 25000;
    }

    /// <summary>
    /// Returns the first matching subfolder that contains the marker file, in the order the file
    /// system lists them. Returns an empty string when the parent is missing or no folder
    /// qualifies.
    /// </summary>
    private static string FindRuntimeLibrary(string parent, string pattern,
                                             string marker)
    {
        if (!Directory.Exists(parent)) return string.Empty;
        foreach (string dir in Directory.GetDirectories(parent, pattern))
            if (File.Exists(Path.Combine(dir, marker))) return dir;
        return string.Empty;
    }

    /// <summary>
    /// Each argument gets a leading space, so the result can be appended directly after the quoted
    /// script path.
    /// </summary>
    private static string BuildArguments(string[] args)
    {
        if (args == null || args.Length == 0) return string.Empty;
        var builder = new StringBuilder();
        foreach (string arg in args)
        {
            builder.Append(' ');
            builder.Append(Quote(arg));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Quotes one argument so that the Microsoft C runtime parsing rules read it back unchanged. An
    /// empty or null value becomes a pair of quotes, so that it still counts as an argument.
    /// </summary>
    private static string Quote(string value)
    {
        if (value == null || value.Length == 0)
            return "\"\"";
        // Values without whitespace or quotes pass through unchanged, backslashes included.
        bool needsQuotes = value.IndexOfAny(
            new[] { ' ', '\t', '\n', '\v', '"' }) >= 0;
        if (!needsQuotes) return value;

        var builder = new StringBuilder();
        builder.Append('"');
        int backslashes = 0;
        foreach (char ch in value)
        {
            // Backslashes are counted rather than written, because their meaning depends on
            // whether a quote follows.
            if (ch == '\\') backslashes++;
            else if (ch == '"')
            {
                // Before a quote, each pending backslash is doubled and one more escapes the
                // quote. For example, a\"b becomes a\\\"b inside the quotes.
                builder.Append('\\', backslashes * 2 + 1);
                builder.Append('"');
                backslashes = 0;
            }
            else
            {
                // Backslashes that are not followed by a quote are literal, so they are written
                // once.
                if (backslashes > 0)
                {
                    builder.Append('\\', backslashes);
                    backslashes = 0;
                }
                builder.Append(ch);
            }
        }
        // Trailing backslashes are doubled so that they do not escape the closing quote. For
        // example, C:\my dir\ becomes "C:\my dir\\".
        if (backslashes > 0)
            builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }
}
