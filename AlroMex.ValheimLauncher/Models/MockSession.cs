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
    public string CurrentWorld { get; set; } = "Midgard";
    public string PlayerFilter { get; set; } = "전체";
    public string LogFilter { get; set; } = "전체";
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
    public Dictionary<string, string> Values { get; } = new()
    {
        // Sample settings that pass SettingsError: a name, a file-safe world, a port in range, a
        // five-character-or-longer password and positive intervals.
        ["name"] = "BELVAVO Valheim", ["world"] = "Midgard", ["port"] = "2456", ["password"] = "viking2468", ["instanceid"] = "1",
        ["install"] = @"D:\ValheimServer", ["savedir"] = @"D:\ValheimServer\t2-data", ["logFile"] = @"D:\ValheimServer\t2-data\server.log", ["backupPath"] = @"D:\ValheimBackup",
        ["saveinterval"] = "1800", ["backups"] = "4", ["backupshort"] = "7200", ["backuplong"] = "43200",
        ["preset"] = "Normal", ["combat"] = "기본값", ["deathpenalty"] = "기본값", ["resources"] = "기본값", ["raids"] = "기본값", ["portals"] = "기본값",
        ["branch"] = "공개 안정 버전", ["retention"] = "30", ["compression"] = "ZIP", ["retry"] = "3회", ["retryDelay"] = "30초",
        ["modProfile"] = "바닐라 · 기본", ["discordName"] = "BELVAVO Valheim", ["scheduleType"] = "서버 재시작", ["scheduleTime"] = "05:00"
    };
    public Dictionary<string, bool> Flags { get; } = new()
    {
        ["crossplay"] = true, ["public"] = false, ["backupBeforeUpdate"] = true, ["watchdog"] = true, ["emptyOnly"] = true, ["scheduledBackup"] = true,
        ["notifyStart"] = true, ["notifyStop"] = true, ["notifyBackup"] = true, ["notifyError"] = true
    };
    public List<WorldSample> Worlds { get; } =
    [
        new("Midgard", "기본 모험 · 1.0 전환 전", "412 MB", "오늘 21:40"),
        new("DeepNorth", "새 월드 · 탐험 중", "128 MB", "어제 23:05"),
        new("BuildersHaven", "건축 전용 · Hammer 프리셋", "86 MB", "09.02 18:12")
    ];
    public List<PlayerSample> Players { get; } =
    [
        new("라그나", "Steam_DEMO_0001", "관리자", "02:14", true),
        new("시그리드", "Steam_DEMO_0002", "허용 목록", "01:03", true),
        new("비요른", "Xbox_DEMO_0003", "플레이어", "00:27", true),
        new("로키", "Steam_DEMO_0004", "차단", "—", false)
    ];
    public List<BackupSample> Backups { get; } =
    [
        new("오늘 21:40", "Midgard", "자동 백업 · 샘플", "412 MB"),
        new("어제 03:00", "Midgard", "예약 백업 · 샘플", "405 MB"),
        new("09.02 18:12", "BuildersHaven", "수동 백업 · 샘플", "86 MB")
    ];
    public List<ScheduleSample> Schedules { get; } =
    [
        new("월드 백업", "매일 03:00", "샘플 · 등록됨"),
        new("서버 재시작", "매일 05:00", "샘플 · 등록됨")
    ];
    public List<LogSample> Logs { get; } =
    [
        new("21:38:02", "INFO", "[DEMO] 서버 시작 예시"),
        new("21:38:40", "INFO", "[DEMO] 접속 코드 준비 완료 예시"),
        new("21:39:15", "PLAYER", "[DEMO] 라그나 접속 예시"),
        new("21:40:00", "SAVE", "[DEMO] 월드 저장 예시"),
        new("21:41:27", "WARN", "[DEMO] 서버 응답 지연 예시")
    ];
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
