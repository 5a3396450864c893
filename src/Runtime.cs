/*
 * Provides the launcher's back end: persisted settings, an INI editor, graphics presets, file
 * helpers, a setup progress model and Runtime. Runtime locates the game installation, runs the
 * bundled PowerShell and Python tools as hidden child processes, and reads the game log and the
 * setup status file. ReadBuildStatus returns the dictionary shape that SetupProgress.Observe
 * consumes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading.Tasks;
using System;
using System.Text;
using System.Web.Script.Serialization;

namespace MonadoNext {

/// <summary>
/// Serialized as launcher.json by Runtime.Save; the constructor's defaults remain for any property
/// absent from that JSON.
/// </summary>
internal sealed class Settings {
    public string Install { get; set; }
    public string Dump { get; set; }
    public string Profile { get; set; }
    public bool AutoBackup { get; set; }
    public bool DownloadDlss { get; set; }
    public Settings() { Install = ""; Dump = ""; Profile = "Vanilla"; AutoBackup = true; DownloadDlss = false; }
}

/// <summary>
/// Line-preserving INI editor that keeps comments and unknown keys as they are and edits only
/// matching key lines, so Save writes everything else back unchanged.
/// </summary>
internal sealed class Ini {
    private readonly string path;
    private readonly List<string> lines;
    public Ini(string path) { this.path = path; lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>(); }
    private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Collects the indexes of every line in the named section whose key matches, ignoring case;
    /// each header line switches the current section, and lines before any header belong to none.
    /// </summary>
    private List<int> Entries(string section, string key) {
        var found = new List<int>(); bool current = false;
        for (int i = 0; i < lines.Count; i++) {
            string t = lines[i].Trim();
            if (t.StartsWith("[") && t.EndsWith("]")) current = Same(t.Trim('[', ']'), section);
            int index = t.IndexOf('=');
            if (current && index >= 0 && Same(t.Substring(0, index).Trim(), key)) found.Add(i);
        }
        return found;
    }
    public string Get(string section, string key, string fallback) {
        var found = Entries(section, key); if (found.Count == 0) return fallback;
        // Uses the last duplicate and strips any inline comment, so "Width = 1920 ; native" yields
        // "1920".
        string line = lines[found[found.Count - 1]]; string value = line.Substring(line.IndexOf('=') + 1);
        int comment = value.IndexOfAny(new[] { ';', '#' }); return (comment < 0 ? value : value.Substring(0, comment)).Trim();
    }
    public void Set(string section, string key, string value) {
        var found = Entries(section, key);
        // Removing from the back keeps the earlier indexes valid; a null value stops here, which
        // deletes the key.
        for (int i = found.Count - 1; i >= 0; i--) lines.RemoveAt(found[i]);
        if (value == null) return;
        // The new line goes right after the last matching header and so becomes the first key of
        // that section; a missing section is appended after a blank line.
        int insert = lines.FindLastIndex(line => Same(line.Trim(), "[" + section + "]"));
        if (insert < 0) {
            lines.Add("");
            lines.Add("[" + section + "]");
            insert = lines.Count - 1;
        }
        lines.Insert(insert + 1, key + " = " + value);
    }
    public void Save() { LocalFiles.Write(path, string.Join(Environment.NewLine, lines) + Environment.NewLine); }
}

/// <summary>
/// One row of the embedded MonadoNext.GraphicsPresets resource, holding tab-separated name, width,
/// height, filter and detail fields.
/// </summary>
internal sealed class GraphicsPreset {
    public readonly string Name, Resolution, Filter, Detail, Height;
    private GraphicsPreset(string[] fields) {
        Name = fields[0]; Height = fields[2]; Resolution = fields[1] + "x" + Height;
        Filter = fields[3]; Detail = fields[4];
    }
    public static GraphicsPreset[] Load() {
        var presets = new List<GraphicsPreset>();
        using (var reader = new StreamReader(typeof(GraphicsPreset).Assembly.GetManifestResourceStream("MonadoNext.GraphicsPresets")))
        for (string line; (line = reader.ReadLine()) != null; ) {
            if (string.IsNullOrWhiteSpace(line)) continue;
            string[] fields = line.Split('\t');
            // Blank lines are skipped, but any other line without exactly five fields makes the
            // whole load fail.
            if (fields.Length != 5) throw new InvalidDataException("Invalid graphics preset.");
            presets.Add(new GraphicsPreset(fields));
        }
        return presets.ToArray();
    }
}

internal static class LocalFiles {
    /// <summary>
    /// Writes UTF-8 without a byte-order mark to a uniquely named temporary file beside the target.
    /// It then swaps that file in with File.Replace, or moves it into place when no target exists
    /// yet. The finally block removes the temporary file if either step failed.
    /// </summary>
    public static void Write(string path, string contents) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporary, contents, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Returns the last count bytes as text, or "" for a missing file; the sharing flags allow
    /// reading a log another process still has open, and the text may start mid-line.
    /// </summary>
    public static string Tail(string path, int count) {
        if (!File.Exists(path)) return "";
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
            stream.Seek(Math.Max(0L, stream.Length - count), SeekOrigin.Begin);
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
    }
    public static string[] Folders(string root) {
        if (!Directory.Exists(root)) return new string[0];
        // Skips reparse points such as junctions and names starting with a dot, and returns sorted
        // bare folder names.
        return Directory.GetDirectories(root)
            .Where(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            .Select(path => Path.GetFileName(path))
            .Where(name => !name.StartsWith("."))
            .OrderBy(name => name)
            .ToArray();
    }
    public static bool ValidName(string name) {
        // Names must be ordinary Windows folder names, not paths, shortcuts, or hidden metadata.
        return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9 _.-]{0,63}$")
            && !name.EndsWith(".") && !name.EndsWith(" ")
            && !Regex.IsMatch(name.Split('.')[0].TrimEnd(), "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.IgnoreCase);
    }
}

internal sealed class SetupProgress {
    /// <summary>
    /// Steps and Activities are parallel arrays: a status "step" value is looked up in Steps, and
    /// its index picks both the label and the weight.
    /// </summary>
    private static readonly string[] Steps = { "tools", "doctor", "ingest", "lift", "link", "streamline", "done" };
    private static readonly string[] Activities = { "Preparing the build tools", "Checking system requirements", "Extracting game files", "Preparing the game code", "Compiling the Windows game", "Installing NVIDIA DLSS", "Finishing setup" };
    /// <summary>
    /// Relative cost of each step, summing to 435, or to 403 once the DLSS step is zeroed; each
    /// instance owns its own array, so zeroing one never affects another.
    /// </summary>
    private readonly int[] weights = { 12, 2, 54, 16, 315, 32, 4 };
    private double fraction;
    private DateTimeOffset? estimatedFinish;
    public readonly DateTime StartedAt = DateTime.UtcNow;
    public bool HasStatus { get; private set; }
    public string Activity { get; private set; }
    public int Percent { get { return Math.Min(99, (int)(fraction * 100)); } }

    public SetupProgress(bool downloadDlss) {
        if (!downloadDlss) weights[5] = 0;
        Activity = "Checking your NUP and preparing setup";
    }

    public void Observe(Dictionary<string, object> status) {
        if (status == null) return;
        object stateValue;
        if (!status.TryGetValue("state", out stateValue)) return;
        // A done state pins progress at 0.99 and clears the estimate, so TimeRemaining reports
        // "Almost done".
        if (Equals(stateValue, "done")) {
            HasStatus = true;
            Activity = "Finishing setup";
            fraction = 0.99;
            estimatedFinish = null;
            return;
        }
        object stepValue;
        if (!Equals(stateValue, "running") || !status.TryGetValue("step", out stepValue)) return;
        int step = Array.IndexOf(Steps, stepValue as string);
        if (step < 0) return;
        HasStatus = true;
        double stepFraction = 0;
        object progressValue;
        Dictionary<string, object> progress = status.TryGetValue("progress", out progressValue) ? progressValue as Dictionary<string, object> : null;
        object percentValue;
        double percent;
        // Percent may arrive as a JSON number or string; values that are unparsable or outside 0
        // to 100 count as the start of the step.
        if (progress != null && progress.TryGetValue("percent", out percentValue) && double.TryParse(Convert.ToString(percentValue, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out percent) && percent >= 0 && percent <= 100) stepFraction = percent / 100;
        Activity = Activities[step];
        if (Steps[step] == "link") {
            if (stepFraction == 1) Activity = "Finishing the Windows executable";
            // A link report of 100 switches the label but counts as only 95 percent of that step's
            // weight.
            stepFraction *= 0.95;
        }
        // For example, link at 50 percent gives (84 + 315 × 0.475) / 435 ≈ 0.537, shown as 53.
        double overall = (weights.Take(step).Sum() + weights[step] * stepFraction) / weights.Sum();
        // Progress only moves forward; a lower or repeated reading changes nothing, including the
        // estimate.
        if (overall <= fraction) return;
        fraction = overall;
        object startedValue, updatedValue; DateTimeOffset started, updated;
        // Extrapolates linearly once past 12 percent and with at least 8 seconds elapsed: 60
        // seconds elapsed at 0.25 predicts 180 more seconds after updated_at.
        if (fraction >= 0.12 && status.TryGetValue("started_at", out startedValue) && status.TryGetValue("updated_at", out updatedValue) && DateTimeOffset.TryParse(startedValue as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out started) && DateTimeOffset.TryParse(updatedValue as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out updated)) {
            TimeSpan elapsed = updated - started;
            if (elapsed.TotalSeconds >= 8) estimatedFinish = updated.AddSeconds(elapsed.TotalSeconds * (1 - fraction) / fraction);
        }
    }

    public string TimeRemaining(DateTimeOffset now) {
        if (Percent == 99) return "Almost done";
        if (estimatedFinish == null || estimatedFinish.Value <= now) return "Estimating time remaining…";
        TimeSpan remaining = estimatedFinish.Value - now;
        if (remaining.TotalMinutes < 1) return "Less than a minute left";
        if (remaining.TotalMinutes < 2) return "About 1 minute left";
        // Rounds to whole minutes, so 2.6 minutes reads "About 3 minutes left".
        return string.Format(CultureInfo.CurrentCulture, "About {0:0} minutes left", remaining.TotalMinutes);
    }
}

internal sealed class Runtime {
    /// <summary>
    /// Root is the folder holding tools; when StateFile is empty, settings start at their defaults.
    /// </summary>
    public readonly string Root, StateFile;
    public Settings Options;
    /// <summary>
    /// Captures the mean and maximum frame times in microseconds and the count of frames over 100
    /// ms from the log's present summary line.
    /// </summary>
    private static readonly Regex Present = new Regex("last 600 presents: frame (\\d+) us \\(max (\\d+), (\\d+) over 100 ms\\)");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public Runtime(string root, string stateFile) {
        Root = root;
        StateFile = stateFile;
        // A JSON literal null deserializes to null, which the next line replaces with defaults.
        Options = File.Exists(StateFile) ? Json.Deserialize<Settings>(File.ReadAllText(StateFile)) : new Settings();
        if (Options == null) Options = new Settings();
    }
    public void Save() { LocalFiles.Write(StateFile, Json.Serialize(Options)); }
    public string RunPath(params string[] parts) { return Path.Combine(Options.Install, Path.Combine(parts)); }
    public string DataPath(params string[] parts) { return RunPath("monado-data", Path.Combine(parts)); }
    public bool Ready { get { return !String.IsNullOrWhiteSpace(Options.Install) && File.Exists(RunPath("xcde.exe")) && File.Exists(RunPath("launch.env")) && File.Exists(RunPath("xc2_rt.dll")); } }

    public bool Running {
        get {
            if (!Ready) return false;
            foreach (var process in Process.GetProcessesByName("xcde")) {
                // Each Process is disposed; processes whose main module can't be read, because of
                // access rights or an exit mid-loop, are skipped.
                using (process) try {
                    // Compare the actual executable identity, not just the display name.
                    if (String.Equals(process.MainModule.FileName, RunPath("xcde.exe"), StringComparison.OrdinalIgnoreCase)) return true;
                } catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { }
            }
            return false;
        }
    }

    public string Metrics() {
        // Only the last 512 KiB of the log are scanned, and the newest summary wins.
        string tail = LocalFiles.Tail(RunPath("user", "log", "eden_log.txt"), 512 * 1024);
        MatchCollection matches = Present.Matches(tail);
        if (matches.Count == 0) return "Waiting for the first 600 Vulkan presents.";
        Match last = matches[matches.Count - 1];
        double mean = double.Parse(last.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0;
        double peak = double.Parse(last.Groups[2].Value, CultureInfo.InvariantCulture) / 1000.0;
        string scope = Running ? "Latest renderer sample" : "Last session";
        // Microseconds become milliseconds, so "frame 16667 us" gives a 16.67 ms mean and 60.0
        // FPS; Math.Max avoids dividing by zero when the mean is zero.
        return String.Format(CultureInfo.InvariantCulture, "{0}  ·  {1:0.0} FPS  ·  {2:0.00} ms mean  ·  {3:0.0} ms peak  ·  {4} over 100 ms", scope, 1000.0 / Math.Max(0.001, mean), mean, peak, last.Groups[3].Value);
    }

    public string ProfileMods { get { return DataPath("profiles", Options.Profile, "mods"); } }

    /// <summary>
    /// Returns null when no install is set, when the file is older than startedAt (which ignores a
    /// previous run's status and a missing file), or when it can't yet be read or parsed; other
    /// exceptions propagate.
    /// </summary>
    public Dictionary<string, object> ReadBuildStatus(DateTime startedAt) {
        if (String.IsNullOrWhiteSpace(Options.Install)) return null;
        string statusFile = RunPath("setup", "status.json");
        try {
            if (File.GetLastWriteTimeUtc(statusFile) < startedAt) return null;
            return Json.Deserialize<Dictionary<string, object>>(LocalFiles.Tail(statusFile, 32 * 1024));
        } catch (Exception ex) {
            if (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) return null;
            throw;
        }
    }

    public Task<string> PowerShell(string script, params string[] arguments) { return PowerShell(script, null, arguments); }

    public Task<string> PowerShell(string script, Action<string> append, params string[] arguments) {
        // Absolute path, and only the inbox 5.1 host: never a PowerShell a
        // poisoned $PATH puts in front of it.
        string host = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        if (!File.Exists(host)) throw new InvalidOperationException("Windows PowerShell is missing. Enable Windows PowerShell to use Monado Next setup and play.");
        // -File runs the named script from Root\tools, and Bypass keeps the execution policy from
        // blocking it; the caller's arguments follow.
        string[] options = { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(Root, "tools", script) };
        // Only our inbox modules: inherited $PSModulePath paths get imported
        // with our elevation.
        string modules = Path.Combine(Path.GetDirectoryName(host), "Modules");
        return Command(host, options.Concat(arguments), append, modules);
    }

    public async Task<string> LocalData(params string[] arguments) {
        string python = Path.Combine(Root, ".local", "xcde-baseline", "tools", "python", "python.exe");
        // A missing bundled Python makes it run Get-Baseline.ps1 first and wait for it;
        // local_data.py then receives the install folder ahead of the caller's arguments.
        if (!File.Exists(python)) await PowerShell("Get-Baseline.ps1");
        string[] options = { Path.Combine(Root, "tools", "local_data.py"), Options.Install };
        return await Command(python, options.Concat(arguments), null);
    }

    // Quote argv exactly as CommandLineToArgvW expects on both sides.
    private static string Quote(string value) {
        // Doubles any run of backslashes before a quote or the end, and escapes the quote itself:
        // a\"b becomes a\\\"b, and dir\ becomes "dir\\" once wrapped.
        return "\"" + Regex.Replace(value, "(\\\\*)(\"|$)", m => new string('\\', m.Groups[1].Length * 2 + (m.Groups[2].Length == 0 ? 0 : 1)) + m.Groups[2].Value) + "\"";
    }

    private static Task<string> Command(string executable, IEnumerable<string> args, Action<string> append, string powerShellModules = null) {
        return Task.Run(() => {
            var start = new ProcessStartInfo(executable, String.Join(" ", args.Select(Quote))) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            // Python's UTF-8 mode makes its output UTF-8, matching the stream decoding set above.
            start.EnvironmentVariables["PYTHONUTF8"] = "1";
            if (powerShellModules != null) start.EnvironmentVariables["PSModulePath"] = powerShellModules;
            var output = new StringBuilder();
            using (var process = new Process { StartInfo = start }) {
                DataReceivedEventHandler receive = delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data == null) return;
                    // Standard output and standard error share one buffer in arrival order; the
                    // handlers run on separate threads, hence the lock, and append may be called
                    // from either thread.
                    lock (output) output.AppendLine(e.Data);
                    if (append != null) append(e.Data);
                };
                process.OutputDataReceived += receive;
                process.ErrorDataReceived += receive;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The parameterless wait also waits for both redirected streams to reach end of
                // file, so trace holds all the output.
                process.WaitForExit();
                string trace = output.ToString().Trim();
                // A non-zero exit throws the combined output as the message, so ManagedLaunch and
                // other callers see the tool's own text.
                if (process.ExitCode != 0) throw new InvalidOperationException(trace.Length > 0 ? trace : "Process exited with code " + process.ExitCode);
                return trace;
            }
        });
    }

    public static Task<string> CheckUpdate() {
        return Task.Run(() => {
            var request = (HttpWebRequest)WebRequest.Create("https://api.github.com/repos/Ralrenor/xcde-ns2-recomp/releases/latest");
            // GitHub's API rejects requests that carry no User-Agent; both timeouts are 12
            // seconds.
            request.Timeout = 12000; request.ReadWriteTimeout = 12000; request.UserAgent = "Monado-Next";
            using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) {
                var data = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                // Returns the latest release's tag_name; network or parse failures surface through
                // the task.
                return Convert.ToString(data["tag_name"], CultureInfo.InvariantCulture);
            }
        });
    }
}
}
