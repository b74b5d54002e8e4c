using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// Starts the server and SteamCMD, and sends the safe console stop to one server process.
/// </summary>
public static class ProcessTools
{
    public static Process StartServer(string executable, IEnumerable<string> arguments, string workingDirectory)
    {
        var info = new ProcessStartInfo(executable) { WorkingDirectory = workingDirectory, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return Process.Start(info) ?? throw new IOException("서버 프로세스를 시작하지 못했습니다.");
    }

    /// <summary>
    /// Runs a program to its end, passing each output line to log. Cancelling ends the process
    /// tree.
    /// </summary>
    public static async Task<(int ExitCode, string Output)> RunAsync(string executable, IEnumerable<string> arguments, string? workingDirectory, Action<string>? log, CancellationToken ct, Encoding? encoding = null)
    {
        var info = new ProcessStartInfo(executable) { WorkingDirectory = workingDirectory ?? "", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = encoding, StandardErrorEncoding = encoding };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = info };
        var output = new StringBuilder();
        void Line(string? line) { if (line is null) return; lock (output) output.AppendLine(line); log?.Invoke(line); }
        process.OutputDataReceived += (_, e) => Line(e.Data);
        process.ErrorDataReceived += (_, e) => Line(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { try { process.Kill(true); } catch (InvalidOperationException) { } throw; }
        lock (output) return (process.ExitCode, output.ToString());
    }

    /// <summary>
    /// Sends Ctrl+C to the console of the process with this id, only when its start time matches,
    /// so a reused id never reaches another program. The server saves the world and exits.
    /// </summary>
    public static bool SignalStop(int processId, long startUtcTicks)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != startUtcTicks) return false;
            FreeConsole();
            if (!AttachConsole((uint)processId)) return false;
            try
            {
                // The helper ignores the event itself, so only the server handles it.
                SetConsoleCtrlHandler(IntPtr.Zero, true);
                return GenerateConsoleCtrlEvent(0, 0);
            }
            finally { FreeConsole(); }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }

    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AttachConsole(uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool FreeConsole();
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);
}

/// <summary>
/// The dedicated server's command line.
/// </summary>
public static class ServerArguments
{
    /// <summary>
    /// redact puts a mask in place of the password; world options are added only when
    /// allowWorldModifiers is true.
    /// </summary>
    public static IReadOnlyList<string> Build(ServerProfile profile, bool redact, bool allowWorldModifiers)
    {
        var args = new List<string> { "-nographics", "-batchmode", "-name", profile.Get("name"), "-port", profile.Get("port"), "-world", profile.Get("world") };
        if (profile.Get("password").Length > 0) args.AddRange(["-password", redact ? "[숨김]" : profile.Get("password")]);
        args.AddRange(["-public", profile.Flag("public") ? "1" : "0", "-savedir", profile.PathValue("savedir"), "-logFile", profile.PathValue("logFile"),
            "-saveinterval", profile.Get("saveinterval"), "-backups", profile.Get("backups"), "-backupshort", profile.Get("backupshort"), "-backuplong", profile.Get("backuplong")]);
        if (profile.Flag("crossplay", true)) args.AddRange(["-crossplay", "-instanceid", profile.Get("instanceid")]);
        if (allowWorldModifiers) args.AddRange(WorldOptions.Arguments(profile));
        return args;
    }
}
