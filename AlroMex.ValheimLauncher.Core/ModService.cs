/*
 * Keeps mod packages in per-package folders, each with a package.json, under the install's
 * .t2-mods store, and moves their files into and out of the server install. ImportAsync stages a
 * ZIP or DLL into a files folder and saves its metadata. Enabling copies the staged files into the
 * install and records a hash for each deployed path. Disabling deletes only the files whose hash
 * still matches. Installing, updating, disabling everything and pack import/export are built from
 * these steps. Cleanup is separate: PlanCleanup lists leftovers, and CleanupAsync moves them into
 * a backup folder only if a fresh plan still matches the approved one.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace AlroMex.ValheimLauncher.Core;

/// <summary>Inspects and converts existing mods into launcher-managed packages.</summary>
public sealed class ModService(Action? authorize = null)
{
    /// <summary>
    /// Invoked before the file-changing methods do any work, so an exception from it stops them
    /// before anything is touched.
    /// </summary>
    private readonly Action? gg = authorize;
    /// <summary>
    /// Top-level install entries that cleanup moves aside when present; the list includes .t2-mods
    /// itself, so cleaning also takes the whole package store.
    /// </summary>
    private static readonly string[] CleanupNames = ["BepInEx","doorstop_libs","unstripped_corlib","winhttp.dll","version.dll","doorstop_config.ini",".doorstop_version","start_game_bepinex.sh","start_server_bepinex.sh",".t2-mods"];
    /// <summary>
    /// Read-only pass that finds which CleanupNames exist and totals their file count and bytes for
    /// the caller to show and approve; nothing is moved here.
    /// </summary>
    public ModCleanupPlan PlanCleanup(ServerProfile profile, IEnumerable<ServerProfile>? profiles = null)
    {
        string install = profile.PathValue("install"); SafeFiles.ValidateDirectory(install);
        // Save, backup and log paths of every given profile plus this one; when profiles is null
        // this profile is simply listed twice, which changes nothing.
        string[] reserved = (profiles ?? [profile]).Append(profile).SelectMany(p => new[] { p.PathValue("savedir"), p.PathValue("backupPath"), p.PathValue("logFile") }).ToArray();
        List<string> entries = []; int files = 0; long bytes = 0;
        foreach (string name in CleanupNames)
        {
            string path = SafeFiles.Child(install, name);
            if (!File.Exists(path) && !Directory.Exists(path)) { continue; }
            // Overlap is checked both ways: a savedir placed inside install/BepInEx, or a cleanup
            // entry inside a backup path, aborts the whole plan instead of skipping that entry.
            if (reserved.Any(p => SafeFiles.Contains(path, p) || SafeFiles.Contains(p, path))) { throw new IOException("정리 대상과 월드·백업·서버 로그 경로가 겹칩니다. 저장 경로를 먼저 확인하세요: " + name); }
            // A directory counts all the files SafeFiles.Files returns for it, and a plain file
            // counts as itself.
            string[] targetFiles = Directory.Exists(path) ? SafeFiles.Files(path).ToArray() : [path];
            // Bytes are summed as long, so large trees cannot overflow.
            files += targetFiles.Length; bytes += targetFiles.Sum(f => new FileInfo(f).Length); entries.Add(name);
        }
        return new(install, entries.ToArray(), files, bytes);
    }
    /// <summary>
    /// Moves approved leftovers into a new backup folder and returns that folder's path; gg runs
    /// synchronously before the task starts.
    /// </summary>
    public Task<string> CleanupAsync(ServerProfile profile, ModCleanupPlan approved, IEnumerable<ServerProfile>? profiles, CancellationToken ct)
    {
        gg?.Invoke();
        return Task.Run(() =>
        {
            // The plan is rebuilt inside the task so disk state is compared with what was
            // approved; only the install path and the entry names, in order and
            // case-insensitively, must match, while changed file counts or sizes still proceed.
            ct.ThrowIfCancellationRequested(); var plan = PlanCleanup(profile, profiles);
            if (!plan.InstallPath.Equals(approved.InstallPath, StringComparison.OrdinalIgnoreCase) || !plan.Entries.SequenceEqual(approved.Entries, StringComparer.OrdinalIgnoreCase)) { throw new IOException("정리 대상이 바뀌었습니다. 정리 창을 다시 열어 확인하세요."); }
            if (plan.Entries.Count == 0) { throw new IOException("정리할 기존 모드 파일이 없습니다."); }
            // Backup folder name is a UTC timestamp to the second plus a 32-hex-digit GUID, so two
            // cleanups in the same second still get separate folders.
            string install = plan.InstallPath; string backup = SafeFiles.Child(install, ".t2-mod-cleanup/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            // The manifest is written with status "moving" before any entry moves, so an
            // interrupted run leaves a record of the plan beside whatever was moved.
            Directory.CreateDirectory(backup); string manifest = Path.Combine(backup, "cleanup.json"); SafeFiles.AtomicText(manifest, JsonSerializer.Serialize(new { status = "moving", plan }, ConfigurationStore.JsonOptions));
            // Holds only the entries whose move finished, which are the ones the rollback must
            // return.
            List<string> moved = [];
            try
            {
                foreach (string entry in plan.Entries)
                {
                    ct.ThrowIfCancellationRequested(); string source = SafeFiles.Child(plan.InstallPath, entry), target = SafeFiles.Child(backup, entry);
                    // The entry is added only after Move returns, so an entry whose move threw is
                    // not moved back.
                    if (Directory.Exists(source)) { Directory.Move(source, target); } else { File.Move(source, target); } moved.Add(entry);
                }
                // Status becomes "complete" only after every entry has moved.
                SafeFiles.AtomicText(manifest, JsonSerializer.Serialize(new { status = "complete", plan }, ConfigurationStore.JsonOptions));
                return backup;
            }
            catch (Exception ex)
            {
                List<Exception> rollbackErrors = [];
                // Rollback runs newest first, and each entry is tried on its own so one failure
                // does not stop the others.
                foreach (string entry in moved.AsEnumerable().Reverse()) { try { string source = SafeFiles.Child(plan.InstallPath, entry), target = SafeFiles.Child(backup, entry); if (Directory.Exists(target)) { Directory.Move(target, source); } else { File.Move(target, source); } } catch (Exception e) { rollbackErrors.Add(e); } }
                // If any rollback step failed, the original error comes first in the
                // AggregateException, followed by the rollback errors, and the message names the
                // backup folder; otherwise the original exception is rethrown with the moved
                // entries back in place.
                if (rollbackErrors.Count > 0) { throw new IOException("정리 중 일부 파일을 되돌리지 못했습니다. 원본 보관 폴더를 확인하세요: " + backup, new AggregateException(rollbackErrors.Prepend(ex))); }
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// Asks ModValidation.HasLoader whether a loader is present in the install folder.
    /// </summary>
    public bool LoaderReady(ServerProfile profile) => ModValidation.HasLoader(profile.PathValue("install"));
    /// <summary>
    /// Returns null when the package is already enabled or could be enabled, otherwise a
    /// user-facing reason. It runs the same checks as the enable path of SetEnabledCoreAsync
    /// without copying anything: a staged DLL, acceptance by ModValidation.Enable, and no existing
    /// non-config file at any target. Exceptions of the four listed types become their message; any
    /// other exception propagates.
    /// </summary>
    public string? EnableIssue(ServerProfile profile, ModPackage package)
    {
        if (package.Enabled) { return null; }
        try
        {
            string folder = Root(profile), staged = SafeFiles.Child(folder, package.Id.ToString("N") + "/files");
            string[] stagedFiles = SafeFiles.Files(staged).ToArray();
            if (!stagedFiles.Any(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) { return "보관된 모드 파일이 없습니다. 이 항목을 삭제한 뒤 원본 ZIP·DLL을 다시 설치해 주세요."; }
            ModValidation.Enable(profile, package, staged, List(profile));
            foreach (string source in stagedFiles)
            {
                string relative = Path.GetRelativePath(staged, source);
                // Config files are exempt because enabling copies them only when missing and never
                // overwrites them.
                if (relative.Replace('\\', '/').StartsWith("BepInEx/config/", StringComparison.OrdinalIgnoreCase)) { continue; }
                string target = SafeFiles.Child(profile.PathValue("install"), relative);
                if (File.Exists(target)) { return "같은 위치에 파일이 있어 켤 수 없습니다: " + relative + "\n다시 설치하려면 ‘기존 모드 정리’를 이용하세요. 전체 모드·설정·목록이 정리되며 원본은 보관합니다."; }
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException) { return ex.Message; }
    }
    /// <summary>Install Nexus/R2MM, Thunderstore, DLL files. ZIP/DLL can be many.</summary>
    public async Task<IReadOnlyList<ModInstallResult>> InstallFilesAsync(ServerProfile profile, IEnumerable<string> files,
        Action<string> log, CancellationToken ct)
    {
        // Runs in two phases: each distinct file is matched or imported and queued, then the
        // queued packages are enabled. Every file or package adds its own result entry rather than
        // stopping the batch, except for exception types outside the caught list and cancellation.
        gg?.Invoke();
        if (!SteamInstaller.IsInstalled(profile.PathValue("install"))) { throw new InvalidOperationException("서버를 먼저 설치한 뒤 모드를 설치해 주세요."); }
        List<ModInstallResult> results = [];
        List<ModPackage> pending = [];
        // The same path chosen twice, with any casing, is processed once.
        foreach (string file in files.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                log($"모드 파일 확인: {Path.GetFileName(file)}");
                string hash = await SafeFiles.HashAsync(file, ct);
                // The package list is reloaded for every file so packages imported earlier in this
                // loop count; for example, a second copy of a ZIP under another name matches the
                // first by hash and is not imported again.
                IReadOnlyList<ModPackage> known = List(profile);
                ModPackage? package = known.FirstOrDefault(p => p.Hash == hash);
                if (package is null)
                {
                    ModPackage imported = await ImportAsync(profile, file, ct);
                    package = imported;
                    // The match is by PackageId when the import has one, otherwise by name
                    // case-insensitively. A new hash with a known identity is moved to trash again
                    // and reported, so updates must go through UpdateAsync.
                    if (known.Any(p => imported.PackageId.Length > 0 ? p.PackageId == imported.PackageId : p.Name.Equals(imported.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        Remove(profile, imported);
                        results.Add(new(imported.Name, false, "이미 등록된 모드입니다. 목록의 ‘관리 → 새 파일로 업데이트’를 이용하세요."));
                        continue;
                    }
                }
                if (package.Enabled) { results.Add(new(package.Name, true, "이미 설치되어 켜져 있습니다.")); continue; }
                // A package reached through two files is queued once, compared by Id.
                if (pending.All(p => p.Id != package.Id)) { pending.Add(package); }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.Text.Json.JsonException)
            { results.Add(new(Path.GetFileName(file), false, ex.Message)); }
        }
        // Loaders are enabled before ordinary mods so dependent packages can pass validation.
        bool progress; do
        {
            // The loop works in rounds and repeats while a round made progress. With A depending
            // on B and queued as A, B: round 1 skips A and enables B, round 2 enables A, and the
            // loop ends once nothing is left.
            progress = false;
            // Loaders sort first and the rest keep their queue order; ToArray snapshots the queue
            // so packages can be removed from it inside the loop.
            foreach (ModPackage package in pending.OrderByDescending(p => p.IsLoader).ToArray())
            {
                ct.ThrowIfCancellationRequested(); if (EnableIssue(profile, package) is not null) { continue; }
                try { await SetEnabledAsync(profile, package, true, ct); results.Add(new(package.Name, true, "설치 완료 · 다음 서버 시작부터 적용됩니다.")); log($"모드 설치 완료: {package.Name}"); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
                { results.Add(new(package.Name, false, "파일은 등록했지만 켜지 못했습니다. " + ex.Message)); }
                // The package leaves the queue even when enabling threw, so a failure is reported
                // once and never retried.
                pending.Remove(package); progress = true;
            }
        } while (progress && pending.Count > 0);
        // What is left never passed EnableIssue, and its current reason is appended to the result.
        foreach (ModPackage package in pending)
        { results.Add(new(package.Name, false, "파일은 등록되어 있습니다. " + EnableIssue(profile, package))); }
        return results;
    }
    /// <summary>
    /// The package store is the .t2-mods folder directly under the install, one subfolder per
    /// package Id.
    /// </summary>
    private static string Root(ServerProfile profile) => SafeFiles.Child(profile.PathValue("install"), ".t2-mods");
    public IReadOnlyList<ModPackage> List(ServerProfile profile)
    {
        // No store means no packages. Only subfolders holding a package.json directly count, so
        // .export- staging folders are skipped, and so are .import- staging folders, whose
        // package.json files sit one level deeper.
        string root = Root(profile); if (!Directory.Exists(root)) { return []; }
        // Each file passes SafeFiles.NoLinks before it is read; a package.json that deserializes
        // to null throws instead of being skipped.
        return Directory.EnumerateDirectories(root).Select(dir => SafeFiles.Child(dir, "package.json")).Where(File.Exists)
            .Select(file => { SafeFiles.NoLinks(file); return JsonSerializer.Deserialize<ModPackage>(File.ReadAllText(file), ConfigurationStore.JsonOptions)
                                                            ?? throw new InvalidDataException("모드 등록 파일이 올바르지 않습니다."); }).ToArray();
    }

    /// <summary>
    /// Stages an archive as a new, disabled package. The name starts as the file name without
    /// extension, so "MyMod.zip" gives "MyMod", until a manifest overrides it. Any failure removes
    /// the package folder.
    /// </summary>
    public async Task<ModPackage> ImportAsync(ServerProfile profile, string archive, CancellationToken ct)
    {
        gg?.Invoke();
        ModPackage package = new() { Name = Path.GetFileNameWithoutExtension(archive), Hash = await SafeFiles.HashAsync(archive, ct) };
        // The folder is created before the try, but the catch below still removes it through
        // RemoveStaging.
        string dir = SafeFiles.Child(Root(profile), package.Id.ToString("N")); Directory.CreateDirectory(dir);
        try
        {
            string unpacked = Path.Combine(dir, "files"); Directory.CreateDirectory(unpacked);
            if (archive.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                string target = SafeFiles.Child(unpacked, "BepInEx/plugins/" + Path.GetFileName(archive));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(archive, target);
            }
            else if (archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // The ZIP is unpacked beside files; only the paths that MapPackage returns are
                // copied into files.
                string extract = Path.Combine(dir, "archive");
                await SafeFiles.ExtractZipAsync(archive, extract, ct);
                // Thunderstore metadata, when present, provides dependency guidance.
                string? manifest = SafeFiles.Files(extract).FirstOrDefault(f => Path.GetFileName(f).Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
                // The first manifest.json found anywhere in the extracted tree is used.
                if (manifest is not null)
                {
                    using JsonDocument doc = JsonDocument.Parse(await File.ReadAllTextAsync(manifest, ct));
                    // A missing or null name keeps the file-based name; a null version becomes
                    // empty, and a non-array dependencies value makes EnumerateArray throw
                    // InvalidOperationException.
                    if (doc.RootElement.TryGetProperty("name", out JsonElement name)) { package.Name = name.GetString() ?? package.Name; }
                    if (doc.RootElement.TryGetProperty("version_number", out JsonElement version)) { package.Version = version.GetString() ?? ""; }
                    if (doc.RootElement.TryGetProperty("dependencies", out JsonElement deps)) { package.Dependencies = deps.EnumerateArray().Select(d => d.GetString() ?? "").ToArray(); }
                }
                package.PackageId = ModValidation.Identity(archive, package);
                // Copies run without overwrite, so two sources mapped to the same path throw and
                // abort the import.
                foreach ((string source, string mapped) in ModValidation.MapPackage(extract, package.Id))
                {
                    string target = SafeFiles.Child(unpacked, mapped);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(source, target, false);
                }
            }
            else { throw new InvalidDataException("로컬 모드 ZIP 또는 DLL을 선택하세요."); }
            // At least one staged DLL is required, whatever the archive type.
            if (!SafeFiles.Files(unpacked).Any(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) { throw new InvalidDataException("설치 가능한 BepInEx DLL을 찾지 못했습니다."); }
            package.IsLoader = File.Exists(Path.Combine(unpacked, "BepInEx", "core", "BepInEx.dll"));
            // package.json is written last, so List only sees a package whose files are fully
            // staged.
            Save(profile, package); return package;
        }
        catch { SafeFiles.RemoveStaging(Root(profile), dir); throw; }
    }

    /// <summary>Deploy only missing files. Existing server/config files always win.</summary>
    public Task SetEnabledAsync(ServerProfile profile, ModPackage package, bool enabled, CancellationToken ct)
        => SetEnabledCoreAsync(profile, package, enabled, ct);

    /// <summary>
    /// Does nothing when the state already matches. Passing checkDependents as false skips
    /// ModValidation.Disable, which UpdateAsync and DisableAllAsync use after running their own
    /// checks.
    /// </summary>
    private async Task SetEnabledCoreAsync(ServerProfile profile, ModPackage package, bool enabled, CancellationToken ct, bool checkDependents = true)
    {
        gg?.Invoke(); if (package.Enabled == enabled) { return; }
        string install = profile.PathValue("install"), dir = SafeFiles.Child(Root(profile), package.Id.ToString("N"));
        if (enabled)
        {
            // Every target is checked for conflicts before any copy, so a conflict leaves the
            // install untouched.
            string source = Path.Combine(dir, "files"); string[] files = SafeFiles.Files(source).ToArray();
            ModValidation.Enable(profile, package, source, List(profile));
            foreach (string sourceFile in files)
            {
                string relative = Path.GetRelativePath(source, sourceFile), target = SafeFiles.Child(install, relative);
                if (!relative.Replace('\\', '/').StartsWith("BepInEx/config/", StringComparison.OrdinalIgnoreCase) && File.Exists(target)) { throw new IOException("기존 모드 또는 서버 파일과 충돌합니다: " + Path.GetRelativePath(install, target)); }
            }
            package.DeployedHashes.Clear();
            try
            {
                foreach (string sourceFile in files)
                {
                    ct.ThrowIfCancellationRequested(); string relative = Path.GetRelativePath(source, sourceFile), target = SafeFiles.Child(install, relative);
                    // Config files are copied only when missing and are never recorded in
                    // DeployedHashes, so disabling never deletes them.
                    if (relative.Replace('\\', '/').StartsWith("BepInEx/config/", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(sourceFile, target); }
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // The key is recorded with an empty hash before hashing so the rollback still
                    // finds the copied file if hashing throws; hashing ignores cancellation, so a
                    // cancel cannot separate a copied file from its hash.
                    File.Copy(sourceFile, target); package.DeployedHashes[relative] = ""; package.DeployedHashes[relative] = await SafeFiles.HashAsync(target, CancellationToken.None);
                }
                package.Enabled = true; Save(profile, package);
            }
            catch
            {
                // Rollback moves each deployed file into the package folder under a unique
                // "failed-" name instead of deleting it; config files copied in this run stay in
                // the install.
                foreach (string relative in package.DeployedHashes.Keys) { string target = SafeFiles.Child(install, relative); if (File.Exists(target)) { File.Move(target, SafeFiles.Child(dir, "failed-" + Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(target))); } }
                package.Enabled = false; package.DeployedHashes.Clear(); throw;
            }
        }
        else
        {
            if (checkDependents){ ModValidation.Disable(package, List(profile)); }
            // All recorded hashes are verified before any file is deleted, so one edited file
            // aborts with nothing removed; files already missing are ignored.
            foreach ((string relative, string hash) in package.DeployedHashes)
            {
                string target = SafeFiles.Child(install, relative);
                if (File.Exists(target) && await SafeFiles.HashAsync(target, ct) != hash) { throw new IOException("설치 후 변경된 모드 파일을 먼저 보관하세요: " + relative); }
            }
            foreach (string relative in package.DeployedHashes.Keys) { string target = SafeFiles.Child(install, relative); if (File.Exists(target)) { File.Delete(target); } }
            package.Enabled = false; Save(profile, package);
        }
    }

    /// <summary>
    /// The package must be disabled first; its folder is moved into .t2-mod-trash under its Id
    /// rather than deleted.
    /// </summary>
    public void Remove(ServerProfile profile, ModPackage package)
    {
        gg?.Invoke();
        if (package.Enabled) { throw new InvalidOperationException("모드를 먼저 비활성화하세요."); }
        string dir = SafeFiles.Child(Root(profile), package.Id.ToString("N"));
        string trash = SafeFiles.Child(profile.PathValue("install"), ".t2-mod-trash"); Directory.CreateDirectory(trash);
        Directory.Move(dir, Path.Combine(trash, package.Id.ToString("N")));
    }
    public IReadOnlyList<string> ConfigurationFiles(ServerProfile profile)
    {
        // Lists the .cfg files SafeFiles.Files returns under install/BepInEx/config, or nothing
        // when that folder is missing.
        string root = Path.Combine(profile.PathValue("install"), "BepInEx", "config");
        return Directory.Exists(root) ? SafeFiles.Files(root).Where(f => f.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)).ToArray() : [];
    }
    public string Diagnose(ServerProfile profile)
    {
        // Builds a plain-text report of the installed build, whether winhttp.dll exists, and each
        // package's version, state and dependencies.
        IReadOnlyList<ModPackage> all = List(profile);
        List<string> lines = ["서버 빌드: " + SteamInstaller.InstalledBuild(profile.PathValue("install")),
                              "BepInEx 로더: " + (File.Exists(Path.Combine(profile.PathValue("install"), "winhttp.dll")) ? "배포 파일 있음" : "없음")];
        foreach (ModPackage package in all) { lines.Add($"{package.Name} {package.Version}: {(package.Enabled ? "사용" : "미사용")} · 의존성: {string.Join(", ", package.Dependencies)}"); }
        lines.Add("패키지 메타데이터와 파일 구성을 확인한 결과입니다. 게임 버전 및 플랫폼 호환성은 모드 제작자의 지원 범위와 실제 접속으로 확인하세요.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Replaces a package with a freshly imported archive. If the import throws, nothing else has
    /// been touched.
    /// </summary>
    public async Task UpdateAsync(ServerProfile profile, ModPackage old, string archive, CancellationToken ct)
    {
        gg?.Invoke(); ModPackage replacement = await ImportAsync(profile, archive, ct);
        bool wasEnabled = old.Enabled;
        // Validation runs for the replacement against the list without the old package before the
        // old one is disabled, so dependents never see their requirement missing. The old package
        // is then disabled without the dependents check. Any failure puts the old package back and
        // removes the replacement from the store.
        try
        {
            if (wasEnabled)
            {
                // Preserve dependency safety instead of temporarily disabling a required mod.
                ModValidation.Disable(old, List(profile), replacement);
                ModValidation.Enable(profile, replacement, SafeFiles.Child(Root(profile), replacement.Id.ToString("N") + "/files"), List(profile).Where(p => p.Id != old.Id).ToArray());
                await SetEnabledCoreAsync(profile, old, false, ct, false);
            }
            if (wasEnabled) { await SetEnabledAsync(profile, replacement, true, ct); }
            Remove(profile, old);
        }
        catch
        {
            // Restore runs without cancellation so a cancel cannot stop it: the replacement is
            // turned off if it got enabled, the old package is re-enabled if it had been, and the
            // replacement goes to trash.
            if (replacement.Enabled) { await SetEnabledCoreAsync(profile, replacement, false, CancellationToken.None, false); }
            if (wasEnabled) { await SetEnabledAsync(profile, old, true, CancellationToken.None); }
            Remove(profile, replacement);
            throw;
        }
    }

    /// <summary>
    /// Refuses to proceed while the install holds a DLL under BepInEx, or a winhttp.dll, that no
    /// enabled package deployed; for example, a hand-copied plugins DLL blocks it. It then verifies
    /// every hash of every enabled package before disabling any, and disables them without
    /// dependent checks since all of them are going.
    /// </summary>
    public async Task DisableAllAsync(ServerProfile profile, CancellationToken ct)
    {
        gg?.Invoke(); IReadOnlyList<ModPackage> packages = List(profile); string install = profile.PathValue("install");
        // Paths are built with the same SafeFiles.Child call used at deploy time and compared
        // case-insensitively.
        HashSet<string> tracked = packages.Where(p => p.Enabled).SelectMany(p => p.DeployedHashes.Keys).Select(p => SafeFiles.Child(install, p)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string bep = Path.Combine(install, "BepInEx"); IEnumerable<string> loose = Directory.Exists(bep) ? SafeFiles.Files(bep).Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) : [];
        if (loose.Any(f => !tracked.Contains(f)) || File.Exists(Path.Combine(install, "winhttp.dll")) && !tracked.Contains(Path.Combine(install, "winhttp.dll"))) { throw new IOException("수동 설치한 미등록 모드가 있습니다. 먼저 해당 파일을 별도로 보관하고 제거하세요."); }
        foreach (ModPackage package in packages.Where(p => p.Enabled)) foreach ((string relative, string hash) in package.DeployedHashes)
        { string target = SafeFiles.Child(install, relative); if (File.Exists(target) && await SafeFiles.HashAsync(target, ct) != hash) { throw new IOException("변경된 모드 파일을 먼저 보관하세요: " + relative); } }
        foreach (ModPackage package in packages.Where(p => p.Enabled)) { await SetEnabledCoreAsync(profile, package, false, ct, false); }
    }

    /// <summary>
    /// Packs every stored package's files folder and a reset package.json into one ZIP outside the
    /// store.
    /// </summary>
    public async Task ExportPackAsync(ServerProfile profile, string archive, CancellationToken ct)
    {
        gg?.Invoke(); string folder = Root(profile);
        if (!List(profile).Any()) { throw new IOException("내보낼 모드가 없습니다."); }
        if (SafeFiles.Contains(folder, archive)) { throw new IOException("모드 저장소 밖에 내보내세요."); }
        // The staging folder lives inside the store but has no package.json directly inside, so
        // List does not pick it up; the finally removes it.
        string staging = SafeFiles.Child(folder, ".export-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        try
        {
            foreach (ModPackage package in List(profile))
            {
                await SafeFiles.CopyDirectoryAsync(SafeFiles.Child(folder, package.Id.ToString("N") + "/files"), Path.Combine(staging, package.Id.ToString("N"), "files"), ct);
                // A JSON round trip gives a separate copy whose state is reset, so imported packs
                // always start disabled with no deployed files.
                ModPackage state = JsonSerializer.Deserialize<ModPackage>(JsonSerializer.Serialize(package))!; state.Enabled = false; state.DeployedHashes.Clear();
                SafeFiles.AtomicText(Path.Combine(staging, package.Id.ToString("N"), "package.json"), JsonSerializer.Serialize(state, ConfigurationStore.JsonOptions));
            }
            string temp = archive + "." + Guid.NewGuid().ToString("N") + ".partial";
            // The zip is built under a unique ".partial" name and only moved over the target after
            // it completes, so a cancelled or failed export never replaces an existing archive and
            // leaves no partial file behind.
            try { await Task.Run(() => ZipFile.CreateFromDirectory(staging, temp), ct); ct.ThrowIfCancellationRequested(); File.Move(temp, archive, true); } catch { if (File.Exists(temp)) File.Delete(temp); throw; }
        }
        finally { SafeFiles.RemoveStaging(folder, staging); }
    }
    /// <summary>
    /// Unpacks a pack into staging inside the store and checks every package folder before any is
    /// moved. Each package gets a new Id, so importing the same pack twice does not clash, and it
    /// starts disabled. The finally removes whatever is left in staging.
    /// </summary>
    public async Task ImportPackAsync(ServerProfile profile, string archive, CancellationToken ct)
    {
        gg?.Invoke(); string folder = Root(profile), staging = SafeFiles.Child(folder, ".import-" + Guid.NewGuid().ToString("N"));
        try
        {
            await SafeFiles.ExtractZipAsync(archive, staging, ct);
            List<(ModPackage Package, string Files)> imported = [];
            foreach (string dir in Directory.EnumerateDirectories(staging))
            {
                ModPackage package = JsonSerializer.Deserialize<ModPackage>(await File.ReadAllTextAsync(SafeFiles.Child(dir, "package.json"), ct), ConfigurationStore.JsonOptions) ?? throw new InvalidDataException("모드팩 형식 오류");
                // A package with an empty files folder aborts the whole import before anything
                // moves.
                if (!SafeFiles.Files(SafeFiles.Child(dir, "files")).Any()) { throw new IOException("모드팩 파일 누락"); }
                package.Id = Guid.NewGuid(); package.Enabled = false; package.DeployedHashes.Clear(); imported.Add((package, dir));
            }
            if (imported.Count == 0) { throw new IOException("T2 모드팩에 등록된 패키지가 없습니다."); }
            foreach ((ModPackage package, string dir) in imported)
            {
                // The folder is renamed to the new Id, and Save rewrites package.json there so its
                // stored Id matches the folder name.
                ct.ThrowIfCancellationRequested(); string destination = SafeFiles.Child(folder, package.Id.ToString("N")); Directory.Move(dir, destination); Save(profile, package);
            }
        }
        finally { SafeFiles.RemoveStaging(folder, staging); }
    }
    /// <summary>
    /// Writes package.json through AtomicText into the folder named by the Id in "N" format, 32 hex
    /// digits with no hyphens.
    /// </summary>
    private static void Save(ServerProfile profile, ModPackage package) => SafeFiles.AtomicText(SafeFiles.Child(Root(profile), package.Id.ToString("N") + "/package.json"), JsonSerializer.Serialize(package, ConfigurationStore.JsonOptions));
}
