/*
 * Runs a Valheim dedicated-server launcher: it loads the configuration, builds the services and
 * sends long-running actions through one single-slot semaphore, so only one of them runs at a
 * time. ExecuteAsync holds that slot for the action, publishes the operation name and a linked
 * cancellation source, logs start and end, and raises Changed. Pro features check LicenseActive,
 * which holds only while the license was verified against the currently configured API. A
 * 10-second background loop runs due schedules. An unexpected server exit sends a Discord notice
 * and starts watchdog recovery with bounded retries.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace AlroMex.ValheimLauncher.Core;

public sealed class LauncherRuntime : IAsyncDisposable
{
    readonly HttpClient http;
    /// <summary>
    /// Backup service used only for the pre-update backup in UpdateCoreAsync, kept apart from
    /// Backups, which is built with the RequirePro guard.
    /// </summary>
    readonly BackupService updateProtection = new(null!);
    /// <summary>
    /// Single-slot lock. It is taken with a zero timeout everywhere except DisposeAsync, so a
    /// second caller is refused rather than queued.
    /// </summary>
    readonly SemaphoreSlim operation = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync; it is linked into every operation, the scheduler, watchdog
    /// recovery and Discord sends.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// currentOperation is what CancelOperation cancels. recovery drives the watchdog loop and is
    /// cancelled by start, stop, profile switch, disabling watchdog and license lock.
    /// </summary>
    CancellationTokenSource? currentOperation, recovery;
    Task? scheduler;
    /// <summary>
    /// Counts watchdog start attempts. It is reset by StartAsync, SwitchProfile, and by the
    /// scheduler once the server has run stably.
    /// </summary>
    int recoveryAttempts;
    string? operationName;
    /// <summary>
    /// Volatile because it is read from scheduler, recovery and event-handler threads.
    /// </summary>
    volatile bool licenseActive;
    string verifiedApi = "";
    public ConfigurationStore Store { get; }
    public LauncherConfiguration Configuration { get; }
    public ServerProfile Profile => Configuration.Active;
    public ServerController Server { get; }
    public SteamInstaller Installer { get; }
    public BackupService Backups { get; }
    public WorldService Worlds { get; }
    public PermissionService Permissions { get; }
    public ModService Mods { get; }
    public DiscordService Discord { get; }
    public LicenseService License { get; }
    public bool Busy => operationName != null;
    public string? OperationName => operationName;
    /// <summary>
    /// If LicenseApi is edited after activation the comparison fails, and Pro features stay locked
    /// until the key is activated again against the new API.
    /// </summary>
    public bool LicenseActive => licenseActive && Configuration.LicenseApi == verifiedApi;
    public event Action? Changed;

    public LauncherRuntime(string root, string helperExe, HttpMessageHandler? httpHandler = null)
    {
        // One client is shared by the installer, Discord and license services; redirects are not
        // followed and requests time out after 15 minutes.
        http = new(httpHandler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(15)
        };
        Store = new(root);
        Configuration = Store.Load();
        // Server gets a delegate, so it reads the license state at each use instead of the value
        // at construction.
        Server = new(helperExe, () => LicenseActive);
        Installer = new(root, http);
        // Pro-gated services receive RequirePro as a callback and can refuse work themselves.
        Discord = new(http, RequirePro);
        License = new(http);
        Backups = new(RequirePro);
        Worlds = new(RequirePro);
        Permissions = new(RequirePro);
        Mods = new(RequirePro);
        Server.Changed += () => Changed?.Invoke();
        // Only an unintentional exit reacts. Both tasks are discarded, so the event handler never
        // waits on them; NotifyAsync catches its own send failures.
        Server.Exited += intentional =>
        {
            if (!intentional)
            {
                _ = NotifyAsync("notifyError", "Valheim 서버가 예기치 않게 종료되었습니다. 로그를 확인하세요.");
                _ = RecoverAsync();
            }
        };
        // Captured by the closure below. The first known count only seeds it: null→3 sends
        // nothing, 3→4 sends "4명", and 4→null sends nothing.
        int? lastPlayers = null;
        Server.Changed += () =>
        {
            var players = Server.Snapshot.Players;
            if (players == lastPlayers) return;
            var previous = lastPlayers;
            lastPlayers = players; if (players != null && previous != null) _ = NotifyAsync("notifyJoin", $"서버 접속 인원: {players}명");
        };
    }

    /// <summary>
    /// ??= starts the loop once; later calls keep the existing task.
    /// </summary>
    public void StartBackground() => scheduler ??= SchedulerAsync(lifetime.Token);

    public void RequirePro()
    {
        if (!LicenseActive) throw new ProLicenseRequiredException();
    }

    public IReadOnlyList<string> BuildLaunchArguments(ServerProfile? profile = null, bool redact = true) =>
        ServerArguments.Build(profile ?? Profile, redact, LicenseActive);

    /// <summary>
    /// RequirePro runs inside the action after the lock is taken, so it sees the license state at
    /// the moment the work starts.
    /// </summary>
    public Task ExecuteProAsync(string name, Func<CancellationToken, Task> action, CancellationToken ct = default) =>
        ExecuteAsync(name, token => { RequirePro(); return action(token); }, ct);


    /// <summary>
    /// Runs the async save on the thread pool so its awaits need not return to the caller's thread,
    /// then blocks until it finishes.
    /// </summary>
    public void SaveDraft(Dictionary<string, string> values, Dictionary<string, bool> flags) =>
        Task.Run(() => SaveDraftAsync(values, flags)).GetAwaiter().GetResult();

    public async Task SaveDraftAsync(Dictionary<string, string> values, Dictionary<string, bool> flags)
    {
        // Zero timeout: a running operation makes the save fail at once instead of waiting.
        if (!operation.Wait(0)) throw new InvalidOperationException("현재 작업을 마친 뒤 설정을 저장하세요.");
        // Linked only to lifetime; it is published as currentOperation, so CancelOperation and
        // disposal both reach the storage copy.
        using var saveLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            currentOperation = saveLifetime;
            // Edits go to a clone. The live profile stays unchanged until every validation below
            // passes.
            var candidate = Profile.Clone();
            candidate.Values = new(values);
            candidate.Flags = new(flags);
            InstallationStorage.Resolve(Profile, candidate);
            ServerEditPolicy.Validate(Server.Running, Profile, candidate);
            ConfigurationValidation.Validate(candidate);
            // Pro is required only when ProAccess reports that a Pro-controlled setting changed.
            if (ProAccess.SettingsChanged(Profile, candidate)) RequirePro();
            // Form-supplied "player:" keys are dropped and the committed ones copied back, so a
            // draft cannot edit them: form player:x=1 with profile player:y=2 ends as player:y=2
            // only.
            foreach (var key in candidate.Values.Keys.Where(k => k.StartsWith("player:", StringComparison.Ordinal)).ToArray()) candidate.Values.Remove(key);
            foreach (var pair in Profile.Values.Where(p => p.Key.StartsWith("player:", StringComparison.Ordinal)))
                candidate.Values[pair.Key] = pair.Value;
            if (LicenseActive) WorldOptions.Resolve(candidate, true);
            string? staging = null;
            // The old dictionaries are kept so the catch below can restore them by reference.
            var committedValues = Profile.Values;
            var committedFlags = Profile.Flags;
            try
            {
                // A storage move needs the server stopped at both the current and the candidate
                // install path. operationName is set by hand because this path does not use
                // ExecuteAsync.
                if (InstallationStorage.NeedsCopy(Profile, candidate))
                {
                    RequireStopped();
                    RequireStopped(candidate.PathValue("install"));
                    operationName = "월드 저장 경로 변경";
                    Changed?.Invoke();
                    staging = await InstallationStorage.CopyAsync(Profile, candidate, saveLifetime.Token)
                        .ConfigureAwait(false);
                }
                // Last cancellation point; after it, the new values replace the old ones and are
                // written to disk.
                saveLifetime.Token.ThrowIfCancellationRequested();
                Profile.Values = candidate.Values;
                Profile.Flags = candidate.Flags;
                Store.Save(Configuration);
            }
            catch
            {
                // On any failure, including a failed Store.Save, the old values come back and any
                // staging copy is removed before rethrowing.
                Profile.Values = committedValues;
                Profile.Flags = committedFlags;
                if (staging != null) SafeFiles.RemoveStaging(Path.GetDirectoryName(staging)!, staging);
                throw;
            }
            // Turning watchdog off in the saved draft stops any pending recovery wait.
            if (!Profile.Flag("watchdog")) recovery?.Cancel();
        }
        finally
        {
            // Runs on success and failure alike, so the lock is always released and the UI is told
            // the busy state ended.
            currentOperation = null;
            operationName = null;
            operation.Release();
            Changed?.Invoke();
        }
    }

    public void Save()
    {
        Store.Save(Configuration);
        Changed?.Invoke();
    }

    public void CancelOperation() => currentOperation?.Cancel();

    public async Task ExecuteAsync(string name, Func<CancellationToken, Task> action, CancellationToken ct = default)
    {
        // WaitAsync(0) returns false at once when the slot is held; the message names the current
        // operation.
        if (!await operation.WaitAsync(0, ct))
            throw new InvalidOperationException("다른 서버 작업이 진행 중입니다: " + operationName);
        // Cancels on the caller's token, on CancelOperation or on disposal.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        currentOperation = linked;
        operationName = name;
        Changed?.Invoke();
        // Cancellation is logged as INFO "취소됨"; other errors are logged with secrets redacted.
        // Both are rethrown to the caller.
        try { Server.AddLog("INFO", name + " 시작"); await action(linked.Token); Server.AddLog("INFO", name + " 완료"); }
        catch (Exception ex) { Server.AddLog(ex is OperationCanceledException ? "INFO" : "ERROR", name + ": " + (ex is OperationCanceledException ? "취소됨" : Redact(ex.Message))); throw; }
        finally { currentOperation = null; operationName = null; operation.Release(); Changed?.Invoke(); }
    }
    /// <summary>
    /// Masks the password, webhook and remoteToken values of every profile, not only the active
    /// one, with ordinal matching; empty values are skipped so they never match.
    /// </summary>
    public string Redact(string value)
    {
        foreach (var profile in Configuration.Profiles)
            foreach (var secret in new[] { "password", "webhook", "remoteToken" })
                if (profile.Get(secret).Length > 0) value = value.Replace(profile.Get(secret), "[숨김]", StringComparison.Ordinal);
        return value;
    }

    /// <summary>
    /// Two checks: this launcher's own server, then any valheim_server process whose executable
    /// equals the install's valheim_server.exe, ignoring case. A process whose path cannot be read
    /// (Win32Exception) blocks the action with an IOException. Each Process is disposed.
    /// </summary>
    public void RequireStopped(string? installation = null)
    {
        if (Server.Running) throw new ServerMustBeStoppedException();
        var expected = Path.Combine(installation ?? Profile.PathValue("install"), "valheim_server.exe");
        foreach (var process in Process.GetProcessesByName("valheim_server"))
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase))
                        throw new ServerMustBeStoppedException();
                }
                catch (Win32Exception) { throw new IOException("실행 중인 서버의 경로를 확인할 수 없습니다. 다른 서버를 먼저 종료하세요."); }
            }
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        // A user start cancels pending recovery and resets the attempt count before the lock is
        // taken.
        recovery?.Cancel(); recoveryAttempts = 0;
        return ExecuteAsync("서버 시작", async token =>
        {
            RequireStopped();
            Store.Save(Configuration);
            await Server.StartAsync(Profile.Clone(), token);
            await NotifyAsync("notifyStart", "Valheim 서버를 시작했습니다. 접속 코드 준비 상태를 구동기에서 확인하세요.");
        }, ct);
    }
    public Task StopAsync(CancellationToken ct = default)
    {
        // Cancelling recovery first keeps the watchdog from restarting a server the user is
        // stopping.
        recovery?.Cancel();
        return ExecuteAsync("서버 안전 종료", async token =>
        {
            await Server.StopAsync(token);
            await NotifyAsync("notifyStop", "Valheim 서버가 안전 종료되었습니다.");
        }, ct);
    }
    public Task RestartAsync(CancellationToken ct = default) => ExecuteAsync("서버 재시작", async token => { await Server.StopAsync(token); await Server.StartAsync(Profile.Clone(), token); }, ct);
    public Task InstallAsync(CancellationToken ct = default) => ExecuteAsync("서버 설치·검증", async token => { RequireStopped(); Store.Save(Configuration); await Installer.InstallAsync(Profile.Clone(), line => Server.AddLog("INSTALL", Redact(line)), token); }, ct);
    /// <summary>
    /// RequireStopped runs first, so resume in UpdateCoreAsync is false on this path; its
    /// stop-and-resume branch serves the scheduled update.
    /// </summary>
    public Task UpdateAsync(CancellationToken ct = default) => ExecuteAsync("서버 업데이트", token => { RequireStopped(); return UpdateCoreAsync(token); }, ct);
    async Task UpdateCoreAsync(CancellationToken token)
    {
        // Stops our own server if needed, then confirms that no matching external process remains.
        var resume = Server.Running; if (resume) await Server.StopAsync(token); RequireStopped();
        // Backup before update defaults to on, and runs only when savedir exists and contains
        // files.
        if (Profile.Flag("backupBeforeUpdate", true) &&
            Directory.Exists(Profile.PathValue("savedir")) && SafeFiles.Files(Profile.PathValue("savedir")).Any())
            await updateProtection.CreateAsync(Profile, "업데이트 전 백업", Log, token);
        if (SteamInstaller.IsInstalled(Profile.PathValue("install")))
        {
            // Before installing, the program folder is copied to server-snapshots under local time
            // as yyyyMMdd-HHmmss plus the profile id as 32 hex digits, with a JSON note of
            // profile, build and creation time.
            var snapshotRoot = Path.Combine(Store.Root, "server-snapshots"); Directory.CreateDirectory(snapshotRoot);
            var snapshot = Path.Combine(snapshotRoot, DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") + "-" + Profile.Id.ToString("N"));
            await SteamInstaller.CopyProgramAsync(Profile.PathValue("install"), snapshot, token);
            SafeFiles.AtomicText(Path.Combine(snapshot, "t2-snapshot.json"), JsonSerializer.Serialize(new
            { profileId = Profile.Id, build = SteamInstaller.InstalledBuild(Profile.PathValue("install")), created = DateTimeOffset.Now }));
        }
        await Installer.InstallAsync(Profile.Clone(), Log, token);
        // Restarts only if the server was running when the update began.
        if (resume) await Server.StartAsync(Profile.Clone(), token);
    }
    public Task BackupAsync(string kind = "수동 백업", CancellationToken ct = default) =>
        ExecuteProAsync("월드 백업", token => { RequireStopped(); return BackupCoreAsync(kind, token); }, ct);
    async Task BackupCoreAsync(string kind, CancellationToken token)
    {
        RequirePro();
        var resume = Server.Running;
        // The profile the server actually runs with is captured before stopping, so the restart
        // uses the same settings.
        var running = Server.RunningProfile ?? Profile.Clone();
        // Stopping first makes the backup read files the server no longer writes.
        if (resume) await Server.StopAsync(token); RequireStopped();
        // Retention is applied after every successful backup.
        try { await Backups.CreateAsync(Profile, kind, Log, token); Backups.ApplyRetention(Profile); await NotifyAsync("notifyBackup", Profile.Get("world") + " 월드 백업 완료"); }
        finally
        {
            // The restart runs even when the backup failed, except during shutdown. It takes no
            // token, so cancelling the backup does not prevent the restart.
            if (resume && !lifetime.IsCancellationRequested) await Server.StartAsync(running);
        }
    }
    public Task RestoreAsync(BackupInfo backup, CancellationToken ct = default) => ExecuteProAsync("월드 복원", async token => { RequireStopped(); await Backups.RestoreAsync(Profile, backup, Log, token); Store.Save(Configuration); }, ct);
    /// <summary>
    /// Runs a Pro change under the lock, optionally requires a stopped server, and saves the
    /// configuration only if the change succeeded.
    /// </summary>
    public Task MutateProAsync(string name, Func<CancellationToken, Task> change, bool stopped = true) =>
        ExecuteProAsync(name, async token => { if (stopped) RequireStopped(); await change(token); Store.Save(Configuration); });
    public Task RollbackAsync(ServerInstallationSnapshot snapshot) => ExecuteAsync("서버 프로그램 복원", async token =>
    {
        RequireStopped();
        // Checks every profile against this profile's install path before the program files are
        // replaced.
        foreach (var other in Configuration.Profiles)
            ConfigurationValidation.ValidateInstallationIsolation(other, Profile.PathValue("install"));
        await Installer.RollbackAsync(Profile, snapshot, token);
    });
    public void SwitchProfile(Guid id)
    {
        // The license is checked before the lock. The lock is held synchronously for the whole
        // switch, so no operation can start midway.
        RequirePro(); if (!operation.Wait(0)) throw new InvalidOperationException("작업 완료 후 프로필을 전환하세요.");
        try { RequireStopped(); if (Configuration.Profiles.All(p => p.Id != id)) throw new InvalidDataException("프로필을 찾지 못했습니다."); recovery?.Cancel(); recoveryAttempts = 0; Configuration.ActiveProfileId = id; Save(); }
        finally { operation.Release(); }
    }
    /// <summary>
    /// Clears both the flag and the verified API, and cancels recovery, since recovery needs Pro.
    /// </summary>
    void LockPro() { licenseActive = false; verifiedApi = ""; recovery?.Cancel(); Changed?.Invoke(); }
    async Task VerifyLicenseAsync(string key, CancellationToken ct)
    {
        // Locking first means a failed or cancelled activation leaves Pro locked. The API is read
        // once, so the stored verifiedApi is exactly the one that answered.
        LockPro(); var api = Configuration.LicenseApi;
        if (!await License.ActivateAsync(api, key, ct)) throw new InvalidDataException("활성화 키가 올바르지 않습니다.");
        ct.ThrowIfCancellationRequested(); verifiedApi = api; licenseActive = true; Changed?.Invoke();
    }
    public Task ActivateAsync(string key, CancellationToken ct = default) =>
        ExecuteAsync("PRO 인증", token => VerifyLicenseAsync(key, token), ct);
    async Task NotifyAsync(string flag, string message)
    {
        // Returns silently unless licensed, the given flag is on and a webhook is set.
        if (!LicenseActive || !Profile.Flag(flag) || Profile.Get("webhook").Length == 0) return;
        // Uses the lifetime token rather than the operation token, so CancelOperation does not
        // abort a notice. Failures become WARN log lines and never reach callers.
        try { await Discord.SendAsync(Profile.Clone(), message, lifetime.Token); }
        catch (Exception ex) { Server.AddLog("WARN", "Discord 알림 실패: " + Redact(ex.Message)); }
    }
    void Log(string message) => Server.AddLog("INFO", Redact(message));
    async Task SchedulerAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                var snapshot = Server.Snapshot;
                // A server running over 5 minutes with a join code counts as stable and clears the
                // retry count; started 6 minutes ago with a code gives 0.
                if (snapshot is { Running: true, StartedAt: { } startedAt } && snapshot.JoinCode != null &&
                    startedAt < DateTimeOffset.Now.AddMinutes(-5))
                    recoveryAttempts = 0;
                await RunSchedulesAtAsync(DateTimeOffset.Now, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task RunSchedulesAtAsync(DateTimeOffset instant, CancellationToken ct = default)
    {
        if (!LicenseActive) return;
        // The lock is held only while the due schedule is picked, then released so ExecuteAsync
        // can take it. This leaves a gap that the recheck inside the action covers.
        if (!operation.Wait(0)) return;
        Guid profileId;
        ScheduledOperation? due;
        try
        {
            profileId = Profile.Id;
            due = Profile.Schedules.FirstOrDefault(s => SchedulePolicy.IsDue(s, instant));
        }
        finally { operation.Release(); }
        if (due == null) return;
        try
        {
            await ExecuteAsync("예약 " + due.Action, async token =>
            {
                // Rechecks after the gap: license, same profile, schedule still listed and still
                // due.
                if (!LicenseActive || Profile.Id != profileId || !Profile.Schedules.Contains(due) || !SchedulePolicy.IsDue(due, instant)) return;
                // A null player count is not 0, so the run waits. LastRunDate stays unset, and a
                // later tick retries it.
                if (Profile.Flag("emptyOnly") && Server.Running && Server.Snapshot.Players != 0)
                { due.LastResult = "접속자 수가 0으로 확인되지 않아 대기"; return; }
                // The run date, in Korean time, and the running state are saved before the work
                // begins.
                due.LastRunDate = DateOnly.FromDateTime(SchedulePolicy.KoreanTime(instant).DateTime);
                due.LastResult = "실행 중"; Save();
                // A failure is recorded and notified but not rethrown, so ExecuteAsync logs the
                // schedule as finished.
                try { await ScheduleCoreAsync(due, token); due.LastResult = "완료 · " + SchedulePolicy.KoreanTime(instant).ToString("MM.dd HH:mm"); }
                catch (Exception ex) { due.LastResult = "실패 · " + Redact(ex.Message); await NotifyAsync("notifyError", "예약 작업 실패: " + due.Action); }
                Save();
            }, ct);
        }
        // A refused lock skips this tick, also when its holder names no operation (a draft save
        // or a profile switch), so the scheduler loop keeps running.
        catch (InvalidOperationException) { }
    }
    public Task ExecuteScheduleAsync(ScheduledOperation schedule, CancellationToken ct = default) =>
        ExecuteProAsync("예약 " + schedule.Action, token =>
        {
            // Manual runs of start, update and backup need a stopped server; stop and restart do
            // not.
            if (schedule.Action is "월드 백업" or "서버 업데이트" or "서버 시작") RequireStopped();
            return ScheduleCoreAsync(schedule, token);
        }, ct);
    async Task ScheduleCoreAsync(ScheduledOperation schedule, CancellationToken ct)
    {
        RequirePro();
        var wasRunning = Server.Running;
        // With scheduledBackup on, restart and update first stop the server and take a protective
        // backup.
        if (Profile.Flag("scheduledBackup") && schedule.Action is "서버 재시작" or "서버 업데이트" &&
            Directory.Exists(Profile.PathValue("savedir")))
        { if (wasRunning) await Server.StopAsync(ct); RequireStopped(); await Backups.CreateAsync(Profile, "예약 전 보호 백업", Log, ct); }
        switch (schedule.Action)
        {
            case "서버 시작": RequireStopped(); await Server.StartAsync(Profile.Clone(), ct); break;
            case "서버 중지": recovery?.Cancel(); await Server.StopAsync(ct); break;
            case "서버 재시작": await Server.StopAsync(ct); RequireStopped(); await Server.StartAsync(Profile.Clone(), ct); break;
            // If the protective backup stopped the server, UpdateCoreAsync sees it stopped and
            // will not resume, so this restart brings it back.
            case "서버 업데이트": await UpdateCoreAsync(ct); if (wasRunning && !Server.Running) await Server.StartAsync(Profile.Clone(), ct); break;
            case "월드 백업": await BackupCoreAsync("예약 백업", ct); break;
            default: throw new InvalidDataException("지원하지 않는 예약 작업입니다.");
        }
        await NotifyAsync("scheduledNotify", "예약 완료: " + schedule.Action);
    }

    async Task RecoverAsync()
    {
        if (!LicenseActive || !Profile.Flag("watchdog") || lifetime.IsCancellationRequested) return;
        // Any earlier recovery is cancelled and replaced, so only one recovery loop is active.
        recovery?.Cancel(); recovery?.Dispose(); recovery = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var ct = recovery.Token;
        try
        {
            // Retries are clamped to 1–5 and default to 3: "10" gives 5 and "abc" gives 3.
            var max = int.TryParse(Profile.Get("retry"), out var retry) ? Math.Clamp(retry, 1, 5) : 3;
            var profileId = Profile.Id;
            // Delay seconds are clamped to 15–300 and default to 30: "5" gives 15.
            var delay = int.TryParse(Profile.Get("retryDelay"), out var d) ? Math.Clamp(d, 15, 300) : 30;
            while (!ct.IsCancellationRequested && LicenseActive && Profile.Id == profileId &&
                   Profile.Flag("watchdog") && !Server.Running)
            {
                if (recoveryAttempts >= max) { Log("자동 복구 횟수 초과. 수동 확인이 필요합니다."); await NotifyAsync("notifyError", "Valheim 자동 복구 횟수 초과"); return; }
                Log($"자동 복구 대기 · {delay}초 · 다음 시도 {recoveryAttempts + 1}/{max}");
                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
                // While another operation runs, the loop waits another delay without using an
                // attempt.
                if (Busy) continue;
                if (!LicenseActive || Server.Running || Profile.Id != profileId || !Profile.Flag("watchdog")) return;
                // The attempt counts before trying, so a failed start uses it up; after max
                // attempts the loop logs, notifies and stops.
                recoveryAttempts++;
                try { await ExecuteProAsync("자동 복구", token => { RequireStopped(); return Server.StartAsync(Profile.Clone(), token); }, ct); return; }
                catch (Exception ex) when (ex is not OperationCanceledException) { Log("자동 복구 실패: " + Redact(ex.Message)); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log("자동 복구 실패: " + Redact(ex.Message)); }
    }
    public async ValueTask DisposeAsync()
    {
        // Cancels everything, waits for the scheduler, then waits without a timeout for the lock
        // so a running operation finishes its cleanup before the server and HTTP client are
        // disposed.
        lifetime.Cancel(); recovery?.Cancel(); currentOperation?.Cancel();
        if (scheduler != null) await scheduler;
        await operation.WaitAsync();
        try { await Server.DisposeAsync(); http.Dispose(); lifetime.Dispose(); recovery?.Dispose(); }
        finally { operation.Release(); }
    }
}
