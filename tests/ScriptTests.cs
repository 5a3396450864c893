/*
 * Integration tests that run the real Build-Game.ps1 and Start-Baseline.ps1 scripts and the
 * local-data commands through Runtime, then check the files left in the install and the launcher's
 * data folders. Each test gets its own temporary root. The constructor points the install at "Game
 * files" under that root and writes a three-byte NUP, so most tests begin with Build to get a
 * ready install. The PowerShell and LocalData helpers block on Runtime's tasks. Script failures
 * come back as InvalidOperationException, which the negative tests assert on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace MonadoNext.Tests {
/// <summary>
/// Runs the real tools/ scripts through Runtime as the launcher calls them, on a root of their
/// own: tools/ copied, and .local/xcde-baseline linked to the runtime release's stand-in. The
/// stand-in Windows PowerShell host is found under the current directory, stubs/.
/// </summary>
public sealed class ScriptTests : IDisposable {
    /// <summary>
    /// Computed once per test run by walking up from the test binaries' folder until a directory
    /// containing "stubs" is found.
    /// </summary>
    private static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    private readonly string root = Path.Combine(Path.GetTempPath(), "monado-scripts-" + Guid.NewGuid().ToString("N"));
    private readonly Runtime runtime;

    public ScriptTests() {
        Environment.CurrentDirectory = Path.Combine(Repo, "stubs");
        Directory.CreateDirectory(Path.Combine(root, "tools"));
        Directory.CreateDirectory(Path.Combine(root, ".local"));
        foreach (string file in Directory.GetFiles(Path.Combine(Repo, "tools"))) File.Copy(file, Path.Combine(root, "tools", Path.GetFileName(file)));
        // The baseline is linked with ln -s rather than copied, which needs a host with a Unix ln
        // command. WaitForExit makes sure the link exists before any script runs.
        Process.Start("ln", "-s \"" + Path.Combine(Repo, "stubs", "xcde-baseline") + "\" \"" + Path.Combine(root, ".local", "xcde-baseline") + "\"").WaitForExit();
        runtime = new Runtime(root, Path.Combine(root, "launcher.json"));
        runtime.Options.Install = Path.Combine(root, "Game files");
        // Every test starts with a non-empty NUP so that Build passes preflight; tests that care
        // about its contents overwrite it.
        Nup(new byte[] { 1, 2, 3 });
    }
    public void Dispose() { Directory.Delete(root, true); }
    /// <summary>
    /// TrimEnd('/') is needed because BaseDirectory ends in a separator, and without the trim
    /// GetDirectoryName would return the same folder again.
    /// </summary>
    private static string FindRepo(string folder) { return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd('/'))); }

    private string PowerShell(string script, params string[] arguments) { return runtime.PowerShell(script, arguments).GetAwaiter().GetResult(); }
    /// <summary>
    /// The file name contains a space, so the scripts must handle quoting.
    /// </summary>
    private string Nup(byte[] contents) { string file = Path.Combine(root, "my game.nup"); File.WriteAllBytes(file, contents); return file; }
    private string Build(params string[] extra) {
        return PowerShell("Build-Game.ps1", new[] { "-InstallDirectory", runtime.Options.Install, "-Nup", Path.Combine(root, "my game.nup") }.Concat(extra).ToArray());
    }
    private static string BuildId(byte[] contents) {
        // Takes the first 16 uppercase hex characters of the SHA-256 digest, which is 8 bytes, the
        // same form the build writes as XCDE_BUILD_ID.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(contents)).Replace("-", "").Substring(0, 16);
    }
    private string[] Log() { return File.ReadAllLines(runtime.RunPath("user", "log", "eden_log.txt")); }

    [Fact]
    public void BuildMakesTheInstallReadyWithTheNupsBuildId() {
        // 3 << 20 is 3,145,728 bytes, each (i*7) truncated to a byte, which gives a multi-megabyte
        // NUP with varied contents.
        byte[] contents = Enumerable.Range(0, 3 << 20).Select(i => (byte)(i * 7)).ToArray();
        Nup(contents);
        DateTime started = DateTime.UtcNow;
        Build();
        Assert.True(runtime.Ready);
        // The start time is handed to ReadBuildStatus together with the build, and the status it
        // returns must be "done".
        Assert.Equal("done", runtime.ReadBuildStatus(started)["state"]);
        // launch.env must hold exactly the build ID line, with nothing else apart from whitespace.
        Assert.Equal("XCDE_BUILD_ID=" + BuildId(contents), File.ReadAllText(runtime.RunPath("launch.env")).Trim());
        Assert.True(File.Exists(runtime.RunPath("user", "streamline", "sl.interposer.dll")));
        runtime.Options.Install = Path.Combine(root, "Without DLSS");
        // A second install folder built with -NoStreamline is still ready but has no interposer
        // DLL.
        Build("-NoStreamline");
        Assert.True(runtime.Ready);
        Assert.False(File.Exists(runtime.RunPath("user", "streamline", "sl.interposer.dll")));
    }

    [Fact]
    public void CheckOnlyPrintsTheBuildIdAndInstallsNothing() {
        Nup(new byte[] { 4, 5, 6 });
        Assert.Contains(BuildId(new byte[] { 4, 5, 6 }), Build("-CheckOnly"));
        // CheckOnly prints the ID but leaves the install not ready.
        Assert.False(runtime.Ready);
    }

    [Fact]
    public void MissingOrEmptyNupFailsPreflight() {
        // A path that does not exist and a zero-byte file must both fail before any build work
        // begins.
        foreach (string nup in new[] { Path.Combine(root, "missing.nup"), Nup(new byte[0]) }) {
            var error = Assert.Throws<InvalidOperationException>(() => PowerShell("Build-Game.ps1", "-InstallDirectory", runtime.Options.Install, "-Nup", nup));
            // The error message spans several lines, so each line is checked for the preflight
            // prefix.
            Assert.Contains(error.Message.Split('\n'), line => line.StartsWith("Preflight failed."));
        }
    }

    [Fact]
    public void HeadlessPlayLogsASampleThatMetricsShows() {
        Build();
        PowerShell("Start-Baseline.ps1", "-InstallDirectory", runtime.Options.Install, "-Vanilla", "-WaitForExit");
        // -Vanilla must not load any mod package.
        Assert.DoesNotContain(Log(), line => line.StartsWith("Loaded mod package"));
        // The headless run writes a present sample to the log, which Metrics then formats.
        Assert.Matches("^Last session  ·  [0-9.]+ FPS  ·  ", runtime.Metrics());
    }

    [Fact]
    public void ProfileLaunchLoadsOnlyEnabledValidPackages() {
        Build();
        string mods = runtime.ProfileMods;
        foreach (string package in new[] { "Better UI", "Old textures", "nul.save" }) Directory.CreateDirectory(Path.Combine(mods, package));
        // Of the three packages, "Old textures" is disabled and "nul.save" fails ValidName, so
        // only "Better UI" should load.
        PowerShell("Start-Baseline.ps1", "-InstallDirectory", runtime.Options.Install, "-ModDirectory", mods, "-DisabledMods", "Old textures", "-WaitForExit");
        Assert.Equal(new[] { "Loaded mod package Better UI" }, Log().Where(line => line.StartsWith("Loaded mod package")));
    }

    [Fact]
    public void PlayWithoutTheGameFails() {
        // Build is never called here, so the game executable is absent and the script must fail
        // and say so.
        var error = Assert.Throws<InvalidOperationException>(() => PowerShell("Start-Baseline.ps1", "-InstallDirectory", runtime.Options.Install, "-Vanilla"));
        Assert.Contains("xcde.exe is missing", error.Message);
    }

    private string LocalData(params string[] arguments) { return runtime.LocalData(arguments).GetAwaiter().GetResult(); }
    /// <summary>
    /// Builds the game, switches to the given profile and creates that profile's mods folder so the
    /// commands have a target.
    /// </summary>
    private string Built(string profile) {
        Build();
        runtime.Options.Profile = profile;
        Directory.CreateDirectory(runtime.ProfileMods);
        return runtime.ProfileMods;
    }
    private string Folder(string name, params string[] files) {
        // Each file's contents are its own relative path, so a later read can tell which file's
        // data ended up where.
        foreach (string file in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name, file))); File.WriteAllText(Path.Combine(root, name, file), file); }
        return Path.Combine(root, name);
    }

    [Fact]
    public void BackupThenRestoreBringsBackTheEarlierSave() {
        Build();
        string backups = runtime.DataPath("save-backups"), save = runtime.RunPath("save");
        // With no save folder yet, a backup creates no snapshot.
        LocalData("backup", "--label", "before-play");
        Assert.Empty(LocalFiles.Folders(backups));
        Folder("Game files/save", "slot1.sav");
        LocalData("backup");
        string snapshot = Assert.Single(LocalFiles.Folders(backups));
        File.WriteAllText(Path.Combine(save, "slot1.sav"), "second");
        File.WriteAllText(Path.Combine(save, "slot2.sav"), "new");
        // Restore replaces the save folder rather than merging into it, so slot1 returns to its
        // first contents and slot2 disappears.
        LocalData("restore", snapshot);
        Assert.Equal("slot1.sav", File.ReadAllText(Path.Combine(save, "slot1.sav")));
        Assert.False(File.Exists(Path.Combine(save, "slot2.sav")));
        // Before overwriting, restore snapshots the current save under a name ending in
        // "-before-restore", which sorts after the earlier snapshot.
        string earlier = LocalFiles.Folders(backups).Last();
        Assert.EndsWith("-before-restore", earlier);
        Assert.Equal("second", File.ReadAllText(Path.Combine(backups, earlier, "slot1.sav")));
    }

    [Fact]
    public void ImportedRomfsShowsAsAPackage() {
        string mods = Built("Speedrun");
        LocalData("import-romfs", "Speedrun", "Better UI", Folder("download", "romfs/menu/title.bntx"));
        // A second import into the same package merges with the first one instead of replacing it.
        LocalData("import-romfs", "Speedrun", "Better UI", Folder("patch", "romfs/menu/font.bfttf"));
        Assert.Equal(new[] { "Better UI" }, LocalFiles.Folders(mods));
        Assert.True(File.Exists(Path.Combine(mods, "Better UI", "romfs", "menu", "title.bntx")));
        Assert.True(File.Exists(Path.Combine(mods, "Better UI", "romfs", "menu", "font.bfttf")));
    }

    [Fact]
    public void CheatsImportOnlyForTheInstalledBuild() {
        string mods = Built("Speedrun");
        // Substring(14) drops the "XCDE_BUILD_ID=" prefix, leaving the installed build ID.
        string installed = File.ReadAllText(runtime.RunPath("launch.env")).Trim().Substring(14);
        // The matching cheat file is named in lowercase to show that the ID match ignores case.
        // The other file's name is a different ID.
        string cheats = Folder("cheats", installed.ToLowerInvariant() + ".txt", "0123456789ABCDEF.txt");
        foreach (string file in Directory.GetFiles(cheats)) File.WriteAllText(file, "[Infinite HP]\n04000000 00ABCDEF 00000063\n");
        var error = Assert.Throws<InvalidOperationException>(() => LocalData("import-cheats", "Speedrun", "Cheats", Path.Combine(cheats, "0123456789ABCDEF.txt")));
        // Rejecting a cheat file for another build must name the installed ID in the message.
        Assert.Contains(installed, error.Message);
        LocalData("import-cheats", "Speedrun", "Cheats", Path.Combine(cheats, installed.ToLowerInvariant() + ".txt"));
        // The accepted file is stored under the uppercase build ID in the package's cheats folder.
        Assert.Equal(new[] { installed + ".txt" }, Directory.GetFiles(Path.Combine(mods, "Cheats", "cheats")).Select(Path.GetFileName));
    }

    [Fact]
    public void RemovedPackagesNeverCollide() {
        string mods = Built("Speedrun");
        // The same package name "Old" is removed twice. The second copy must be kept as "Old-2"
        // instead of overwriting the first.
        foreach (string name in new[] { "Old", "Old-2" }) {
            Directory.CreateDirectory(Path.Combine(mods, "Old"));
            LocalData("remove-mod", "Speedrun", "Old");
            Assert.Empty(LocalFiles.Folders(mods));
            Assert.Contains(name, LocalFiles.Folders(runtime.DataPath("removed-mods", "Speedrun")));
        }
    }

    [Fact]
    public void ArchivingMovesTheShaderCacheAway() {
        Build();
        Folder("Game files/user/shader", "pipeline.bin");
        LocalData("archive-cache");
        Assert.False(Directory.Exists(runtime.RunPath("user", "shader")));
        Assert.True(File.Exists(Path.Combine(runtime.DataPath("shader-cache-archive"), Assert.Single(LocalFiles.Folders(runtime.DataPath("shader-cache-archive"))), "pipeline.bin")));
        // A second archive run with no shader folder left must still succeed.
        LocalData("archive-cache");
    }

    [Fact]
    public void LocalDataRefusesUnknownSnapshotsEmptyPackagesAndFoldersWithoutRomfs() {
        Built("Speedrun");
        string download = Folder("download", "menu/title.bntx");
        Assert.Throws<InvalidOperationException>(() => LocalData("restore", "20260101-000000-000000"));
        // ".." must be refused, so restore cannot point outside the backups folder.
        Assert.Throws<InvalidOperationException>(() => LocalData("restore", ".."));
        Assert.Throws<InvalidOperationException>(() => LocalData("import-romfs", "Speedrun", "", download));
        // The downloaded folder has no romfs directory, so the import is refused.
        Assert.Throws<InvalidOperationException>(() => LocalData("import-romfs", "Speedrun", "Better UI", download));
        // None of the refused commands may leave a package behind in the profile.
        Assert.Empty(LocalFiles.Folders(runtime.ProfileMods));
    }
}
}
