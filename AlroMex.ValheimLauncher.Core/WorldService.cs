namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// One world in the save folder: Size counts its .fwl and .db, Updated is the later write time.
/// </summary>
public sealed record WorldInfo(string Name, string Format, long Size, DateTimeOffset Updated);

/// <summary>
/// The worlds in a profile's save folder. authorize runs before every change.
/// </summary>
public sealed class WorldService(Action? authorize = null)
{
    readonly Action? authorize = authorize;

    // The dedicated server keeps each world as <savedir>/worlds_local/<name>.fwl with <name>.db,
    // and its own backups of them as .fwl.old and .db.old.
    static readonly string[] Extensions = [".fwl.old", ".db.old", ".fwl", ".db"];

    static string Folder(ServerProfile profile) => SafeFiles.Child(profile.PathValue("savedir"), "worlds_local");

    static string WorldFile(string folder, string name, string extension)
    {
        ConfigurationValidation.WorldName(name);
        return SafeFiles.Child(folder, name + extension);
    }

    /// <summary>
    /// Every .fwl in worlds_local, sorted by name; a missing folder lists nothing.
    /// </summary>
    public IReadOnlyList<WorldInfo> List(ServerProfile profile)
    {
        var folder = Folder(profile);
        if (!Directory.Exists(folder)) return [];
        SafeFiles.NoLinks(folder);
        return Directory.EnumerateFiles(folder, "*.fwl").Select(fwl =>
        {
            var db = Path.ChangeExtension(fwl, ".db");
            var files = File.Exists(db) ? new[] { new FileInfo(fwl), new FileInfo(db) } : [new FileInfo(fwl)];
            return new WorldInfo(Path.GetFileNameWithoutExtension(fwl), files.Length == 2 ? ".fwl · .db" : ".fwl · .db 없음", files.Sum(f => f.Length), files.Max(f => new DateTimeOffset(f.LastWriteTimeUtc)).ToLocalTime());
        }).OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The world's files that exist, with the server's .old backups.
    /// </summary>
    IReadOnlyList<string> SidecarFiles(ServerProfile profile, WorldInfo world)
    {
        var folder = Folder(profile);
        return Extensions.Select(e => WorldFile(folder, world.Name, e)).Where(File.Exists).ToArray();
    }

    /// <summary>
    /// Copies a .fwl with the .db beside it, or every such pair in a folder (or in its
    /// worlds_local), together with their .old backups. A world whose name exists is refused before
    /// anything is copied; a failed copy removes what it wrote.
    /// </summary>
    public async Task ImportAsync(ServerProfile profile, string path, CancellationToken ct = default)
    {
        authorize?.Invoke();
        var source = Directory.Exists(Path.Combine(path, "worlds_local")) ? Path.Combine(path, "worlds_local") : path;
        var worlds = Directory.Exists(source) ? Directory.EnumerateFiles(source, "*.fwl").ToArray()
            : File.Exists(path) && path.EndsWith(".fwl", StringComparison.OrdinalIgnoreCase) ? [path] : throw new FileNotFoundException("가져올 월드 파일(.fwl)이나 폴더가 없습니다.", path);
        if (worlds.Length == 0) throw new InvalidDataException("폴더에 월드 파일(.fwl)이 없습니다.");
        var existing = List(profile);
        foreach (var fwl in worlds)
        {
            var name = Path.GetFileNameWithoutExtension(fwl);
            ConfigurationValidation.WorldName(name);
            if (!File.Exists(Path.ChangeExtension(fwl, ".db"))) throw new InvalidDataException("월드 데이터 파일(.db)이 .fwl과 같은 폴더에 없습니다: " + name);
            if (existing.Any(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new IOException("이미 존재하는 월드입니다: " + name);
        }
        var folder = Folder(profile);
        SafeFiles.ValidateDirectory(folder);
        Directory.CreateDirectory(folder);
        List<string> written = [];
        try
        {
            foreach (var fwl in worlds)
                foreach (var extension in Extensions)
                {
                    var file = Path.ChangeExtension(fwl, null) + extension;
                    if (!File.Exists(file)) continue;
                    var target = WorldFile(folder, Path.GetFileNameWithoutExtension(fwl), extension);
                    await SafeFiles.CopyFileAsync(file, target, ct);
                    written.Add(target);
                }
        }
        catch
        {
            foreach (var file in written) File.Delete(file);
            throw;
        }
    }

    /// <summary>
    /// Writes the world's .fwl to file and its .db beside it under the same name.
    /// </summary>
    public void Export(ServerProfile profile, WorldInfo world, string file)
    {
        authorize?.Invoke();
        var folder = Folder(profile);
        string fwl = WorldFile(folder, world.Name, ".fwl"), db = WorldFile(folder, world.Name, ".db");
        if (!File.Exists(fwl) || !File.Exists(db)) throw new FileNotFoundException("월드의 .fwl 또는 .db 파일이 없습니다: " + world.Name);
        SafeFiles.NoLinks(fwl); SafeFiles.NoLinks(db);
        File.Copy(fwl, file, true);
        File.Copy(db, Path.ChangeExtension(file, ".db"), true);
    }

    /// <summary>
    /// Renames every file of the world. A name used by another world is refused; the profile's
    /// world setting follows when it named this world.
    /// </summary>
    public Task RenameAsync(ServerProfile profile, WorldInfo world, string name, CancellationToken ct = default)
    {
        authorize?.Invoke();
        ConfigurationValidation.WorldName(name);
        var folder = Folder(profile);
        if (List(profile).Any(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && !w.Name.Equals(world.Name, StringComparison.OrdinalIgnoreCase))) throw new IOException("이미 존재하는 월드입니다: " + name);
        if (SidecarFiles(profile, world).Count == 0) throw new FileNotFoundException("월드 파일이 없습니다: " + world.Name);
        ct.ThrowIfCancellationRequested();
        List<(string From, string To)> moved = [];
        try
        {
            foreach (var extension in Extensions)
            {
                var file = WorldFile(folder, world.Name, extension);
                if (!File.Exists(file)) continue;
                var target = WorldFile(folder, name, extension);
                File.Move(file, target);
                moved.Add((file, target));
            }
        }
        catch
        {
            // Files already moved go back, so the world is never left split between two names.
            foreach (var (from, to) in Enumerable.Reverse(moved)) File.Move(to, from);
            throw;
        }
        if (profile.Get("world") == world.Name) profile.Values["world"] = name;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes the world's .fwl, .db and their .old backups for good.
    /// </summary>
    public Task DeleteAsync(ServerProfile profile, WorldInfo world, CancellationToken ct = default)
    {
        authorize?.Invoke();
        var files = SidecarFiles(profile, world);
        if (files.Count == 0) throw new FileNotFoundException("월드 파일이 없습니다: " + world.Name);
        ct.ThrowIfCancellationRequested();
        foreach (var file in files) { SafeFiles.NoLinks(file); File.Delete(file); }
        return Task.CompletedTask;
    }
}
