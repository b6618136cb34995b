// The desktop UI's stand-in for zalviNex.exe (the real UI is a Flutter app outside this project).
// It carries the app's file version, starts zalvinex-desktop.exe beside it and relays lines both
// ways: its standard input to the owner, the owner's standard output to its own.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

internal static class DesktopUi {
    private static int Main(string[] args) {
        string home = AppDomain.CurrentDomain.BaseDirectory;
        var info = new ProcessStartInfo(Path.Combine(home, "zalvinex-desktop.exe")) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = home
        };
        // Mono's own configuration maps kernel32.dll to the runtime itself, so the kernel32 stand-in
        // beside the owner is only reached when it is preloaded.
        info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(home, "kernel32.dll");
        using (var owner = Process.Start(info)) {
            var toOwner = new StreamWriter(owner.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            new Thread(() => {
                var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                try {
                    for (string line; (line = input.ReadLine()) != null; ) toOwner.WriteLine(line);
                    toOwner.Close();
                } catch (IOException) { }
            }) { IsBackground = true }.Start();
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            for (string line; (line = owner.StandardOutput.ReadLine()) != null; ) output.WriteLine(line);
            owner.WaitForExit();
            return owner.ExitCode;
        }
    }
}
