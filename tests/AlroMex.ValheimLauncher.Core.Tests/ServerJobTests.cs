/*
 * Drives the server jobs end to end through a LauncherRuntime wired to the stub programs in stubs/
 * and to a StandInHandler for HTTP. Install, start, restart, stop, update and rollback, licensing,
 * webhook delivery, the refusals and the log parser are each covered. Each test opens a runtime on
 * its own temp root with a free UDP port pair. StartAsync records each server process it waits on,
 * so DisposeAsync can kill any left running before disposing the runtime and deleting the root.
 * The helper scripts and file-mode checks rely on POSIX shells and Unix modes, hence the Windows
 * exclusion.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using AlroMex.ValheimLauncher.Core;
using AlroMex.ValheimLauncher.StandIns;
using Xunit;

namespace AlroMex.ValheimLauncher.Core.Tests;

/// <summary>
/// The server jobs end to end through LauncherRuntime, as the app joins it, on the stand-ins in
/// stubs/: SteamCMD, the dedicated server, the stop helper and the HTTP servers.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class ServerJobTests : IAsyncLifetime
{
    /// <summary>
    /// Found once per run by walking up from the test binaries; if no ancestor holds stubs, the
    /// type initializer throws and every test in the class fails.
    /// </summary>
    static readonly string Stubs = FindStubs();
    readonly string root = Path.Combine(Path.GetTempPath(), "alromex-jobs-" + Guid.NewGuid().ToString("N"));
    readonly StandInHandler handler = new(Stubs);
    readonly List<Process> started = [];
    LauncherRuntime? runtime;

    static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs"))) return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/");
    }

    /// <summary>
    /// A runtime on a fresh root whose profile uses a free UDP port pair.
    /// </summary>
    LauncherRuntime Open(string? helper = null)
    {
        // Without a helper argument the signal-stop stub performs the stop; the runtime is kept in
        // the field so DisposeAsync can dispose it.
        runtime = new LauncherRuntime(root, helper ?? Path.Combine(Stubs, "signal-stop"), handler);
        runtime.Profile.Values["port"] = FreePort().ToString();
        runtime.Save();
        return runtime;
    }

    static int FreePort()
    {
        while (true)
        {
            // Binding to port 0 lets the OS pick a free UDP port; it is kept only if port + 1 is
            // also unused and the pair fits below 65535, and the probe is disposed at the end of
            // each pass, freeing the port for the server.
            using var probe = new UdpClient(0);
            var port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
            if (port < 65534 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(p => p.Port == port + 1)) return port;
        }
    }

    async Task<LauncherRuntime> InstalledAsync(string? helper = null)
    {
        var r = Open(helper);
        await r.InstallAsync();
        return r;
    }

    /// <summary>
    /// Starts the server and waits, polling, until it is ready with its join code shown.
    /// </summary>
    async Task<ServerSnapshot> StartAsync(LauncherRuntime r, Func<LauncherRuntime, Task>? start = null)
    {
        // The start job is a parameter so a restart is awaited the same way; the process is
        // recorded right away so cleanup covers it even if the wait below times out.
        await (start ?? (x => x.StartAsync()))(r);
        started.Add(Process.GetProcessById(r.Server.Snapshot.ProcessId!.Value));
        var limit = Stopwatch.StartNew();
        // Polls every 100 ms for at most 20 seconds; the timeout message carries the snapshot.
        while (r.Server.Snapshot.JoinCode == null)
        {
            if (limit.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("접속 코드 대기 시간 초과: " + r.Server.Snapshot);
            await Task.Delay(100);
        }
        return r.Server.Snapshot;
    }

    static string World(LauncherRuntime r, string extension) =>
        Path.Combine(r.Profile.PathValue("savedir"), "worlds_local", r.Profile.Get("world") + extension);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var process in started)
            using (process) { try { if (!process.HasExited) process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { } }
        // The root is deleted in finally, so a throwing runtime disposal still leaves no folder
        // behind.
        try { if (runtime != null) await runtime.DisposeAsync(); }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }

    [Fact]
    public async Task InstallDownloadsSteamCmdInstallsTheServerAndChecksForAnUpdate()
    {
        var r = await InstalledAsync();

        var install = r.Profile.PathValue("install");
        Assert.True(SteamInstaller.IsInstalled(install));
        Assert.True(File.Exists(r.Installer.Executable));
        // SteamCMD's console_log.txt lines are relayed into the server log under the INSTALL
        // level, and one of them must report the server as fully installed.
        Assert.Contains(r.Server.Logs, l => l.Level == "INSTALL" && l.Message.StartsWith("[console_log.txt] ") && l.Message.Contains("fully installed"));
        Assert.Contains(r.Server.Logs, l => l.Message.Contains("설치·검증 완료 · 빌드 " + SteamInstaller.InstalledBuild(install)));

        var check = await r.Installer.CheckUpdateAsync(r.Profile, _ => { }, default);
        var build = SteamInstaller.InstalledBuild(install);
        Assert.Matches(@"^\d+$", build);
        // A check right after install must report installed and latest build as the same all-digit
        // number.
        Assert.Equal("설치 빌드: " + build + "\n최신 빌드: " + build, check);
    }

    [Fact]
    public async Task StartShowsTheJoinCodeRestartMakesANewSessionAndStopSavesTheWorld()
    {
        var r = await InstalledAsync();

        var first = await StartAsync(r);
        Assert.Matches(@"^\d{6}$", first.JoinCode);
        Assert.Equal(0, first.Players);
        Assert.Equal("접속 준비 완료", first.State);

        var second = await StartAsync(r, x => x.RestartAsync());
        // A restart must replace the process, and the first one must have exited rather than run
        // beside the new one.
        Assert.NotEqual(first.ProcessId, second.ProcessId);
        Assert.True(started[0].HasExited);

        await r.StopAsync();
        Assert.False(r.Server.Running);
        Assert.True(started[1].HasExited);
        Assert.Equal("서버 중지", r.Server.Snapshot.State);
        Assert.True(File.Exists(World(r, ".fwl")));
        // A .db holding the text saved is taken as proof that the stop let the server write its
        // world before exiting.
        Assert.Contains("saved", File.ReadAllText(World(r, ".db")));
    }

    [Fact]
    public async Task UpdateBacksUpTheWorldSnapshotsTheProgramAndRollsBack()
    {
        var r = await InstalledAsync();
        var install = r.Profile.PathValue("install");
        var before = SteamInstaller.InstalledBuild(install);
        await StartAsync(r);
        await r.StopAsync();
        Assert.True(File.Exists(World(r, ".db")));

        // The update moves to the beta branch, so the installed build changes.
        r.Profile.Values["branch"] = "public-test";
        r.Save();
        await r.UpdateAsync();
        var updated = SteamInstaller.InstalledBuild(install);
        Assert.NotEqual(before, updated);
        // The update must back up the world first: exactly one backup, of the update kind, holding
        // the world's .db.
        var backup = Assert.Single(new BackupService().List(r.Profile));
        Assert.Equal("업데이트 전 백업", backup.Manifest.Kind);
        Assert.Contains(backup.Manifest.Files, f => f.RelativePath.EndsWith(r.Profile.Get("world") + ".db"));

        // The only program snapshot holds the build from before the update; rolling back to it
        // restores that build, keeps the world and leaves the server program executable.
        var snapshot = Assert.Single(r.Installer.Snapshots(r.Profile));
        Assert.Equal(before, snapshot.Build);
        await r.RollbackAsync(snapshot);
        Assert.Equal(before, SteamInstaller.InstalledBuild(install));
        Assert.True(File.Exists(World(r, ".db")));
        Assert.True(File.GetUnixFileMode(Path.Combine(install, "valheim_server.exe")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task ProActivationIsRefusedWhileDiscordStillReachesTheWebhookBehindTheCheck()
    {
        var r = Open();

        // Activation refuses this key, so the runtime stays unlicensed and the PRO backup job
        // throws.
        await Assert.ThrowsAsync<InvalidDataException>(() => r.ActivateAsync("ANY"));
        Assert.False(r.LicenseActive);
        await Assert.ThrowsAsync<ProLicenseRequiredException>(() => r.BackupAsync());

        var profile = r.Profile.Clone();
        profile.Values["webhook"] = "https://discord.com/api/webhooks/123456/stand-in_token";
        // The false argument keeps the shared handler alive when this client is disposed; the
        // handler records each webhook body it receives.
        using var http = new HttpClient(handler, false);
        await new DiscordService(http).SendAsync(profile, "서버 알림 시험", default);
        using var body = JsonDocument.Parse(Assert.Single(handler.Webhooks));
        Assert.Equal("서버 알림 시험", body.RootElement.GetProperty("content").GetString());
    }

    [Fact]
    public async Task SecondStartWhileRunningIsRefused()
    {
        var r = await InstalledAsync();
        await StartAsync(r);

        await Assert.ThrowsAsync<ServerMustBeStoppedException>(() => r.StartAsync());
        Assert.Equal(started[0].Id, r.Server.Snapshot.ProcessId);

        await r.StopAsync();
    }

    [Fact]
    public async Task FailedStopHelperKeepsTheServerRunning()
    {
        Directory.CreateDirectory(root);
        var helper = Path.Combine(root, "helper");
        File.WriteAllText(helper, "#!/bin/sh\nexit 1\n");
        // 0b111_101_101 is mode 755, all rights for the owner and read plus execute for others, so
        // the shell can run the script.
        File.SetUnixFileMode(helper, (UnixFileMode)0b111_101_101);
        var r = await InstalledAsync(helper);
        await StartAsync(r);

        // A helper exiting with status 1 makes the stop throw, and the server must stay running
        // and not be left showing the stopping state.
        await Assert.ThrowsAsync<IOException>(() => r.StopAsync());
        Assert.True(r.Server.Running);
        Assert.NotEqual("안전 종료 중", r.Server.Snapshot.State);

        // Rewriting the same file to exec signal-stop with the same arguments lets the second stop
        // succeed, since the runtime keeps the helper path it was given.
        File.WriteAllText(helper, "#!/bin/sh\nexec '" + Path.Combine(Stubs, "signal-stop") + "' \"$@\"\n");
        await r.StopAsync();
        Assert.False(r.Server.Running);
    }

    [Fact]
    public async Task StartIsRefusedWhenTheUdpPortIsInUse()
    {
        var r = await InstalledAsync();
        // Holding the profile's UDP port here makes the start fail before any server process runs.
        using var taken = new UdpClient(int.Parse(r.Profile.Get("port")));

        await Assert.ThrowsAsync<IOException>(() => r.StartAsync());
        Assert.False(r.Server.Running);
    }

    [Theory]
    [InlineData("Session \"Alpha\" with join code 654321 and IP 1.2.3.4:2456 is active with 3 player(s)", "654321", 3, false)]
    [InlineData("PlayFab network error: Could not resolve host", null, null, true)]
    [InlineData("Failed to create lobby", null, null, true)]
    [InlineData("World load failed", null, 1, true)]
    [InlineData("Failed to login server to PlayFab", null, null, true)]
    [InlineData("Console: Session \"Alpha\" with join code 999999 and IP 1.2.3.4:2456 is active with 9 player(s)", "123456", 1, false)]
    [InlineData("Session \"Beta\" with join code 999999 and IP 1.2.3.4:2456 is active with 9 player(s)", "123456", 1, false)]
    public void LogParserReadsOnlyThisServersSessionAndClearsItOnErrors(string line, string? code, int? players, bool error)
    {
        // Every row starts from an Alpha session with code 123456 and one player. A new Alpha
        // session line replaces both values; network, lobby, login and world-load errors clear the
        // code and set Error, the world-load row keeping the count of 1. A Console: prefixed line
        // and a Beta session are ignored, leaving 123456 and 1. In every row Connected is the
        // inverse of having an error.
        var parser = new ServerLogParser();
        parser.Accept("Session \"Alpha\" with join code 123456 and IP 1.2.3.4:2456 is active with 1 player(s)", "Alpha");

        parser.Accept(line, "Alpha");

        Assert.Equal(code, parser.JoinCode);
        Assert.Equal(players, parser.Players);
        Assert.Equal(error, parser.Error != null);
        Assert.Equal(!error, parser.Connected);
    }
}
