/*
 * Downloads and unpacks SteamCMD under the root folder, then runs it to install, validate and
 * query a dedicated server app for a ServerProfile, and manages installation copies kept in root's
 * server-snapshots folder. InstallAsync and CheckUpdateAsync share one semaphore and fail at once,
 * instead of waiting, while another SteamCMD job holds it. Both call EnsureAsync first so the
 * executable exists. An install runs SteamCMD twice, once to update itself and once with the
 * install command, with a SteamCmdLogMonitor forwarding SteamCMD's own log files during each run.
 * RollbackAsync builds a complete replacement next to the install folder from a snapshot plus the
 * current t2-data folder, and only then swaps the directories.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlroMex.ValheimLauncher.Core;

public sealed record ServerInstallationSnapshot(string Path, string Build, DateTimeOffset Created)
{
    /// <summary>
    /// Created is formatted in its own offset, not converted to local time, and is followed by the
    /// build string.
    /// </summary>
    public string Label => $"{Created:yyyy.MM.dd HH:mm} · {Build}";
}

public sealed class SteamInstaller(string root, HttpClient http)
{
    public const string AppId = "896660";
    public static readonly Uri DownloadUri = new("https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip");
    /// <summary>
    /// Allows one SteamCMD job per installer; callers that find it held get an exception instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public string SteamDirectory => Path.Combine(root, "steamcmd");
    public string Executable => Path.Combine(SteamDirectory, "steamcmd.exe");

    public async Task EnsureAsync(Action<string> log, CancellationToken ct)
    {
        // The executable's presence is the only check, so once it exists no download or extraction
        // happens.
        if (File.Exists(Executable))
            return;

        Directory.CreateDirectory(SteamDirectory);
        var zip = Path.Combine(SteamDirectory, "steamcmd.zip");
        log("Valve SteamCMD 다운로드 중");
        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
        // archive in memory.
        using (var response = await http.GetAsync(DownloadUri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // Declared inside the using block, so the zip is closed before extraction starts
            // below.
            await using var output = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None);
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            var total = response.Content.Headers.ContentLength;
            var buffer = new byte[81920];
            long downloaded = 0;
            // Report at most once a second so the progress bar redraws without flooding the log.
            var progress = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                if (read == 0)
                    break;
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                downloaded += read;
                if (progress.Elapsed >= TimeSpan.FromSeconds(1))
                {
                    // Example: a ContentLength of 3145728 with 1572864 bytes downloaded logs 50%
                    // (1.5 / 3.0 MB). A missing or zero length logs only the megabytes received.
                    log(total is > 0
                        ? $"SteamCMD 다운로드: {downloaded * 100.0 / total.Value:0}% ({downloaded / 1048576.0:0.0} / {total.Value / 1048576.0:0.0} MB)"
                        : $"SteamCMD 다운로드: {downloaded / 1048576.0:0.0} MB");
                    progress.Restart();
                }
            }

            log($"SteamCMD 다운로드 완료: {downloaded / 1048576.0:0.0} MB · 압축 해제 중");
        }

        // Each extraction uses a new, uniquely named folder. Files are then moved up into
        // SteamDirectory one by one, keeping their relative paths and overwriting existing files.
        var staging = Path.Combine(SteamDirectory, "extract-" + Guid.NewGuid().ToString("N"));
        await SafeFiles.ExtractZipAsync(zip, staging, ct);
        foreach (var file in SafeFiles.Files(staging))
        {
            var destination = SafeFiles.Child(SteamDirectory, Path.GetRelativePath(staging, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Move(file, destination, true);
        }

        // Thrown when the archive extracted without error but did not contain steamcmd.exe at its
        // top level.
        if (!File.Exists(Executable))
            throw new InvalidDataException("SteamCMD 압축 파일에서 실행 파일을 찾지 못했습니다.");
    }

    public async Task InstallAsync(ServerProfile profile, Action<string> log, CancellationToken ct)
    {
        // A zero timeout makes WaitAsync return false at once when another job holds the gate, so
        // the release in finally runs only after a successful acquire.
        if (!await gate.WaitAsync(0, ct))
            throw new InvalidOperationException("SteamCMD 작업이 이미 진행 중입니다.");
        try
        {
            ConfigurationValidation.Validate(profile, false);
            var directory = profile.PathValue("install");
            Directory.CreateDirectory(directory);
            await EnsureAsync(log, ct);
            log("SteamCMD 초기화·업데이트 중");
            // A run with only +quit lets SteamCMD update itself before the real install command
            // runs.
            await RunInstallCommandAsync(["+quit"], log, ct);
            var arguments = new List<string> { "+@ShutdownOnFailedCommand", "1", "+@NoPromptForPassword", "1", "+force_install_dir", directory, "+login", "anonymous", "+app_update", AppId };
            // Any branch other than public adds -beta with the branch name; the public branch
            // sends no beta option.
            if (profile.Get("branch", "public") != "public")
                arguments.AddRange(["-beta", profile.Get("branch", "")]);
            arguments.AddRange(["validate", "+quit"]);
            log("Valheim 서버 다운로드·파일 검증 중");
            var result = await RunInstallCommandAsync(arguments, log, ct);
            // Success needs all three: exit code 0, "fully installed" somewhere in the output, and
            // the server executable and data folder on disk.
            if (result.ExitCode != 0 || !result.Output.Contains("fully installed", StringComparison.OrdinalIgnoreCase) || !IsInstalled(directory))
                throw new IOException($"SteamCMD 설치·검증이 완료되지 않았습니다 (종료 코드 {result.ExitCode}). 로그를 확인한 뒤 재시도하세요.");
            log("Valheim Dedicated Server 설치·검증 완료 · 빌드 " + InstalledBuild(directory));
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<(int ExitCode, string Output)> RunInstallCommandAsync(IEnumerable<string> arguments, Action<string> log, CancellationToken ct)
    {
        // The monitor is disposed when this method returns, after the process ends, so SteamCMD's
        // last log lines are still drained.
        await using var monitor = new SteamCmdLogMonitor(SteamDirectory, log);
        return await ProcessTools.RunAsync(Executable, arguments, SteamDirectory, log, ct, Encoding.UTF8);
    }

    public async Task<string> CheckUpdateAsync(ServerProfile profile, Action<string> log, CancellationToken ct)
    {
        if (!await gate.WaitAsync(0, ct))
            throw new InvalidOperationException("SteamCMD 작업이 이미 진행 중입니다.");
        try
        {
            await EnsureAsync(log, ct);
            // A null log means the output is only collected for parsing and not streamed to the
            // caller.
            var result = await ProcessTools.RunAsync(Executable, ["+login", "anonymous", "+app_info_update", "1", "+app_info_print", AppId, "+quit"], SteamDirectory, null, ct, Encoding.UTF8);
            if (result.ExitCode != 0)
                throw new IOException("Steam 버전 정보를 가져오지 못했습니다.");
            var branch = Regex.Escape(profile.Get("branch", "public"));
            // The branch name is escaped, then matched as a quoted key followed by a brace block
            // with no nested braces before "buildid". Example: "public" { "buildid" "123" gives id
            // 123.
            var match = Regex.Match(result.Output, "\"" + branch + "\"\\s*\\{[^{}]*?\"buildid\"\\s*\"(?<id>\\d+)\"", RegexOptions.Singleline);
            if (!match.Success)
                throw new InvalidDataException("선택한 브랜치의 최신 빌드 번호를 확인하지 못했습니다.");
            return "설치 빌드: " + InstalledBuild(profile.PathValue("install")) + "\n최신 빌드: " + match.Groups["id"].Value;
        }
        finally
        {
            gate.Release();
        }
    }

    public static bool IsInstalled(string directory) =>
        File.Exists(Path.Combine(directory, "valheim_server.exe")) && Directory.Exists(Path.Combine(directory, "valheim_server_Data"));

    public static string InstalledBuild(string directory)
    {
        // The manifest under steamapps is preferred; the copy in the install root is used only
        // when the first is missing.
        var manifest = new[] { Path.Combine(directory, "steamapps", $"appmanifest_{AppId}.acf"), Path.Combine(directory, $"appmanifest_{AppId}.acf") }.FirstOrDefault(File.Exists);
        if (manifest is null)
            return "확인되지 않음";
        var match = Regex.Match(File.ReadAllText(manifest), "\"buildid\"\\s*\"(\\d+)\"");
        return match.Success ? match.Groups[1].Value : "확인되지 않음";
    }

    public IReadOnlyList<ServerInstallationSnapshot> Snapshots(ServerProfile profile)
    {
        // Only folders with a metadata file, a matching profileId and a complete server install
        // are listed, newest first.
        var snapshotRoot = Path.Combine(root, "server-snapshots");
        if (!Directory.Exists(snapshotRoot))
            return [];
        var result = new List<ServerInstallationSnapshot>();
        foreach (var directory in Directory.EnumerateDirectories(snapshotRoot))
        {
            var metadata = SafeFiles.Child(directory, "t2-snapshot.json");
            if (!File.Exists(metadata))
                continue;
            // GetProperty throws if profileId, build or created is missing from the metadata.
            using var document = JsonDocument.Parse(File.ReadAllText(metadata));
            var value = document.RootElement;
            if (value.GetProperty("profileId").GetGuid() == profile.Id && IsInstalled(directory))
                result.Add(new ServerInstallationSnapshot(
                    directory,
                    value.GetProperty("build").GetString() ?? "",
                    value.GetProperty("created").GetDateTimeOffset()));
        }
        return [.. result.OrderByDescending(s => s.Created)];
    }

    public static async Task CopyProgramAsync(string source, string destination, CancellationToken ct = default)
    {
        SafeFiles.ValidateDirectory(source);
        SafeFiles.ValidateDirectory(destination);
        // Overlap in either direction is rejected, so a copy can never recurse into its own output
        // or overwrite its source.
        if (SafeFiles.Contains(source, destination) || SafeFiles.Contains(destination, source))
            throw new IOException("원본과 대상 폴더가 겹칩니다.");
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            await SafeFiles.CopyFileAsync(file, Path.Combine(destination, Path.GetFileName(file)), ct);
        // Top-level files and subfolders are copied; a top-level t2-data folder, matched
        // case-insensitively, is skipped.
        foreach (var directory in Directory.EnumerateDirectories(source))
            if (!Path.GetFileName(directory).Equals("t2-data", StringComparison.OrdinalIgnoreCase))
                await SafeFiles.CopyDirectoryAsync(directory, Path.Combine(destination, Path.GetFileName(directory)), ct);
    }

    public async Task RollbackAsync(ServerProfile profile, ServerInstallationSnapshot snapshot, CancellationToken ct)
    {
        ConfigurationValidation.ValidateInstallationIsolation(profile, null);
        // The snapshot must appear, matched by path, in this profile's own snapshot list.
        if (!Snapshots(profile).Any(s => s.Path == snapshot.Path))
            throw new IOException("이 프로필의 프로그램 사본이 아닙니다.");
        var target = profile.PathValue("install");
        SafeFiles.ValidateDirectory(target);
        // Staging is a sibling of the target, so the later Directory.Move is a rename within the
        // same parent folder.
        var staging = target + ".rollback-" + Guid.NewGuid().ToString("N");
        await CopyProgramAsync(snapshot.Path, staging, ct);
        if (!IsInstalled(staging))
            throw new IOException("사본에서 서버 파일을 찾지 못했습니다.");
        // The live t2-data folder is copied into the replacement, so its contents survive the
        // rollback.
        var oldData = Path.Combine(target, "t2-data");
        if (Directory.Exists(oldData))
            await SafeFiles.CopyDirectoryAsync(oldData, Path.Combine(staging, "t2-data"), ct);
        // This is the last cancellation point; once the swap starts it is not cancelled part-way.
        ct.ThrowIfCancellationRequested();
        // The current install is renamed with a local timestamp and kept, not deleted.
        var previous = target + ".before-rollback-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-ffff");
        try
        {
            if (Directory.Exists(target))
                Directory.Move(target, previous);
            Directory.Move(staging, target);
        }
        catch
        {
            // If the first move succeeded but the second failed, the target is missing, so the
            // previous install is moved back before the exception is rethrown.
            if (!Directory.Exists(target) && Directory.Exists(previous))
                Directory.Move(previous, target);
            throw;
        }
    }
}
