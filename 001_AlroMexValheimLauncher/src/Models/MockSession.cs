/*
 * Holds in-memory demo state: running and install toggles, filters, string values, boolean flags
 * and sample lists. CanShareJoinCode is true only when the session is installed, running and has
 * the crossplay flag. JoinCodePreview chooses between a disabled message, a wait-for-start message
 * and the demo code.
 */
using System;
using System.Collections.Generic;
namespace AlroMex.ValheimLauncher.Models;
public sealed class MockSession
{
    public bool Running { get; set; }
    public bool Installed { get; set; }
    public bool ProActive { get; set; }
    public string CurrentWorld { get; set; }
    public string PlayerFilter { get; set; }
    public string LogFilter { get; set; }
    public bool CanShareJoinCode
    {
        get
        {
            if (Installed)
            {
                return Running && Flag("crossplay");
            }
            return false;
        }
    }
    public string JoinCodePreview
    {
        get
        {
            if (!CanShareJoinCode)
            {
                // When the code cannot be shared, an off crossplay flag gives the disabled text
                // even while running. Otherwise the server is not yet ready.
                if (!Flag("crossplay"))
                {
                    return "코드 접속 꺼짐";
                }
                return "서버 시작 후 확인";
            }
            return "DEMO-2468";
        }
    }
    public Dictionary<string, string> Values { get; }
    public Dictionary<string, bool> Flags { get; }
    public List<WorldSample> Worlds { get; }
    public List<PlayerSample> Players { get; }
    public List<BackupSample> Backups { get; }
    public List<ScheduleSample> Schedules { get; }
    public List<LogSample> Logs { get; }
    public string Get(string key, string fallback = "")
    {
        // A missing key returns the fallback, which is an empty string by default.
        if (!Values.TryGetValue(key, out var value))
        {
            return fallback;
        }
        return value;
    }
    public bool Flag(string key)
    {
        // An absent key counts as false, so Flag("crossplay") stays false until the flag is added
        // as true.
        return Flags.TryGetValue(key, out var value) && value;
    }
}
