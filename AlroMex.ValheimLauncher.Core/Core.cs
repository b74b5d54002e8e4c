/*
 * Turns the dedicated server's log lines into a join code, player count, connection state and
 * error message, and runs one server process at a time, tailing its log into a bounded in-memory
 * list. StartAsync checks the profile, install and ports, renames the old log, launches the
 * process and starts TailAsync. TailAsync feeds each line to the parser under the sync lock and
 * then to AddLog, which masks secrets before raising LogReceived and Changed. StopAsync has a
 * helper program send a graceful stop signal, waits for the exit and then drains the tail.
 * ServerEditPolicy decides when a profile edit needs the server stopped first.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Win32;

namespace AlroMex.ValheimLauncher.Core;

public record ServerSnapshot(bool Running, string State, string? JoinCode, int? Players, DateTimeOffset? StartedAt, int? ProcessId, string? Error);
public record ServerLog(DateTimeOffset Time, string Level, string Message);

public sealed class ServerLogParser
{
    public string? JoinCode { get; private set; }
    public int? Players { get; private set; }
    public bool Connected { get; private set; }
    public string? Error { get; private set; }
    public void Accept(string line, string serverName)
    {
        // Lines containing "Console:" return before any pattern runs, so they never change state.
        if (line.Contains("Console:", StringComparison.OrdinalIgnoreCase)) return;
        var active = Regex.Match(line, @"(?:Session|session)\s+""(?<name>[^""]+)""\s+with join code\s+(?<code>\d{6})\b.*?is active with\s+(?<players>\d+)\s+player");
        var created = Regex.Match(line, @"Created new join code\s+(?<code>\d{6})\s+for session\s+""(?<name>[^""]+)""");
        // A session-active line sets the code and count, marks the server connected and clears the
        // error. A created-code line only sets the code and leaves Connected as it was. Both
        // require the quoted session name to equal serverName exactly.
        if (active.Success && active.Groups["name"].Value == serverName) { JoinCode = active.Groups["code"].Value; Players = int.Parse(active.Groups["players"].Value); Connected = true; Error = null; }
        else if (created.Success && created.Groups["name"].Value == serverName) JoinCode = created.Groups["code"].Value;
        if (line.Contains("Game server connected", StringComparison.OrdinalIgnoreCase)) { Connected = true; Error = null; }
        // Join, leave and new-session lines overwrite the count with the line's "now N player"
        // value.
        var player = Regex.Match(line, @"(?:Player joined|Player left|New session) server\s+""(?<name>[^""]+)"".*?now\s+(?<players>\d+)\s+player");
        if (player.Success && player.Groups["name"].Value == serverName) Players = int.Parse(player.Groups["players"].Value);
        // These failure checks run after the success checks, so on the same line they win. Relay
        // and login failures also clear the player count, while a world load failure keeps it.
        if (line.Contains("PlayFab network error", StringComparison.OrdinalIgnoreCase) || line.Contains("Failed to create lobby", StringComparison.OrdinalIgnoreCase)) { JoinCode = null; Connected = false; Players = null; Error = "릴레이 연결 오류 · 로그를 확인하세요"; }
        if (line.Contains("World load failed", StringComparison.OrdinalIgnoreCase)) { JoinCode = null; Connected = false; Error = "월드 로드 실패"; }
        if (line.Contains("Failed to login server to PlayFab", StringComparison.OrdinalIgnoreCase) || line.Contains("Failed to logged in PlayFab", StringComparison.OrdinalIgnoreCase)) { JoinCode = null; Connected = false; Players = null; Error = "PlayFab 인증 실패 · 서버 이름·ID 및 로그 확인"; }
    }
}

public sealed class ServerController : IAsyncDisposable
{
    /// <summary>
    /// lifecycle serialises StartAsync and StopAsync across awaits. sync is a short lock for the
    /// fields that the Exited handler and the tail task also touch.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly object sync = new();
    private Process? process;
    private CancellationTokenSource? tailCancel;
    private Task? tailTask;
    private ServerProfile? runningProfile;
    private ServerLogParser parser = new();
    private DateTimeOffset? started;
    /// <summary>
    /// True from a stop request until exit. The Exited handler uses it to tell a requested stop
    /// from an unexpected exit.
    /// </summary>
    private bool stopping;
    private string state = "서버 중지";
    private readonly Queue<ServerLog> logs = new();
    private string signalHelper;
    private Func<bool>? allowWorldModifiers;
    public ServerController(string signalHelper, Func<bool>? allowWorldModifiers = null) { this.signalHelper = signalHelper; this.allowWorldModifiers = allowWorldModifiers; }
    public event Action? Changed;
    public event Action<bool>? Exited;
    public event Action<ServerLog>? LogReceived;
    public bool Running { get { lock (sync) return process is { HasExited: false }; } }
    /// <summary>
    /// Connected needs a live process, no stop in progress and a parser that saw a connection. If
    /// crossplay is on (the default), it also needs a join code. For example, with crossplay on,
    /// Connected true and no code, the plain state text is shown. The error is reported even when
    /// the server is not running.
    /// </summary>
    public ServerSnapshot Snapshot { get { lock (sync) { var running = process is { HasExited: false }; var crossplay = runningProfile?.Flag("crossplay", true) ?? false; var connected = running && !stopping && parser.Connected && (!crossplay || parser.JoinCode is not null); return new(running, stopping ? "안전 종료 중" : connected ? "접속 준비 완료" : state, connected && crossplay ? parser.JoinCode : null, running ? parser.Players : null, running ? started : null, running ? process!.Id : null, parser.Error); } } }
    /// <summary>
    /// Returns a clone, so callers cannot change the copy the running server uses.
    /// </summary>
    public ServerProfile? RunningProfile { get { lock (sync) return runningProfile?.Clone(); } }
    public ServerLog[] Logs { get { lock (sync) return logs.ToArray(); } }
    public void ClearLogs() { lock (sync) logs.Clear(); Changed?.Invoke(); }
    public void AddLog(string level, string message)
    {
        // Replaces the running profile's password, webhook and remote token values with a mask.
        // Empty values are skipped because Replace rejects an empty search string.
        lock (sync) foreach (var key in new[] { "password", "webhook", "remoteToken" }) { var sensitive = runningProfile?.Get(key, "") ?? ""; if (sensitive.Length > 0) message = message.Replace(sensitive, "[숨김]", StringComparison.Ordinal); }
        message = Regex.Replace(message, @"https://(?:canary\.|ptb\.)?discord(?:app)?\.com/api/webhooks/\S+", "[Webhook 숨김]", RegexOptions.IgnoreCase);
        // Keeps at most 3000 entries, dropping the oldest. The events fire outside the lock, so
        // handlers can read Logs or Snapshot.
        var entry = new ServerLog(DateTimeOffset.Now, level, message); lock (sync) { logs.Enqueue(entry); while (logs.Count > 3000) logs.Dequeue(); }
        LogReceived?.Invoke(entry); Changed?.Invoke();
    }
    public async Task StartAsync(ServerProfile profile, CancellationToken ct = default)
    {
        await lifecycle.WaitAsync(ct);
        try
        {
            if (Running) throw new InvalidOperationException("서버가 이미 실행 중입니다.");
            ConfigurationValidation.Validate(profile, true);
            if (!SteamInstaller.IsInstalled(profile.PathValue("install"))) throw new FileNotFoundException("먼저 전용 서버를 설치하거나 기존 설치 폴더를 연결하세요.");
            var port = int.Parse(profile.Get("port", ""));
            // Refuses to start if the configured port or port + 1 already has an active UDP
            // listener.
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(p => p.Port == port || p.Port == port + 1)) throw new IOException("설정한 UDP 포트가 이미 사용 중입니다.");
            // The previous tail must end before its log file is renamed below.
            await FinishTailAsync();
            var log = profile.PathValue("logFile"); Directory.CreateDirectory(Path.GetDirectoryName(log)!); Directory.CreateDirectory(profile.PathValue("savedir"));
            SafeFiles.NoLinks(log);
            // An existing log gets a timestamp and ".previous" suffix, so the new tail starts on a
            // fresh file.
            if (File.Exists(log)) File.Move(log, log + "." + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-ffff") + ".previous");
            // Reset before launch, so neither Snapshot nor the Exited handler for this run sees
            // the last run's parser or stop flag.
            lock (sync) { parser = new(); runningProfile = profile.Clone(); started = DateTimeOffset.Now; stopping = false; state = "서버 시작 중"; }
            var launched = ProcessTools.StartServer(Path.Combine(profile.PathValue("install"), "valheim_server.exe"), ServerArguments.Build(profile, false, allowWorldModifiers?.Invoke() ?? true), profile.PathValue("install"));
            // The last run's process has exited; it is released once the new one replaces it.
            Process? previous; lock (sync) { previous = process; process = launched; } previous?.Dispose();
            launched.Exited += (_, _) =>
            {
                // Exits from a process that is no longer current are ignored. wasStopping picks
                // INFO or ERROR and the state text.
                bool wasStopping; int code; lock (sync) { if (!ReferenceEquals(process, launched)) return; wasStopping = stopping; code = launched.ExitCode; state = wasStopping ? "서버 중지" : "서버 종료 · 로그 확인"; parser = new(); stopping = false; }
                AddLog(wasStopping ? "INFO" : "ERROR", "서버 프로세스 종료 · 코드 " + code); Exited?.Invoke(wasStopping); Changed?.Invoke();
            };
            launched.EnableRaisingEvents = true;
            tailCancel = new(); tailTask = TailAsync(log, profile.Get("name", ""), launched, tailCancel.Token); AddLog("INFO", "서버 프로세스 시작 · PID " + launched.Id); Changed?.Invoke();
        }
        finally { lifecycle.Release(); }
    }
    private async Task TailAsync(string path, string name, Process owner, CancellationToken ct)
    {
        // OpenOrCreate lets the tail start before the server writes the file. ReadWrite and Delete
        // sharing let the server keep writing and allow the next start to rename the file.
        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        while (!ct.IsCancellationRequested && !owner.HasExited)
        {
            var line = await reader.ReadLineAsync(ct);
            // At end of file it polls every 500 ms while the process lives.
            if (line is null) { await Task.Delay(500, ct); continue; }
            lock (sync) parser.Accept(line, name); AddLog("LOG", line);
        }
        // After exit, this loop reads the remaining lines up to end of file and then ends the
        // task.
        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line is null) break;
            lock (sync) parser.Accept(line, name); AddLog("LOG", line);
        }
    }
    public async Task StopAsync(CancellationToken ct = default, TimeSpan? waitTimeout = null)
    {
        await lifecycle.WaitAsync(ct);
        try
        {
            // Returns without effect if nothing is running. Setting stopping under the lock makes
            // the coming exit count as requested.
            Process? target; lock (sync) { target = process; if (target is null || target.HasExited) return; stopping = true; }
            Changed?.Invoke();
            // The helper gets the PID and the process start time in UTC ticks. A non-zero result
            // throws and leaves the process running.
            var response = await ProcessTools.RunAsync(signalHelper, ["--signal-stop", target.Id.ToString(), target.StartTime.ToUniversalTime().Ticks.ToString()], Path.GetDirectoryName(signalHelper), null, ct);
            if (response.ExitCode != 0) throw new IOException("서버에 안전 종료 신호를 보내지 못했습니다. 강제 종료 대신 로그와 프로세스를 확인하세요.");
            var limit = waitTimeout ?? TimeSpan.FromSeconds(90);
            // The linked source keeps the caller's cancellation as OperationCanceledException.
            // Only the local 90-second default or the given limit becomes a TimeoutException.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(limit);
            try { await target.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException($"서버가 {limit.TotalSeconds:0.##}초 안에 종료되지 않았습니다. 파일 복원이나 업데이트를 진행하지 않았습니다."); }
            await FinishTailAsync();
        }
        finally { lock (sync) if (process is { HasExited: false }) stopping = false; lifecycle.Release(); Changed?.Invoke(); }
    }
    private async Task FinishTailAsync()
    {
        // Does nothing if no tail was started.
        if (tailCancel is null) return;
        // The tail ends by cancellation, so its OperationCanceledException is the normal end, not a
        // failure of the stop or start that waits for it.
        tailCancel.Cancel(); if (tailTask is not null) try { await tailTask; } catch (OperationCanceledException) { } tailCancel.Dispose(); tailCancel = null; tailTask = null;
    }
    /// <summary>
    /// Ends the tail and releases the process handle. Disposing the Process object does not end the
    /// server process.
    /// </summary>
    public async ValueTask DisposeAsync() { await FinishTailAsync(); Process? p; lock (sync) { p = process; process = null; parser = new(); } p?.Dispose(); lifecycle.Dispose(); }
}

public sealed class ServerMustBeStoppedException() : InvalidOperationException(ServerEditPolicy.Message);
public static class ServerEditPolicy
{
    public const string Message = "해당 옵션 조정을 위해서는 동작 중인 서버를 먼저 종료해주세요.";
    /// <summary>
    /// Keys in Values are compared as strings, and keys in Flags as booleans. Both sets, plus world
    /// keys that WorldOptions treats as pro values, need a stopped server.
    /// </summary>
    private static readonly HashSet<string> Values = ["name", "world", "password", "port", "instanceid", "install", "savedir", "logFile", "branch", "saveinterval", "backups", "backupshort", "backuplong", "preset", "combat", "deathpenalty", "resources", "raids", "portals"];
    private static readonly HashSet<string> Flags = ["public", "crossplay", "followInstallPaths", "nobuildcost", "playerevents", "passivemobs", "nomap", "fire"];
    public static bool RequiresStopped(string key) => Values.Contains(key) || Flags.Contains(key) || WorldOptions.IsProValue(key);
    /// <summary>
    /// Missing values read as "", so a missing key equals one set to "". Flags default to true for
    /// crossplay and followInstallPaths and to false otherwise. So a saved crossplay=true matches a
    /// draft that lacks the key.
    /// </summary>
    public static bool SettingsChanged(ServerProfile saved, ServerProfile draft) => Values.Concat(saved.Values.Keys.Concat(draft.Values.Keys).Where(WorldOptions.IsProValue)).Distinct().Any(key => saved.Get(key, "") != draft.Get(key, "")) || Flags.Any(key => saved.Flag(key, key is "crossplay" or "followInstallPaths") != draft.Flag(key, key is "crossplay" or "followInstallPaths"));
    /// <summary>
    /// Throws only when the server is running and at least one guarded setting differs.
    /// </summary>
    public static void Validate(bool running, ServerProfile saved, ServerProfile draft) { if (running && SettingsChanged(saved, draft)) throw new ServerMustBeStoppedException(); }
}
