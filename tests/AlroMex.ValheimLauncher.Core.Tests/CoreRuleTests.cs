/*
 * Pins the rules the core services keep at their edges. Relative paths and zip entries may not
 * leave their root, and a failed install move cleans up after itself. Backups are checked against
 * their contents and tied to their profile, a running server refuses setting edits, bad values and
 * broken configuration files are refused, snapshots are filtered by profile, and schedules fire in
 * one Korean-time minute. TempRoot, WriteWorld, World and Helper come from the statically imported
 * CoreJobTests, so each test works under its own throwaway root.
 */
using System.IO.Compression;
using System.Text.Json;
using AlroMex.ValheimLauncher.Core;
using Xunit;
using static AlroMex.ValheimLauncher.Core.Tests.CoreJobTests;

namespace AlroMex.ValheimLauncher.Core.Tests;

/// <summary>
/// The rules and error paths the core jobs rest on.
/// </summary>
public sealed class CoreRuleTests
{
    /// <summary>
    /// Each case must throw: a plain parent step, a sibling whose name only starts with root (which
    /// a string prefix test on the root name would let through), a backslash form, and absolute
    /// paths in both platform styles.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("../root2/outside.txt")]
    [InlineData("..\\outside.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("C:\\Windows\\win.ini")]
    public void PathEscapingItsRootIsRefused(string relative)
    {
        using var temp = new TempRoot();
        Assert.Throws<IOException>(() => SafeFiles.Child(Path.Combine(temp.Path, "root"), relative));
    }

    [Fact]
    public void PathUnderAFileSystemRootIsAllowed()
    {
        // GetPathRoot returns a root that already ends in a separator, such as / or C:\, so
        // appending another separator before comparing would double it; the child must still be
        // accepted and come back with platform separators.
        var root = Path.GetPathRoot(Path.GetTempPath())!;
        Assert.Equal(Path.Combine(root, "server", "BepInEx"), SafeFiles.Child(root, "server/BepInEx"));
    }

    [Fact]
    public async Task FailedInstallMoveRemovesItsPartialCopySoARetryWorks()
    {
        using var temp = new TempRoot();
        await using var runtime = new LauncherRuntime(temp.Path, Helper);
        WriteWorld(runtime.Profile, "world", "meta");
        temp.File(Path.GetRelativePath(temp.Path, runtime.Profile.PathValue("logFile")), "log");
        var moved = Path.Combine(temp.Path, "server2");
        // The data folder is the new install plus t2-data plus the profile id in N format, 32 hex
        // digits without hyphens.
        var data = Path.Combine(moved, "t2-data", runtime.Profile.Id.ToString("N"));
        // A dangling link where the log goes fails the copy after the worlds were copied.
        var link = Path.Combine(data, "logs", "valheim_server.log");
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        // CreateSymbolicLink does not check its target, so the link can point at a path that is
        // never created.
        File.CreateSymbolicLink(link, Path.Combine(temp.Path, "missing"));
        Dictionary<string, string> draft = new(runtime.Profile.Values) { ["install"] = moved };

        await Assert.ThrowsAsync<IOException>(() => runtime.SaveDraftAsync(draft, new(runtime.Profile.Flags)));
        Assert.False(Directory.Exists(data));
        Assert.NotEqual(moved, runtime.Profile.Get("install"));

        // The retry works only because the failed attempt deleted the data folder, dangling link
        // included; the log text then arrives at the profile's new log path.
        await runtime.SaveDraftAsync(draft, new(runtime.Profile.Flags));
        Assert.Equal("log", File.ReadAllText(runtime.Profile.PathValue("logFile")));
    }

    [Fact]
    public async Task ZipEntryEscapingItsFolderStopsExtraction()
    {
        using var temp = new TempRoot();
        var zip = Path.Combine(temp.Path, "evil.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open())) writer.Write("x");

        // Extraction into out must throw rather than write the entry one level up, the path
        // checked next.
        await Assert.ThrowsAsync<IOException>(() => SafeFiles.ExtractZipAsync(zip, Path.Combine(temp.Path, "out")));
        Assert.False(File.Exists(Path.Combine(temp.Path, "escaped.txt")));
    }

    [Theory]
    [InlineData("ZIP")]
    [InlineData("NONE")]
    public async Task TamperedBackupFailsVerification(string compression)
    {
        using var temp = new TempRoot();
        var profile = ServerProfile.Create(temp.Path, "백업");
        profile.Values["compression"] = compression;
        WriteWorld(profile, "world", "meta");
        var backups = new BackupService();
        var backup = await backups.CreateAsync(profile, "수동 백업", _ => { });

        if (compression == "ZIP")
        {
            // Update mode allows two entries with one name, so the old entry is deleted before the
            // replacement is added.
            using var archive = ZipFile.Open(backup.Path, ZipArchiveMode.Update);
            archive.GetEntry("data/worlds_local/Dedicated.db")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("data/worlds_local/Dedicated.db").Open());
            // wOrld has the same length as the world text WriteWorld stored, so only a check of
            // the contents, not of sizes, can catch it.
            writer.Write("wOrld");
        }
        else File.WriteAllText(Path.Combine(backup.Path, "data", "worlds_local", "Dedicated.db"), "wOrld");

        await Assert.ThrowsAsync<InvalidDataException>(() => backups.VerifyAsync(backup));
    }

    [Fact]
    public async Task BackupOfAnotherProfileIsRefusedOnRestore()
    {
        using var temp = new TempRoot();
        var owner = ServerProfile.Create(temp.Path, "원래 프로필");
        WriteWorld(owner, "world", "meta");
        var backups = new BackupService();
        var backup = await backups.CreateAsync(owner, "수동 백업", _ => { });

        var other = ServerProfile.Create(Path.Combine(temp.Path, "other"), "다른 프로필");
        WriteWorld(other, "other world", "other meta");
        // The unchanged Dedicated.db of the other profile shows the restore was refused before any
        // file was touched.
        await Assert.ThrowsAsync<InvalidOperationException>(() => backups.RestoreAsync(other, backup, _ => { }));
        Assert.Equal("other world", File.ReadAllText(World(other, "Dedicated.db")));
    }

    [Theory]
    [InlineData("port", "2470", true)]
    [InlineData("combat", "hard", true)]
    [InlineData("rate.skillgainrate", "2", true)]
    [InlineData("retention", "10", false)]
    public void SettingChangedWhileServerRunsIsRefused(string key, string value, bool refused)
    {
        var saved = ServerProfile.Create(Path.GetTempPath(), "실행 중");
        var draft = saved.Clone();
        draft.Values[key] = value;

        // With the first argument false the same draft passes, so the refusal depends only on that
        // running flag.
        ServerEditPolicy.Validate(false, saved, draft);
        var error = Record.Exception(() => ServerEditPolicy.Validate(true, saved, draft));
        if (refused) Assert.IsType<ServerMustBeStoppedException>(error); else Assert.Null(error);
    }

    /// <summary>
    /// Each row breaks one value: a blank name, a world name with a separator, port 80, a top port
    /// with no room for the next one, a three-letter password, a zero save interval, a non-numeric
    /// backup count and a relative save folder.
    /// </summary>
    [Theory]
    [InlineData("name", " ")]
    [InlineData("world", "bad/name")]
    [InlineData("port", "80")]
    [InlineData("port", "65535")]
    [InlineData("password", "abc")]
    [InlineData("saveinterval", "0")]
    [InlineData("backups", "many")]
    [InlineData("savedir", "relative/worlds")]
    public void ConfigurationValidationRefusesBadValues(string key, string value)
    {
        var profile = ServerProfile.Create(Path.GetTempPath(), "검사");
        // The default profile first passes the stricter check the true flag turns on, so each
        // throw comes from the one changed value alone.
        ConfigurationValidation.Validate(profile, true);
        profile.Values[key] = value;
        Assert.Throws<InvalidDataException>(() => ConfigurationValidation.Validate(profile));
    }

    [Fact]
    public void LaunchRefusesPasswordInServerName()
    {
        var profile = ServerProfile.Create(Path.GetTempPath(), "검사");
        profile.Values["password"] = "secret1";
        // Secret1 differs from secret1 only in case, so the launch check matches the password
        // without regard to case, while the plain check still passes.
        profile.Values["name"] = "My Secret1 Server";
        ConfigurationValidation.Validate(profile);
        Assert.Throws<InvalidDataException>(() => ConfigurationValidation.Validate(profile, true));
    }

    [Fact]
    public async Task UpdateSnapshotsOfTheProfileAreListed()
    {
        using var temp = new TempRoot();
        await using var runtime = new LauncherRuntime(temp.Path, Helper);
        void Snapshot(string name, Guid profileId, string build, DateTimeOffset created)
        {
            temp.File($"server-snapshots/{name}/valheim_server.exe", "server");
            Directory.CreateDirectory(Path.Combine(temp.Path, "server-snapshots", name, "valheim_server_Data"));
            temp.File($"server-snapshots/{name}/t2-snapshot.json", JsonSerializer.Serialize(new { profileId, build, created }));
        }
        Snapshot("old", runtime.Profile.Id, "100", DateTimeOffset.Now.AddDays(-2));
        Snapshot("new", runtime.Profile.Id, "200", DateTimeOffset.Now.AddDays(-1));
        Snapshot("foreign", Guid.NewGuid(), "300", DateTimeOffset.Now);

        // Only this profile's snapshots are listed, newest first: build 200 from a day ago before
        // 100 from two days ago, and 300 is left out although it is the newest.
        Assert.Equal(["200", "100"], runtime.Installer.Snapshots(runtime.Profile).Select(s => s.Build));
    }

    [Theory]
    [InlineData("{ \"Profiles\": [")]
    [InlineData("{ \"Profiles\": [], \"ActiveProfileId\": \"00000000-0000-0000-0000-000000000001\" }")]
    [InlineData("null")]
    public void BrokenConfigurationIsRefusedAndKept(string text)
    {
        using var temp = new TempRoot();
        var file = temp.File("config.json", text);

        var error = Record.Exception(() => new ConfigurationStore(temp.Path).Load());
        Assert.True(error is JsonException or InvalidDataException, error?.ToString());
        // The broken file must keep its exact text rather than be replaced by defaults.
        Assert.Equal(text, File.ReadAllText(file));
    }

    /// <summary>
    /// 18:00 UTC is 03:00 of the next day in Korean time (UTC+9), so a 03:00 schedule is due; one
    /// minute later it is not, a LastRunDate already on that Korean day blocks it, and a time not
    /// written as HH:mm does not match.
    /// </summary>
    [Theory]
    [InlineData("2026-01-01T18:00:00Z", "03:00", null, true)]
    [InlineData("2026-01-01T18:01:00Z", "03:00", null, false)]
    [InlineData("2026-01-01T18:00:00Z", "03:00", "2026-01-02", false)]
    [InlineData("2026-01-01T18:00:00Z", "3시", null, false)]
    public void ScheduleIsDueOnlyInItsKoreanMinute(string instant, string time, string? lastRun, bool due)
    {
        var schedule = new ScheduledOperation { Action = "backup", Time = time, LastRunDate = lastRun is null ? null : DateOnly.Parse(lastRun) };
        Assert.Equal(due, SchedulePolicy.IsDue(schedule, DateTimeOffset.Parse(instant)));
    }
}
