/*
 * Creates, lists, verifies, restores, imports and retires backups of a profile's save folder.
 * CreateAsync copies the save data into a staging folder, hashes each file into a BackupManifest,
 * adds the exported profile and the manifest, then either zips or renames the staging folder, and
 * writes an id.index.json beside it last. List finds backups only through those index files.
 * VerifyAsync checks counts, lengths and SHA-256 hashes against the manifest for both the zip and
 * folder forms, and RestoreAsync and ImportAsync run it before changing anything. The optional
 * authorize callback runs first in every public operation except List.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// RelativePath is relative to the backup's data folder and uses '/' so it matches zip entry names.
/// The zip branch of VerifyAsync compares Sha256 with Convert.ToHexString output, so it must be
/// stored in that uppercase hex form.
/// </summary>
public sealed record BackupEntry(string RelativePath, long Length, string Sha256);

public sealed class BackupManifest
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// The Id in "N" format (32 hex digits, no dashes) names the zip or folder and its index file.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProfileId { get; set; }
    public string World { get; set; } = "";
    public string Build { get; set; } = "";
    public string Kind { get; set; } = "수동 백업";
    /// <summary>
    /// List sorts by Created, newest first, and ApplyRetention compares it with the retention
    /// cutoff.
    /// </summary>
    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;
    public List<BackupEntry> Files { get; set; } = [];
    /// <summary>
    /// When this is null, VerifyAsync skips the profile.json check.
    /// </summary>
    public string? ProfileSha256 { get; set; }
}

/// <summary>
/// Size is the zip length, or the total length of the files in a folder backup.
/// </summary>
public sealed record BackupInfo(string Path, BackupManifest Manifest, long Size);

public sealed class BackupService(Action? authorize = null)
{
    /// <summary>
    /// Each index file is parsed on its own. A backup whose index fails with an IO or JSON error,
    /// has a version other than 1, or has neither a zip nor a folder is left out rather than
    /// failing the whole list.
    /// </summary>
    public IReadOnlyList<BackupInfo> List(ServerProfile profile)
    {
        var root = profile.PathValue("backupPath");
        if (!Directory.Exists(root)) return [];
        return Directory.EnumerateFiles(root, "*.index.json").Select(file =>
        {
            try
            {
                SafeFiles.NoLinks(file);
                var m = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(file), ConfigurationStore.JsonOptions);
                if (m is not { Version: 1 }) return null;
                var path = SafeFiles.Child(root, m.Id.ToString("N"));
                // If both forms exist, the zip wins.
                var actual = File.Exists(path + ".zip") ? path + ".zip" : Directory.Exists(path) ? path : null;
                return actual != null ? new BackupInfo(actual, m, File.Exists(actual) ? new FileInfo(actual).Length : SafeFiles.Files(actual).Sum(f => new FileInfo(f).Length)) : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException) { return null; }
        }).OfType<BackupInfo>().OrderByDescending(x => x.Manifest.Created).ToArray();
    }

    public async Task<BackupInfo> CreateAsync(ServerProfile profile, string kind, Action<string> log, CancellationToken ct = default)
    {
        // An exception thrown by authorize stops the call before any file is touched.
        authorize?.Invoke();
        var source = profile.PathValue("savedir");
        var root = profile.PathValue("backupPath");
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("저장 데이터 폴더가 없습니다. 서버를 먼저 실행하거나 월드를 가져오세요.");
        // Checking both directions prevents copying the backups into themselves and prevents the
        // backup root from sitting inside the data being backed up.
        if (SafeFiles.Contains(source, root) || SafeFiles.Contains(root, source)) throw new IOException("저장 폴더와 백업 폴더가 겹칩니다.");
        SafeFiles.ValidateDirectory(root);
        Directory.CreateDirectory(root);
        var manifest = new BackupManifest { ProfileId = profile.Id, World = profile.Get("world", ""), Build = SteamInstaller.InstalledBuild(profile.PathValue("install")), Kind = kind };
        // The ".creating-" prefix keeps the staging folder from matching the final name or the
        // "*.index.json" pattern that List scans.
        var staging = SafeFiles.Child(root, ".creating-" + manifest.Id.ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var copied = Path.Combine(staging, "data");
            await SafeFiles.CopyDirectoryAsync(source, copied, ct);
            foreach (var file in SafeFiles.Files(copied))
            {
                ct.ThrowIfCancellationRequested();
                // Backslashes become '/' so that "data/" + RelativePath matches the entry names
                // that ZipFile creates.
                var relative = Path.GetRelativePath(copied, file).Replace('\\', '/');
                manifest.Files.Add(new(relative, new FileInfo(file).Length, await SafeFiles.HashAsync(file, ct)));
            }
            if (manifest.Files.Count == 0) throw new InvalidDataException("백업할 저장 파일이 없습니다.");
            await File.WriteAllTextAsync(Path.Combine(staging, "profile.json"), ConfigurationStore.ExportProfile(profile), ct);
            // The profile hash must go into the manifest before the manifest is written, or the
            // stored manifest would lack it.
            manifest.ProfileSha256 = await SafeFiles.HashAsync(Path.Combine(staging, "profile.json"), ct);
            await File.WriteAllTextAsync(Path.Combine(staging, "manifest.json"), JsonSerializer.Serialize(manifest, ConfigurationStore.JsonOptions), ct);
            var final = SafeFiles.Child(root, manifest.Id.ToString("N"));
            // Any value other than "ZIP" keeps a plain folder, which is moved into place.
            if (profile.Get("compression", "ZIP") == "ZIP")
            {
                // The zip is built under a ".partial" name and only renamed once complete, so a
                // half-written archive never carries the final name.
                var temp = final + ".zip.partial";
                await Task.Run(() => ZipFile.CreateFromDirectory(staging, temp, CompressionLevel.Optimal, false), ct);
                ct.ThrowIfCancellationRequested();
                File.Move(temp, final + ".zip");
                final += ".zip";
                SafeFiles.RemoveStaging(root, staging);
            }
            else Directory.Move(staging, final);
            // Writing the index last means List only sees backups whose data is fully in place.
            SafeFiles.AtomicText(SafeFiles.Child(root, manifest.Id.ToString("N") + ".index.json"), JsonSerializer.Serialize(manifest, ConfigurationStore.JsonOptions));
            log("백업 완료: " + manifest.Id.ToString("N"));
            return new BackupInfo(final, manifest, File.Exists(final) ? new FileInfo(final).Length : manifest.Files.Sum(f => f.Length));
        }
        finally
        {
            // This runs on both success and failure, so a cancelled or failed run leaves no
            // staging folder or partial zip behind.
            SafeFiles.RemoveStaging(root, staging);
            var partial = SafeFiles.Child(root, manifest.Id.ToString("N") + ".zip.partial");
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    public async Task<BackupManifest> VerifyAsync(BackupInfo backup, CancellationToken ct = default)
    {
        authorize?.Invoke();
        SafeFiles.NoLinks(backup.Path);
        if (File.Exists(backup.Path))
        {
            // The limits are 100,000 entries and 100 << 30 bytes (100 GiB) of uncompressed data,
            // checked before anything is read.
            using var zip = ZipFile.OpenRead(backup.Path); if (zip.Entries.Count > 100_000 || zip.Entries.Sum(e => e.Length) > 100L << 30) throw new InvalidDataException("백업 크기 또는 파일 수 제한 초과");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each entry name is resolved under the temp directory only to compare names
            // case-insensitively. In the high 16 bits of ExternalAttributes, a Unix file type of
            // 0xA000 marks a symbolic link.
            foreach (var e in zip.Entries) { var check = SafeFiles.Child(Path.GetTempPath(), e.FullName); if (!names.Add(check) || ((e.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("중복 또는 링크 항목이 있는 백업입니다."); }
            var entry = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("백업 매니페스트가 없습니다.");
            using var stream = entry.Open();
            var manifest = await JsonSerializer.DeserializeAsync<BackupManifest>(stream, ConfigurationStore.JsonOptions, ct) ?? throw new InvalidDataException("잘못된 매니페스트입니다.");
            ValidateManifest(manifest, backup);
            if (manifest.ProfileSha256 != null)
            {
                var profileEntry = zip.GetEntry("profile.json") ?? throw new InvalidDataException("백업 설정 파일이 없습니다.");
                await using var input = profileEntry.Open();
                if (Convert.ToHexString(await SHA256.HashDataAsync(input, ct)) != manifest.ProfileSha256) throw new InvalidDataException("백업 설정 파일 무결성 검사 실패");
            }
            foreach (var file in manifest.Files)
            {
                SafeFiles.Child(Path.GetTempPath(), file.RelativePath);
                var e = zip.GetEntry("data/" + file.RelativePath) ?? throw new InvalidDataException("백업에서 누락된 파일: " + file.RelativePath);
                await using var input = e.Open();
                var h = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
                if (e.Length != file.Length || h != file.Sha256) throw new InvalidDataException("백업 파일 무결성 검사 실패: " + file.RelativePath);
            }
            // Directory entries have an empty Name and are not counted. Any extra file under data/
            // beyond the manifest's list makes the counts differ.
            if (zip.Entries.Count(e => e.FullName.StartsWith("data/") && !string.IsNullOrEmpty(e.Name)) != manifest.Files.Count) throw new InvalidDataException("목록에 없는 백업 파일이 있습니다.");
            return manifest;
        }
        else
        {
            // The folder form must pass the same manifest, profile hash, per-file and extra-file
            // checks as the zip form.
            var local = JsonSerializer.Deserialize<BackupManifest>(await File.ReadAllTextAsync(Path.Combine(backup.Path, "manifest.json"), ct), ConfigurationStore.JsonOptions)!; ValidateManifest(local, backup);
            if (local.ProfileSha256 != null && (!File.Exists(Path.Combine(backup.Path, "profile.json")) || await SafeFiles.HashAsync(Path.Combine(backup.Path, "profile.json"), ct) != local.ProfileSha256)) throw new InvalidDataException("백업 설정 파일 무결성 검사 실패");
            var data = Path.Combine(backup.Path, "data");
            foreach (var file in local.Files)
            {
                var path = SafeFiles.Child(data, file.RelativePath);
                if (!File.Exists(path) || new FileInfo(path).Length != file.Length || await SafeFiles.HashAsync(path, ct) != file.Sha256) throw new InvalidDataException("백업 파일 무결성 검사 실패: " + file.RelativePath);
            }
            if (SafeFiles.Files(data).Count() != local.Files.Count) throw new InvalidDataException("목록에 없는 백업 파일이 있습니다.");
            return local;
        }
    }

    /// <summary>
    /// Id and ProfileId must match the manifest the caller already holds. The file list must be
    /// non-empty with no paths that repeat case-insensitively, and the world name must pass
    /// validation.
    /// </summary>
    private static void ValidateManifest(BackupManifest manifest, BackupInfo backup)
    {
        if (manifest.Version != 1 || manifest.Id != backup.Manifest.Id || manifest.ProfileId != backup.Manifest.ProfileId ||
            manifest.Files.Count == 0 || manifest.Files.Select(f => f.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count) throw new InvalidDataException("백업 매니페스트가 올바르지 않습니다.");
        ConfigurationValidation.WorldName(manifest.World);
    }

    /// <summary>
    /// The steps run in order: verify the backup, take a protective backup of non-empty current
    /// saves, extract into a sibling staging folder, verify the extracted copy, validate the merged
    /// settings, and only then swap folders. Any failure before the swap leaves the current world
    /// in place.
    /// </summary>
    public async Task RestoreAsync(ServerProfile profile, BackupInfo backup, Action<string> log, CancellationToken ct = default)
    {
        authorize?.Invoke();
        var manifest = await VerifyAsync(backup, ct);
        if (manifest.ProfileId != profile.Id) throw new InvalidOperationException("다른 프로필의 백업입니다. 해당 프로필에서 복원하세요.");
        var target = profile.PathValue("savedir");
        SafeFiles.ValidateDirectory(target);
        if (Directory.Exists(target) && SafeFiles.Files(target).Any()) await CreateAsync(profile, "복원 전 보호 백업", log, ct);
        var staging = target + ".restore-" + Guid.NewGuid().ToString("N");
        // The staging copy is removed once the restore ends, whether it succeeded or failed.
        try
        {
            if (File.Exists(backup.Path)) await SafeFiles.ExtractZipAsync(backup.Path, staging, ct); else await SafeFiles.CopyDirectoryAsync(backup.Path, staging, ct);
            // Staging is a folder, so this second check uses the folder branch and confirms that
            // extraction reproduced every hashed file.
            await VerifyAsync(new BackupInfo(staging, manifest, backup.Size), ct);
            var settings = Path.Combine(staging, "profile.json");
            if (!File.Exists(settings) || new FileInfo(settings).Length > 1_000_000) throw new InvalidDataException("백업의 profile.json을 확인할 수 없어 복원을 중단했습니다. 현재 월드는 변경하지 않았습니다.");
            var incoming = JsonSerializer.Deserialize<ServerProfile>(await File.ReadAllTextAsync(settings, ct), ConfigurationStore.JsonOptions) ?? throw new InvalidDataException("백업 설정 형식이 올바르지 않습니다.");
            var restored = profile.Clone(); WorldOptions.RestoreSettings(incoming, restored); restored.Values["world"] = manifest.World; ConfigurationValidation.Validate(restored, false); ct.ThrowIfCancellationRequested();
            // The timestamp down to ten-thousandths of a second keeps repeated restores from
            // colliding on the rollback folder name.
            var rollback = target + ".before-restore-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-ffff");
            // If the current folder was moved aside but the new data could not take its place, the
            // old folder is moved back before the error is rethrown.
            try { if (Directory.Exists(target)) Directory.Move(target, rollback); Directory.Move(Path.Combine(staging, "data"), target); } catch { if (!Directory.Exists(target) && Directory.Exists(rollback)) Directory.Move(rollback, target); throw; }
            // Profile values and flags change only after the save folder swap has succeeded.
            profile.Values = restored.Values; profile.Flags = restored.Flags; log("복원 완료 · 이전 저장 폴더 보존: " + rollback);
        }
        finally { SafeFiles.RemoveStaging(Path.GetDirectoryName(target)!, staging); }
    }

    public void MoveToTrash(ServerProfile profile, BackupInfo backup)
    {
        authorize?.Invoke();
        var root = profile.PathValue("backupPath");
        // Only backups under this profile's backup root can be trashed.
        if (!SafeFiles.Contains(root, backup.Path)) throw new IOException("이 프로필이 관리하는 백업이 아닙니다.");
        SafeFiles.NoLinks(backup.Path);
        var trash = SafeFiles.Child(root, "trash"); Directory.CreateDirectory(trash);
        var destination = Path.Combine(trash, Path.GetFileName(backup.Path));
        if (File.Exists(backup.Path)) File.Move(backup.Path, destination); else Directory.Move(backup.Path, destination);
        var index = SafeFiles.Child(root, backup.Manifest.Id.ToString("N") + ".index.json");
        // Moving the index too removes the backup from List.
        if (File.Exists(index)) File.Move(index, Path.Combine(trash, Path.GetFileName(index)));
    }

    public int ApplyRetention(ServerProfile profile)
    {
        authorize?.Invoke();
        // The retention value is read in days with bounds 1 and 36500.
        var days = ConfigurationValidation.Number(profile, "retention", 1, 36500); var cutoff = DateTimeOffset.Now.AddDays(-days); var all = List(profile); int moved = 0;
        // List is sorted newest first, so Skip(1) always keeps the newest backup. With 7 days and
        // backups aged 10 and 20 days, only the 20-day one is trashed.
        foreach (var backup in all.Skip(1).Where(b => b.Manifest.Created < cutoff)) { MoveToTrash(profile, backup); moved++; }
        return moved;
    }

    public async Task ImportAsync(ServerProfile profile, string source, CancellationToken ct)
    {
        authorize?.Invoke();
        SafeFiles.NoLinks(source);
        BackupManifest original; using (var zip = ZipFile.OpenRead(source))
        {
            // The manifest entry may be at most 16 << 20 bytes (16 MiB).
            var manifestEntry = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("T2 백업 매니페스트가 없습니다."); if (manifestEntry.Length > 16L << 20) throw new InvalidDataException("매니페스트 크기 제한 초과");
            await using var input = manifestEntry.Open(); original = await JsonSerializer.DeserializeAsync<BackupManifest>(input, ConfigurationStore.JsonOptions, ct) ?? throw new InvalidDataException("매니페스트 형식 오류");
        }
        // The archive is checked against its own manifest, so the Id and ProfileId comparisons
        // pass, while sizes, hashes and entry rules are still enforced.
        await VerifyAsync(new(source, original, 0), ct);
        var root = profile.PathValue("backupPath"); Directory.CreateDirectory(root); var id = Guid.NewGuid(); var destination = SafeFiles.Child(root, id.ToString("N") + ".zip"); var partial = destination + ".partial";
        try
        {
            await using (var input = File.OpenRead(source)) await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write)) await input.CopyToAsync(output, ct);
            // The copy is verified again because the archive is rewritten and kept from this copy,
            // not from the source.
            await VerifyAsync(new(partial, original, 0), ct);
            // The imported backup gets a fresh Id and is bound to this profile, so RestoreAsync
            // accepts it here.
            original.Id = id; original.ProfileId = profile.Id; original.Kind = "외부 백업 가져옴";
            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Update))
            {
                // profile.json is not changed, so ProfileSha256 still matches after the manifest
                // entry is replaced.
                zip.GetEntry("manifest.json")!.Delete(); await using var output = zip.CreateEntry("manifest.json").Open(); await JsonSerializer.SerializeAsync(output, original, ConfigurationStore.JsonOptions, ct);
            }
            ct.ThrowIfCancellationRequested(); File.Move(partial, destination);
            SafeFiles.AtomicText(SafeFiles.Child(root, id.ToString("N") + ".index.json"), JsonSerializer.Serialize(original, ConfigurationStore.JsonOptions));
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}
