/*
 * Tests for the launcher core: each test builds its own folder through TempRoot, drives
 * LauncherRuntime or one service (BackupService, ModService) directly, and then checks the profile
 * in memory, the configuration reloaded through a fresh ConfigurationStore, and the files on disk.
 * The static helpers put a world pair and a loader zip in place for those tests.
 */
using System.IO.Compression;
using AlroMex.ValheimLauncher.Core;
using Xunit;

namespace AlroMex.ValheimLauncher.Core.Tests;

/// <summary>
/// A fresh folder under the system temp folder, deleted with everything in it on dispose.
/// </summary>
public sealed class TempRoot : IDisposable
{
    /// <summary>
    /// The folder is created as soon as the instance is built. The 32-digit GUID suffix keeps tests
    /// that run in parallel from sharing a folder.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "t2-core-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Creates any missing parent folders first, so a nested relative path such as
    /// "downloads/v2/MyPlugin.dll" works. Returns the full path it wrote.
    /// </summary>
    public string File(string relative, string text)
    {
        var path = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }
    /// <summary>
    /// The existence check stops the recursive delete from throwing if the folder is already gone.
    /// </summary>
    public void Dispose() { if (Directory.Exists(Path)) Directory.Delete(Path, true); }
}

/// <summary>
/// One test a job of the core, through LauncherRuntime or the service as the program joins it.
/// </summary>
public sealed class CoreJobTests
{
    /// <summary>
    /// Every LauncherRuntime in these tests gets this fixed path as its second argument.
    /// </summary>
    internal const string Helper = "/nonexistent-helper";

    /// <summary>
    /// A world file's path is savedir/worlds_local/name. All world reads and writes in the tests go
    /// through this.
    /// </summary>
    internal static string World(ServerProfile profile, string name) => Path.Combine(profile.PathValue("savedir"), "worlds_local", name);

    /// <summary>
    /// Writes the .db and .fwl pair of the world named Dedicated. The backup and move tests count
    /// and compare exactly these two files.
    /// </summary>
    internal static void WriteWorld(ServerProfile profile, string db, string fwl)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(World(profile, "Dedicated.db"))!);
        File.WriteAllText(World(profile, "Dedicated.db"), db);
        File.WriteAllText(World(profile, "Dedicated.fwl"), fwl);
    }

    [Fact]
    public async Task ConfigurationSurvivesSaveAndReload()
    {
        using var temp = new TempRoot();
        Guid id;
        // The first runtime is disposed at the end of this block, before the second one reads the
        // same folder. A fresh folder is expected to hold exactly one profile.
        await using (var runtime = new LauncherRuntime(temp.Path, Helper))
        {
            Assert.Single(runtime.Configuration.Profiles);
            id = runtime.Profile.Id;
            runtime.Profile.Values["name"] = "저장 확인 서버";
            runtime.Save();
        }
        await using var reloaded = new LauncherRuntime(temp.Path, Helper);
        Assert.Equal(id, reloaded.Profile.Id);
        Assert.Equal("저장 확인 서버", reloaded.Profile.Get("name"));
    }

    [Fact]
    public async Task SettingsDraftIsValidatedAndSaved()
    {
        using var temp = new TempRoot();
        await using var runtime = new LauncherRuntime(temp.Path, Helper);
        // Copies the current values and overrides one key. A rejected draft therefore leaves
        // runtime.Profile.Values unchanged, which the later asserts depend on.
        Dictionary<string, string> Draft(string key, string value) => new(runtime.Profile.Values) { [key] = value };

        await runtime.SaveDraftAsync(Draft("port", "2470"), new(runtime.Profile.Flags));
        Assert.Equal("2470", runtime.Profile.Get("port"));
        // A new ConfigurationStore reads from disk, which proves the draft was written out and not
        // only kept in memory.
        Assert.Equal("2470", new ConfigurationStore(temp.Path).Load().Active.Get("port"));

        // Port 80 is expected to fail validation, and the earlier 2470 must survive the failed
        // save.
        await Assert.ThrowsAsync<InvalidDataException>(() => runtime.SaveDraftAsync(Draft("port", "80"), new(runtime.Profile.Flags)));
        Assert.Equal("2470", runtime.Profile.Get("port"));

        // A combat change needs a Pro licence. Neither the in-memory value nor the stored value
        // may change when it is refused.
        await Assert.ThrowsAsync<ProLicenseRequiredException>(() => runtime.SaveDraftAsync(Draft("combat", "hard"), new(runtime.Profile.Flags)));
        Assert.Equal("기본값", runtime.Profile.Get("combat"));
        Assert.Equal("기본값", new ConfigurationStore(temp.Path).Load().Active.Get("combat"));
    }

    [Fact]
    public async Task LaunchArgumentsHidePasswordAndAddWorldModifiersOnlyWhenAllowed()
    {
        using var temp = new TempRoot();
        await using var runtime = new LauncherRuntime(temp.Path, Helper);
        runtime.Profile.Values["password"] = "secret123";
        runtime.Profile.Values["combat"] = "hard";

        // The display form replaces the password with a placeholder and adds no -setkey pairs,
        // even though combat is set.
        var shown = runtime.BuildLaunchArguments().ToList();
        Assert.Equal("[숨김]", shown[shown.IndexOf("-password") + 1]);
        Assert.DoesNotContain("secret123", shown);
        Assert.DoesNotContain("-setkey", shown);
        Assert.Equal(runtime.Profile.PathValue("savedir"), shown[shown.IndexOf("-savedir") + 1]);

        // With these two flags the real password is passed. Combat "hard" becomes the modifier
        // "enemydamage 150".
        var launched = ServerArguments.Build(runtime.Profile, false, true).ToList();
        Assert.Equal("secret123", launched[launched.IndexOf("-password") + 1]);
        Assert.Contains("enemydamage 150", launched);
    }

    [Fact]
    public void WorldOptionsResolveToSetKeyArguments()
    {
        var profile = ServerProfile.Create(Path.GetTempPath(), "월드");
        profile.Values["preset"] = "Hardcore";
        profile.Values["combat"] = "easy";
        profile.Values["rate.skillgainrate"] = "1.5";

        // Assert.Equal compares order, so the expected sequence is -resetmodifiers followed by
        // -setkey pairs in exactly this order. For example, rate.skillgainrate "1.5" becomes
        // "skillgainrate 150".
        string[] keys = ["deathdeleteitems", "deathskillsreset", "enemydamage 75", "enemyspeedsize 95", "eventrate 60", "nobossportals", "nomap", "playerdamage 110", "skillgainrate 150"];
        Assert.Equal(keys.SelectMany(k => new[] { "-setkey", k }).Prepend("-resetmodifiers"), WorldOptions.Arguments(profile));
    }

    [Fact]
    public async Task BackupIsCreatedVerifiedAndRestored()
    {
        using var temp = new TempRoot();
        var profile = ServerProfile.Create(temp.Path, "백업");
        WriteWorld(profile, "old world", "old meta");
        var backups = new BackupService();

        // The no-op callback ignores progress. Verification has to find both world files.
        var backup = await backups.CreateAsync(profile, "수동 백업", _ => { });
        Assert.Equal(2, (await backups.VerifyAsync(backup)).Files.Count);
        Assert.Equal(backup.Path, Assert.Single(backups.List(profile)).Path);

        File.WriteAllText(World(profile, "Dedicated.db"), "new world");
        File.Delete(World(profile, "Dedicated.fwl"));
        // Runs after the .db is changed and the .fwl deleted, so both the overwrite path and the
        // recreate path are exercised.
        await backups.RestoreAsync(profile, backup, _ => { });

        Assert.Equal("old world", File.ReadAllText(World(profile, "Dedicated.db")));
        Assert.Equal("old meta", File.ReadAllText(World(profile, "Dedicated.fwl")));
        // Listing two backups afterwards shows that the restore itself added one.
        Assert.Equal(2, backups.List(profile).Count);
    }

    /// <summary>
    /// Builds a loader package with four entries. Its doorstop_config.ini names
    /// BepInEx\core\BepInEx.Preloader.dll, which is one of the entries.
    /// </summary>
    internal static string LoaderZip(TempRoot temp, string name = "BepInExPack.zip")
    {
        var zip = Path.Combine(temp.Path, "downloads", name);
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (entry, text) in new[] { ("winhttp.dll", "proxy"), ("doorstop_config.ini", "[General]\nenabled = true\ntarget_assembly = BepInEx\\core\\BepInEx.Preloader.dll\n"),
            ("BepInEx/core/BepInEx.dll", "core"), ("BepInEx/core/BepInEx.Preloader.dll", "preloader") })
        {
            // Disposing each writer closes its entry stream before the next entry is created. A
            // ZipArchive in Create mode allows only one open entry stream at a time.
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(text);
        }
        return zip;
    }

    [Fact]
    public async Task ModsAreImportedEnabledAndDisabled()
    {
        using var temp = new TempRoot();
        var profile = ServerProfile.Create(temp.Path, "모드");
        var install = profile.PathValue("install");
        // Puts a server executable under server/ and a valheim_server_Data folder in the install
        // folder before any mod is installed.
        temp.File("server/valheim_server.exe", "server");
        Directory.CreateDirectory(Path.Combine(install, "valheim_server_Data"));
        var plugin = temp.File("downloads/MyPlugin.dll", "plugin");
        var mods = new ModService();

        // One result per input file. The result's Message becomes the assert text if a file is not
        // enabled.
        var results = await mods.InstallFilesAsync(profile, [LoaderZip(temp), plugin], _ => { }, CancellationToken.None);
        Assert.All(results, r => Assert.True(r.Enabled, r.Message));
        Assert.Equal(2, results.Count);
        Assert.True(mods.LoaderReady(profile));
        var deployed = Path.Combine(install, "BepInEx", "plugins", "MyPlugin.dll");
        Assert.Equal("plugin", File.ReadAllText(deployed));

        var package = mods.List(profile).Single(p => !p.IsLoader);
        // Disabling deletes the deployed copy, and enabling puts it back at the same path.
        await mods.SetEnabledAsync(profile, package, false, CancellationToken.None);
        Assert.False(File.Exists(deployed));
        Assert.False(mods.List(profile).Single(p => !p.IsLoader).Enabled);
        await mods.SetEnabledAsync(profile, package, true, CancellationToken.None);
        Assert.True(File.Exists(deployed));

        // An update that can't take the old package off (its file was edited) keeps no replacement.
        File.WriteAllText(deployed, "edited");
        await Assert.ThrowsAsync<IOException>(() => mods.UpdateAsync(profile, package, temp.File("downloads/v2/MyPlugin.dll", "plugin 2"), CancellationToken.None));
        Assert.Equal(2, mods.List(profile).Count);
    }

    [Fact]
    public async Task MovedInstallFolderCopiesItsData()
    {
        using var temp = new TempRoot();
        await using var runtime = new LauncherRuntime(temp.Path, Helper);
        var oldWorld = World(runtime.Profile, "Dedicated.db");
        WriteWorld(runtime.Profile, "world", "meta");
        var moved = Path.Combine(temp.Path, "server2");

        // Only the install value changes in this draft.
        await runtime.SaveDraftAsync(new(runtime.Profile.Values) { ["install"] = moved }, new(runtime.Profile.Flags));

        // The save folder follows the new install: install/t2-data/{profile id in "N"
        // form}/worlds.
        Assert.Equal(Path.Combine(moved, "t2-data", runtime.Profile.Id.ToString("N"), "worlds"), runtime.Profile.PathValue("savedir"));
        Assert.Equal("world", File.ReadAllText(Path.Combine(moved, "t2-data", runtime.Profile.Id.ToString("N"), "worlds", "worlds_local", "Dedicated.db")));
        // The world is copied rather than moved, so the old file keeps its content.
        Assert.Equal("world", File.ReadAllText(oldWorld));
        Assert.Equal(moved, new ConfigurationStore(temp.Path).Load().Active.Get("install"));
    }
}
