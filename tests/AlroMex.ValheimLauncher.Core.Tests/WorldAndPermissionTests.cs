/*
 * Tests world file handling and permission lists against one profile in a fresh temp root, which
 * xUnit builds anew for each test through the constructor and removes in Dispose. World writes
 * sample world files, and the tests check import, listing, rename, export and delete, name and
 * duplicate refusals, role lists kept one id per line in the save folder, id validation,
 * all-or-nothing import, the authorize callback that blocks changes, and the firewall port range.
 */
using AlroMex.ValheimLauncher.Core;
using Xunit;

namespace AlroMex.ValheimLauncher.Core.Tests;

public sealed class WorldAndPermissionTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "alromex-wp-" + Guid.NewGuid().ToString("N"));
    readonly ServerProfile profile;

    public WorldAndPermissionTests()
    {
        Directory.CreateDirectory(root);
        profile = ServerProfile.Create(root, "테스트");
    }

    public void Dispose() => Directory.Delete(root, true);

    string Worlds => Path.Combine(profile.PathValue("savedir"), "worlds_local");

    // Writes a world's files into folder: the .fwl and, unless left out, the .db and a .db.old.
    string World(string folder, string name, bool db = true)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name + ".fwl"), "meta-" + name);
        if (db) { File.WriteAllText(Path.Combine(folder, name + ".db"), "data-" + name + "-0123456789"); File.WriteAllText(Path.Combine(folder, name + ".db.old"), "old"); }
        return Path.Combine(folder, name + ".fwl");
    }

    [Fact]
    public async Task WorldsAreImportedListedRenamedExportedAndDeleted()
    {
        var worlds = new WorldService();
        await worlds.ImportAsync(profile, World(Path.Combine(root, "incoming"), "Saga"));
        var saga = Assert.Single(worlds.List(profile));
        // Size is 9 + 20 = 29: meta-Saga for the .fwl plus data-Saga-0123456789 for the .db; the
        // 3-byte .db.old is copied but not counted, and Format names only the two main files.
        Assert.Equal(("Saga", ".fwl · .db", 9L + 20L), (saga.Name, saga.Format, saga.Size));
        Assert.True(File.Exists(Path.Combine(Worlds, "Saga.db.old")));

        profile.Values["world"] = "Saga";
        // With the profile pointing at Saga, rename also updates the profile's world setting and
        // renames all three files, .db.old included.
        await worlds.RenameAsync(profile, saga, "Midgard");
        var midgard = Assert.Single(worlds.List(profile));
        Assert.Equal("Midgard", midgard.Name);
        Assert.Equal("Midgard", profile.Get("world"));
        Assert.Equal(["Midgard.db", "Midgard.db.old", "Midgard.fwl"], Directory.GetFiles(Worlds).Select(Path.GetFileName).Order());

        var export = Path.Combine(root, "out", "Copy.fwl");
        Directory.CreateDirectory(Path.GetDirectoryName(export)!);
        worlds.Export(profile, midgard, export);
        // Export copies the current files, whose text still says Saga because rename changes names
        // only; the .db lands next to the .fwl under the same base name.
        Assert.Equal("meta-Saga", File.ReadAllText(export));
        Assert.Equal("data-Saga-0123456789", File.ReadAllText(Path.ChangeExtension(export, ".db")));

        await worlds.DeleteAsync(profile, midgard);
        Assert.Empty(worlds.List(profile));
        // Delete removes the .db.old too, leaving worlds_local empty.
        Assert.Empty(Directory.GetFiles(Worlds));
    }

    [Fact]
    public async Task AFolderImportsEveryWorldInItsWorldsLocal()
    {
        var save = Path.Combine(root, "old-save");
        World(Path.Combine(save, "worlds_local"), "A");
        World(Path.Combine(save, "worlds_local"), "B");
        // Given a folder rather than an .fwl, import takes each world from its worlds_local
        // subfolder, and both come back, A before B.
        await new WorldService().ImportAsync(profile, save);
        Assert.Equal(["A", "B"], new WorldService().List(profile).Select(w => w.Name));
    }

    [Fact]
    public async Task ImportRefusesAWorldThatExistsOrLacksItsDb()
    {
        var worlds = new WorldService();
        World(Worlds, "Saga");
        // saga clashes with the existing Saga despite case and fails with IOException; a world
        // without its .db fails as invalid data; neither import adds a world.
        await Assert.ThrowsAsync<IOException>(() => worlds.ImportAsync(profile, World(Path.Combine(root, "in1"), "saga")));
        await Assert.ThrowsAsync<InvalidDataException>(() => worlds.ImportAsync(profile, World(Path.Combine(root, "in2"), "Lone", db: false)));
        Assert.Equal(["Saga"], worlds.List(profile).Select(w => w.Name));
    }

    [Fact]
    public async Task RenameRefusesANameAnotherWorldHolds()
    {
        var worlds = new WorldService();
        World(Worlds, "Saga");
        World(Worlds, "Midgard");
        var saga = worlds.List(profile).Single(w => w.Name == "Saga");
        // MIDGARD matches Midgard without regard to case, so the rename is refused and all three
        // Saga files stay.
        await Assert.ThrowsAsync<IOException>(() => worlds.RenameAsync(profile, saga, "MIDGARD"));
        Assert.Equal(3, Directory.GetFiles(Worlds, "Saga.*").Length);
    }

    // Names the server cannot use as a file name, and names leaving worlds_local, are refused
    // before any file is touched.
    [Theory]
    [InlineData("")]
    [InlineData("../Escape")]
    public async Task InvalidWorldNamesAreRefused(string name)
    {
        var worlds = new WorldService();
        World(Worlds, "Saga");
        var saga = worlds.List(profile).Single();
        await Assert.ThrowsAsync<InvalidDataException>(() => worlds.RenameAsync(profile, saga, name));
        // The with expression builds a copy carrying the bad name, so delete is checked on the
        // name alone.
        await Assert.ThrowsAsync<InvalidDataException>(() => worlds.DeleteAsync(profile, saga with { Name = name }));
        Assert.Equal(3, Directory.GetFiles(Worlds).Length);
    }

    [Fact]
    public void RolesAreSetImportedAndListed()
    {
        var permissions = new PermissionService();
        var save = profile.PathValue("savedir");
        Directory.CreateDirectory(save);
        // adminlist.txt starts with a comment line so the test can check that later edits keep it.
        File.WriteAllLines(Path.Combine(save, "adminlist.txt"), ["// List admin players ID  ONE per line"]);
        permissions.Set(profile, "관리자", "Steam_76561198000000001", true);
        permissions.Set(profile, "차단", "Steam_76561198000000001", true);
        var txt = Path.Combine(root, "permitted.txt");
        File.WriteAllLines(txt, ["// exported", "Xbox_2535400000000001", "", "76561198000000002"]);
        // The imported file's comment and blank line are skipped, and a bare numeric id is kept as
        // written.
        permissions.Import(profile, "허용 목록", txt);

        var entries = permissions.List(profile).ToDictionary(e => e.Id);
        // List merges the roles held by one id into a single entry, joined with a middle dot.
        Assert.Equal("관리자 · 차단", entries["Steam_76561198000000001"].Roles);
        Assert.Equal("허용 목록", entries["Xbox_2535400000000001"].Roles);
        Assert.Equal(3, entries.Count);
        // Read returns the ids in file order.
        Assert.Equal(["Xbox_2535400000000001", "76561198000000002"], permissions.Read(profile, "허용 목록"));
        Assert.Equal("permittedlist.txt", PermissionService.Files["허용 목록"]);

        permissions.Set(profile, "관리자", "Steam_76561198000000001", false);
        Assert.Empty(permissions.Read(profile, "관리자"));
        // The comment the server wrote at the top stays.
        Assert.Equal(["// List admin players ID  ONE per line"], File.ReadAllLines(Path.Combine(save, "adminlist.txt")));
    }

    /// <summary>
    /// Accepted: a bare 17-digit id, Steam_ with 17 digits and PlayFab_ with 16 hex characters.
    /// Refused: a short Steam id, a lower-case prefix, free text, and an id holding a newline,
    /// which would add a second line to a file kept one id per line.
    /// </summary>
    [Theory]
    [InlineData("76561198000000001", true)]
    [InlineData("Steam_76561198000000001", true)]
    [InlineData("PlayFab_A1B2C3D4E5F60718", true)]
    [InlineData("Steam_123", false)]
    [InlineData("steam_76561198000000001", false)]
    [InlineData("Player One", false)]
    [InlineData("Steam_76561198000000001\nXbox_1", false)]
    public void PlatformIdsAreValidated(string id, bool valid)
    {
        var error = Record.Exception(() => PermissionService.ValidateId(id));
        Assert.Equal(valid, error is null);
        if (!valid) Assert.IsType<InvalidDataException>(error);
    }

    [Fact]
    public void AnImportWithOneInvalidIdChangesNoList()
    {
        var txt = Path.Combine(root, "bad.txt");
        File.WriteAllLines(txt, ["Steam_76561198000000001", "nobody"]);
        // The valid first line is not written either, since the whole import fails on nobody.
        Assert.Throws<InvalidDataException>(() => new PermissionService().Import(profile, "차단", txt));
        // Read also refuses a role name that is not one of the service's roles.
        Assert.Throws<InvalidDataException>(() => new PermissionService().Read(profile, "운영자"));
        Assert.Empty(new PermissionService().List(profile));
    }

    // With the PRO lock in place (authorize throws), no change reaches the save folder.
    [Fact]
    public async Task AuthorizeStopsEveryChangeBeforeItTouchesFiles()
    {
        // The callback given to each service throws, so any change it guards fails before writing.
        Action locked = () => throw new ProLicenseRequiredException();
        await Assert.ThrowsAsync<ProLicenseRequiredException>(() => new WorldService(locked).ImportAsync(profile, World(Path.Combine(root, "in"), "Saga")));
        Assert.Throws<ProLicenseRequiredException>(() => new PermissionService(locked).Set(profile, "관리자", "Steam_76561198000000001", true));
        // No save folder means neither the import nor Set created anything.
        Assert.False(Directory.Exists(profile.PathValue("savedir")));
    }

    [Theory]
    [InlineData("2456", "2456-2457")]
    [InlineData("80", null)]
    [InlineData("abc", null)]
    public void FirewallSettingsCoverThePortAndTheNext(string port, string? ports)
    {
        profile.Values["port"] = port;
        // Port 2456 gives the range 2456-2457 and the server program under the install folder;
        // port 80 and a non-number throw InvalidDataException.
        if (ports is null) { Assert.Throws<InvalidDataException>(() => FirewallSettings.FromProfile(profile)); return; }
        var settings = FirewallSettings.FromProfile(profile);
        Assert.Equal((ports, Path.Combine(profile.PathValue("install"), "valheim_server.exe")), (settings.Ports, settings.Program));
    }
}
