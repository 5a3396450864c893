/*
 * Starts the launcher by walking up from the executable's folder to the directory that holds
 * tools/Start-Baseline.ps1. It then does one of three things: runs a console-only prepare or play
 * command, lays out every page once as a UI check, or opens the Launcher window. The window and
 * the UI check use settings kept in launcher.json under local application data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Windows;

namespace MonadoNext {
internal static class Program {
    internal static readonly string ReleaseVersion = typeof(Program).Assembly.GetName().Version.ToString(3);
    [STAThread]
    public static int Main(string[] args) {
        try {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (directory != null && !File.Exists(Path.Combine(directory.FullName, "tools", "Start-Baseline.ps1"))) directory = directory.Parent;
            if (directory == null) throw new InvalidOperationException("The Monado Next tools folder is missing.");
            string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Monado Next", "launcher.json");
            // An empty state path makes Runtime start from default settings, so these commands
            // never read the saved launcher settings.
            if (args.Contains("--prepare") || args.Contains("--play")) return ManagedLaunch(new Runtime(directory.FullName, ""), args);
            var runtime = new Runtime(directory.FullName, state);
            int installIndex = Array.IndexOf(args, "--install");
            if (installIndex >= 0 && installIndex + 1 < args.Length) runtime.Options.Install = Path.GetFullPath(args[installIndex + 1]);
            if (args.Contains("--verify-ui")) return Verify(runtime);
            var app = new Application();
            app.Run(new Launcher(runtime));
            return 0;
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "Monado Next", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    private static int ManagedLaunch(Runtime runtime, string[] args) {
        try {
            // Both "--data=" and "--game=" are seven characters long, so Substring(7) keeps only
            // the value, and the first occurrence wins.
            string install = args.Where(a => a.StartsWith("--data=")).Select(a => a.Substring(7)).FirstOrDefault();
            if (String.IsNullOrWhiteSpace(install)) throw new ArgumentException("Pass --data=<game installation folder>.");
            runtime.Options.Install = Path.GetFullPath(install);
            if (args.Contains("--prepare")) {
                string game = args.Where(a => a.StartsWith("--game=")).Select(a => a.Substring(7)).FirstOrDefault();
                if (String.IsNullOrWhiteSpace(game)) throw new ArgumentException("Pass --game=<NUP file>.");
                var extra = new List<string> { "-InstallDirectory", runtime.Options.Install, "-Nup", game };
                if (!args.Contains("--dlss")) extra.Add("-NoStreamline");
                // GetResult blocks and rethrows the script's failure, whose message is the
                // script's combined output, so that output reaches standard error with exit code
                // 1.
                runtime.PowerShell("Build-Game.ps1", Console.WriteLine, extra.ToArray()).GetAwaiter().GetResult();
            } else {
                runtime.PowerShell("Start-Baseline.ps1", Console.WriteLine, "-InstallDirectory", runtime.Options.Install, "-Vanilla", "-WaitForExit").GetAwaiter().GetResult();
            }
            return 0;
        } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }

    private static int Verify(Runtime runtime) {
        var window = new Launcher(runtime);
        // Shows each of six pages and forces a layout pass at a fixed 1080 by 740 size; any layout
        // exception reaches Main's handler, which exits with 1.
        for (int i = 0; i < 6; i++) {
            window.ShowPage(i);
            window.Measure(new Size(1080, 740));
            window.Arrange(new Rect(0, 0, 1080, 740));
        }
        window.Close();
        return 0;
    }
}
}
