/*
 * Unit tests for the launcher's in-process pieces: the shipped graphics presets, settings saved as
 * JSON through Runtime, the Ini reader and writer, the name and folder rules in LocalFiles, the
 * session metrics line read from the game log, and how SetupProgress turns build status into a
 * single percent. Tests that touch the disk work under a fresh temporary folder. The constructor
 * creates that folder and Dispose deletes it recursively, and xUnit builds a new instance for each
 * test, so no files are shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace MonadoNext.Tests {
public sealed class LauncherTests : IDisposable {
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder
    /// name and concurrent runs do not collide.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "monado-tests-" + Guid.NewGuid().ToString("N"));
    public LauncherTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    [Fact]
    public void ShippedPresetsMatchTheGraphicsPageChoices() {
        GraphicsPreset[] presets = GraphicsPreset.Load();
        Assert.NotEmpty(presets);
        foreach (GraphicsPreset preset in presets) {
            // Each preset may only use a resolution and a filter that the graphics page offers. A
            // new preset value therefore has to be added here as well.
            Assert.Contains(preset.Resolution, new[] { "1280x720", "1920x1080", "2560x1440", "3840x2160" });
            Assert.Contains(preset.Filter, new[] { "bilinear", "bicubic", "lanczos", "fsr", "sgsr", "area" });
            Assert.NotEmpty(preset.Name); Assert.NotEmpty(preset.Detail);
        }
    }

    [Fact]
    public void SettingsAreKeptBetweenRuns() {
        string file = Path.Combine(folder, "Monado Next", "launcher.json");
        // The settings file sits in a subfolder that does not exist yet, so Save must create
        // missing directories.
        var runtime = new Runtime(folder, file);
        runtime.Options.Install = Path.Combine(folder, "Game files"); runtime.Options.Profile = "Speedrun"; runtime.Options.AutoBackup = false;
        runtime.Save();
        // A second Runtime reads the file from scratch, which proves the values came from disk and
        // not from the first instance's memory.
        Settings read = new Runtime(folder, file).Options;
        Assert.Equal(Path.Combine(folder, "Game files"), read.Install);
        Assert.Equal("Speedrun", read.Profile);
        Assert.False(read.AutoBackup);
    }

    [Fact]
    public void SettingsMissingFromTheFileKeepTheirDefaults() {
        string file = Path.Combine(folder, "launcher.json");
        // The file holds only one key, so every other setting must fall back to its default
        // instead of becoming null or false.
        File.WriteAllText(file, "{\"Dump\":\"game.nup\"}");
        Settings read = new Runtime(folder, file).Options;
        Assert.Equal("game.nup", read.Dump);
        Assert.Equal("Vanilla", read.Profile); Assert.True(read.AutoBackup); Assert.False(read.DownloadDlss); Assert.Equal("", read.Install);
    }

    [Fact]
    public void IniSetAndSaveKeepCommentsBlankLinesAndUnknownKeys() {
        string file = Path.Combine(folder, "nxrt.ini");
        // The input mixes a ';' comment, a lowercase section, a blank line, a '#' comment and a
        // key the launcher does not know. All of these must survive a round trip.
        File.WriteAllLines(file, new[] { "; written by the game", "[nvnhle]", "vsync = fifo", "", "# tuned", "future_key = 1" });
        var ini = new Ini(file);
        ini.Set("NVNHLE", "VSync", "mailbox");
        ini.Save();
        // The matching line is rewritten in place using the key's casing from Set, while the
        // section header keeps its original casing.
        Assert.Equal(new[] { "; written by the game", "[nvnhle]", "VSync = mailbox", "", "# tuned", "future_key = 1" }, File.ReadAllLines(file));
        // Section and key lookups ignore case, so "nvnhle"/"vsync" finds the "VSync" line written
        // above.
        Assert.Equal("mailbox", new Ini(file).Get("nvnhle", "vsync", "fifo"));
    }

    [Fact]
    public void IniReadsTheLastDuplicateWithoutItsCommentAndSetCollapsesThem() {
        string file = Path.Combine(folder, "controls.ini");
        // [pad] appears twice with a [mouse] section between them, and the later deadzone and
        // look_sens lines carry trailing comments.
        File.WriteAllLines(file, new[] { "[pad]", "deadzone = 0.1", "rumble = 1", "[mouse]", "deadzone = 0.9", "[pad]", "deadzone = 0.3 ; tuned", "look_sens = 2 # fast" });
        var ini = new Ini(file);
        // Get returns the last duplicate across all same-named sections with the inline comment
        // stripped, so the result is "0.3" rather than "0.1" or "0.3 ; tuned".
        Assert.Equal("0.3", ini.Get("pad", "deadzone", ""));
        Assert.Equal("2", ini.Get("PAD", "LOOK_SENS", ""));
        Assert.Equal("fallback", ini.Get("prompts", "style", "fallback"));
        ini.Set("pad", "deadzone", "0.2");
        // A null value deletes the key instead of writing an empty value.
        ini.Set("pad", "rumble", null);
        ini.Set("display", "window_mode", "borderless");
        ini.Save();
        // Set drops the earlier pad deadzone and the rumble line, rewrites the last deadzone
        // without its comment, and leaves mouse's deadzone alone. Untouched lines such as
        // look_sens keep their comments. A new section is appended after one blank line.
        Assert.Equal(new[] { "[pad]", "[mouse]", "deadzone = 0.9", "[pad]", "deadzone = 0.2", "look_sens = 2 # fast", "", "[display]", "window_mode = borderless" }, File.ReadAllLines(file));
    }

    [Fact]
    public void ValidNameRefusesDevicesPathsTrailingDotsAndLongNames() {
        // "Null" passes because only an exact device name is refused. A 64-character name is the
        // longest accepted.
        foreach (string name in new[] { "Null", "My mods 2", "v1.2_final-b", new string('a', 64) }) Assert.True(LocalFiles.ValidName(name), name);
        // Device names are refused in any case and even with an extension ("nul.save", "lpt9
        // .txt"). Trailing dots or spaces, a leading dot or hyphen, separators, colons and 65
        // characters are refused too.
        foreach (string name in new[] { "", "nul.save", "CON", "com1", "lpt9 .txt", "mods.", "mods ", ".hidden", "-flag", "a/b", @"a\b", "a:b", new string('a', 65) })
            Assert.False(LocalFiles.ValidName(name), name);
    }

    [Fact]
    public void FoldersAreSortedAndLeaveOutDotFoldersAndFiles() {
        foreach (string name in new[] { "beta", "alpha", ".cache" }) Directory.CreateDirectory(Path.Combine(folder, name));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
        // Only subdirectories are listed, in sorted order. The dot folder and the loose file are
        // left out.
        Assert.Equal(new[] { "alpha", "beta" }, LocalFiles.Folders(folder));
        // A folder that does not exist yields an empty list rather than an exception.
        Assert.Empty(LocalFiles.Folders(Path.Combine(folder, "missing")));
    }

    [Fact]
    public void MetricsShowTheLastSampleOrWaitForOne() {
        var runtime = new Runtime(folder, Path.Combine(folder, "launcher.json"));
        runtime.Options.Install = folder;
        // RunPath resolves under Options.Install, so the install has to be set before asking for
        // the log path.
        string log = runtime.RunPath("user", "log", "eden_log.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        File.WriteAllText(log, "Vulkan device ready\n");
        // A log with no "last 600 presents" sample gives the waiting message.
        Assert.Equal("Waiting for the first 600 Vulkan presents.", runtime.Metrics());
        File.AppendAllText(log, "last 600 presents: frame 33333 us (max 50000, 0 over 100 ms)\nlast 600 presents: frame 16667 us (max 120000, 2 over 100 ms)\nshutting down\n");
        // Only the last sample counts. 16667 us gives 1e6/16667 ≈ 60.0 FPS and 16.67 ms mean,
        // while max 120000 us gives a 120.0 ms peak. The trailing "shutting down" line is skipped.
        Assert.Equal("Last session  ·  60.0 FPS  ·  16.67 ms mean  ·  120.0 ms peak  ·  2 over 100 ms", runtime.Metrics());
    }

    private static Dictionary<string, object> Status(string json) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); }
    /// <summary>
    /// The step is spliced into the JSON text unescaped, so callers pass plain step names.
    /// </summary>
    private static Dictionary<string, object> Running(string step, int percent) { return Status("{\"state\":\"running\",\"step\":\"" + step + "\",\"progress\":{\"percent\":" + percent + "}}"); }

    [Fact]
    public void SetupProgressNeverGoesBackwardsAndEndsAlmostDone() {
        var progress = new SetupProgress(false);
        progress.Observe(Running("lift", 50));
        int lift = progress.Percent;
        progress.Observe(Running("ingest", 100));
        // A later report at 100% of "ingest" leaves Percent at the value reached during "lift", so
        // the bar never moves back.
        Assert.Equal(lift, progress.Percent);
        progress.Observe(Status("{\"state\":\"done\"}"));
        // "done" stops at 99 rather than 100, and the time estimate switches to "Almost done".
        Assert.Equal(99, progress.Percent);
        Assert.Equal("Almost done", progress.TimeRemaining(DateTimeOffset.UtcNow));
    }

    [Fact]
    public void SetupProgressHoldsLinkUnderNinetyPercent() {
        var progress = new SetupProgress(true);
        progress.Observe(Running("link", 100));
        // Even when link reports 100%, the overall value stays in the 80s, which leaves room for
        // whatever follows link.
        Assert.InRange(progress.Percent, 80, 89);
        Assert.Equal("Finishing the Windows executable", progress.Activity);
    }

    [Fact]
    public void SetupProgressIgnoresUnknownStepsAndStates() {
        var progress = new SetupProgress(false);
        progress.Observe(Running("download", 50));
        // An unknown step, a "failed" state and a null status are all ignored, so HasStatus stays
        // false and the default activity text remains.
        progress.Observe(Status("{\"state\":\"failed\",\"step\":\"link\"}"));
        progress.Observe(null);
        Assert.False(progress.HasStatus);
        Assert.Equal(0, progress.Percent);
        Assert.Equal("Checking your NUP and preparing setup", progress.Activity);
    }

    [Fact]
    public void SetupProgressCountsTheDlssStepOnlyWithDlssOn() {
        var with = new SetupProgress(true); var without = new SetupProgress(false);
        with.Observe(Running("link", 50)); without.Observe(Running("link", 50));
        // With DLSS on, an extra step is counted in the total, so the same point in link maps to a
        // lower overall percent.
        Assert.True(with.Percent < without.Percent);
    }
}
}
