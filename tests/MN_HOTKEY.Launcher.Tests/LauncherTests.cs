using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

public class LauncherTests : IDisposable
{
    // The launcher's build folder, where the stand-ins of stubs/ lie beside it.
    // It ends with a separator, as the launcher's own base folder does.
    private static readonly string LauncherDir =
        AppDomain.CurrentDomain.BaseDirectory.Replace(
            Path.Combine("tests", "MN_HOTKEY.Launcher.Tests"),
            Path.Combine("src", "Apps", "MN_HOTKEY.Launcher"))
        .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    private static readonly string Launcher =
        Path.Combine(LauncherDir, "MN_HOTKEY.Launcher.exe");

    /// <summary>
    /// A GUID names the folder, so runs side by side never share a home.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(),
                                                Guid.NewGuid().ToString("N"));
    private string Log
    {
        get { return Path.Combine(home, "MNOTkey", "logs", "mn_hotkey.log"); }
    }

    public LauncherTests() { Directory.CreateDirectory(home); }

    public void Dispose() { Directory.Delete(home, true); }

    [Fact]
    public void StartReturnsAtOnceAndHandsTheRuntimeACleanEnvironment()
    {
        // The command line carries three arguments: one with a space, one with an escaped quote,
        // and one empty. The expected log keeps each intact as [a b] [c"d] [], and
        // PYTHONPATH=elsewhere must arrive empty.
        Assert.Equal(0, Run(Launcher, "\"a b\" \"c\\\"d\" \"\"",
                            "MN_HOTKEY_STUB_SLEEP", "3000",
                            "PYTHONPATH", "elsewhere"));
        Assert.False(File.Exists(Log));
        // This polls up to 150 times at 100 ms, about 15 s, stopping as soon as the log holds
        // something.
        for (int i = 0; i < 150 &&
             (!File.Exists(Log) || new FileInfo(Log).Length == 0); i++)
            Thread.Sleep(100);
        string tcl = Path.Combine(LauncherDir, "runtime", "tcl");
        // LauncherDir ends with a separator, so MN_HOTKEY_APP_DIR must match it with that trailing
        // separator.
        Assert.EndsWith("[a b] [c\"d] [] MN_HOTKEY_APP_DIR=" + LauncherDir +
                        " PYSTRAY_BACKEND=win32 TCL_LIBRARY=" +
                        Path.Combine(tcl, "tcl8.6") + " TK_LIBRARY=" +
                        Path.Combine(tcl, "tk8.6") + " PYTHONPATH=",
                        File.ReadAllText(Log).TrimEnd());
    }

    [Fact]
    public void ControlCommandReturnsTheRuntimesExitCode()
    {
        Assert.Equal(3, Run(Launcher, "--build-self-test",
                            "MN_HOTKEY_STUB_EXIT", "3"));
        Assert.Contains("[--build-self-test]", File.ReadAllText(Log));
    }

    [Fact]
    public void ControlCommandPastItsTimeEndsTheRuntimeAndReturns4()
    {
        Assert.Equal(4, Run(Launcher, "--shutdown-existing",
                            "MN_HOTKEY_STUB_SLEEP", "10000"));
        // The test expects no log after a further 5 s wait, as a sign the runtime was ended before
        // it could write.
        Thread.Sleep(5000);
        Assert.False(File.Exists(Log));
    }

    [Fact]
    public void BrokenInstallInControlModeReturns2WithoutAMessageBox()
    {
        Assert.Equal(2, Run(BrokenInstall(), "--enable-startup"));
        Assert.False(File.Exists(Log));
    }

    [Fact]
    public void DiagnosticsWithoutRuntimeZipsTheLogsToDownloads()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Log));
        // The home path in the log must come back in the zip as %USERPROFILE%.
        File.WriteAllText(Log, "opened " + home + "/notes.txt\n");
        Assert.Equal(0, Run(BrokenInstall(), "--diagnostics"));
        // Run removes XDG_DOWNLOAD_DIR, so the zip is expected in the Downloads folder under home.
        var zip = ReadZip(Path.Combine(home, "Downloads"));
        Assert.Contains("Fallback diagnostics: Runtime files are missing",
                        zip["FALLBACK_REPORT.txt"]);
        Assert.Contains("opened %USERPROFILE%/notes.txt",
                        zip["logs/mn_hotkey.log"]);
    }

    [Fact]
    public void DiagnosticsWhenTheRuntimeFailsZipsToTheDownloadsFolder()
    {
        string downloads = Path.Combine(home, "elsewhere");
        Assert.Equal(0, Run(Launcher, "--diagnostics",
                            "MN_HOTKEY_STUB_EXIT", "3",
                            "XDG_DOWNLOAD_DIR", downloads));
        Assert.Contains("Python diagnostic exited with code 3",
                        ReadZip(downloads)["FALLBACK_REPORT.txt"]);
    }

    private int Run(string launcher, string arguments,
                    params string[] variables)
    {
        var info = new ProcessStartInfo(launcher, arguments);
        info.UseShellExecute = false;
        info.EnvironmentVariables["HOME"] = home;
        // DISPLAY and XDG_DOWNLOAD_DIR are dropped so the host's values can't steer the launcher,
        // and each test sets only what it names.
        info.EnvironmentVariables.Remove("DISPLAY");
        info.EnvironmentVariables.Remove("XDG_DOWNLOAD_DIR");
        // Variables come as name and value pairs, so an odd count throws when the last value is
        // read.
        for (int i = 0; i < variables.Length; i += 2)
            info.EnvironmentVariables[variables[i]] = variables[i + 1];
        using (var process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    // The launcher and the shell32 stand-in alone, with no runtime beside them.
    private string BrokenInstall()
    {
        string dir = Path.Combine(home, "broken");
        Directory.CreateDirectory(dir);
        // File.Copy here does not overwrite, so BrokenInstall can be called once per test.
        File.Copy(Launcher, Path.Combine(dir, "MN_HOTKEY.Launcher.exe"));
        File.Copy(Path.Combine(LauncherDir, "libshell32.so"),
                  Path.Combine(dir, "libshell32.so"));
        return Path.Combine(dir, "MN_HOTKEY.Launcher.exe");
    }

    // The one file the folder holds, a zip, with its entries read as text.
    private static Dictionary<string, string> ReadZip(string folder)
    {
        var entries = new Dictionary<string, string>();
        // Assert.Single fails unless the folder holds exactly one file.
        using (var archive = new ZipArchive(
                   File.OpenRead(Assert.Single(Directory.GetFiles(folder)))))
            foreach (var entry in archive.Entries)
                using (var reader = new StreamReader(entry.Open()))
                    entries[entry.FullName] = reader.ReadToEnd();
        return entries;
    }
}
