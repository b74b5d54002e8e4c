using System.ComponentModel;
using System.Diagnostics;

namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// The Windows firewall rule for a profile's server: its program and UDP ports (port and port+1).
/// Enabled is false until ConfigureAsync has applied the rule.
/// </summary>
public sealed record FirewallSettings(string Program, string Ports, bool Enabled)
{
    public static FirewallSettings FromProfile(ServerProfile profile)
    {
        var port = Port(profile);
        return new(Path.Combine(profile.PathValue("install"), "valheim_server.exe"), $"{port}-{port + 1}", false);
    }

    internal static int Port(ServerProfile profile) =>
        int.TryParse(profile.Get("port"), out var port) && port is >= 1024 and <= 65534 ? port : throw new InvalidDataException("기본 포트는 1024~65534 사이의 숫자로 입력해 주세요. 다음 포트도 사용합니다.");
}

/// <summary>
/// Allows the server's UDP ports through the Windows firewall. The launcher runs itself elevated
/// with --configure-firewall, and that instance calls Apply.
/// </summary>
public static class FirewallService
{
    /// <summary>
    /// Starts helperExe as administrator and waits for it. A refused elevation prompt ends as
    /// OperationCanceledException, a non-zero exit code as IOException.
    /// </summary>
    public static async Task ConfigureAsync(string helperExe, ServerProfile profile, CancellationToken ct = default)
    {
        var settings = FirewallSettings.FromProfile(profile);
        var info = new ProcessStartInfo(helperExe) { UseShellExecute = true, Verb = "runas", Arguments = $"--configure-firewall {profile.Id} \"{settings.Program}\" {FirewallSettings.Port(profile)}" };
        Process? process;
        // 1223 is ERROR_CANCELLED: the user declined the administrator prompt.
        try { process = Process.Start(info); }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { throw new OperationCanceledException("관리자 권한 승인이 취소되었습니다.", ex); }
        using (process)
        {
            if (process is null) throw new IOException("방화벽 설정 도우미를 시작하지 못했습니다.");
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0) throw new IOException($"Windows 방화벽 규칙을 적용하지 못했습니다. (종료 코드 {process.ExitCode})");
        }
    }

    /// <summary>
    /// Replaces the instance's inbound rule: any rule of that name is deleted, then one allowing
    /// UDP port and port+1 for program is added. Needs administrator rights.
    /// </summary>
    public static void Apply(Guid instanceId, string program, int port)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows 방화벽은 Windows에서만 설정할 수 있습니다.");
        if (port is < 1024 or > 65534) throw new InvalidDataException("기본 포트는 1024~65534 사이의 숫자로 입력해 주세요. 다음 포트도 사용합니다.");
        if (!Path.IsPathFullyQualified(program) || !File.Exists(program)) throw new FileNotFoundException("서버 프로그램을 찾지 못했습니다: " + program);
        var name = "name=AlroMex-Valheim-" + instanceId.ToString("N");
        // Deleting fails when no rule exists yet, so only the add is checked.
        Netsh("delete", "rule", name);
        var (code, output) = Netsh("add", "rule", name, "dir=in", "action=allow", "program=" + Path.GetFullPath(program), "protocol=UDP", $"localport={port}-{port + 1}", "profile=any", "enable=yes");
        if (code != 0) throw new IOException("Windows 방화벽 규칙을 추가하지 못했습니다: " + output.Trim());
    }

    // Runs synchronously: Apply is called on the helper's UI thread, where awaiting would deadlock.
    static (int ExitCode, string Output) Netsh(params string[] arguments)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "advfirewall", "firewall" }.Concat(arguments)) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("netsh를 시작하지 못했습니다.");
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}
