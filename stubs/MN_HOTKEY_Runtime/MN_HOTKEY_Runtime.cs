// Stand-in for runtime/MN_HOTKEY_Runtime.exe, the embedded Windows Python that runs
// app/MN_HOTKEY.pyc. It runs no app: it logs how the launcher started it and exits.
// MN_HOTKEY_STUB_SLEEP (milliseconds) and MN_HOTKEY_STUB_EXIT are for a test's own call.
using System;
using System.IO;
using System.Text;
using System.Threading;
using static System.Environment;

internal static class Program
{
    private static int Main(string[] args)
    {
        Thread.Sleep(NumberVariable("MN_HOTKEY_STUB_SLEEP"));
        string logs = Path.Combine(GetFolderPath(SpecialFolder.Personal),
                                   "MNOTkey", "logs");
        Directory.CreateDirectory(logs);
        var line = new StringBuilder();
        foreach (string arg in args)
            line.Append("[" + arg + "] ");
        foreach (string name in new[] {
            "MN_HOTKEY_APP_DIR", "PYSTRAY_BACKEND", "TCL_LIBRARY",
            "TK_LIBRARY", "PYTHONPATH"
        })
            line.Append(name + "=" + GetEnvironmentVariable(name) + " ");
        File.AppendAllText(Path.Combine(logs, "mn_hotkey.log"),
                           line.ToString().TrimEnd() + NewLine);
        return NumberVariable("MN_HOTKEY_STUB_EXIT");
    }

    private static int NumberVariable(string name)
    {
        string value = GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? 0 : int.Parse(value);
    }
}
