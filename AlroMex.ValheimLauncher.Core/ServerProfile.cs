using System.Text.Json;

namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// A daily job, due at Time ("HH:mm") in Korean time; see SchedulePolicy.
/// </summary>
public sealed class ScheduledOperation
{
    public string Action { get; set; } = "";
    public string Time { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public DateOnly? LastRunDate { get; set; }
    public string LastResult { get; set; } = "";
}

/// <summary>
/// One server profile: string values, switches and schedules, saved as JSON by ConfigurationStore.
/// </summary>
public sealed class ServerProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";
    public Dictionary<string, string> Values { get; set; } = new();
    public Dictionary<string, bool> Flags { get; set; } = new();
    public List<ScheduledOperation> Schedules { get; set; } = [];

    public string Get(string key, string fallback = "") => Values.TryGetValue(key, out var value) ? value : fallback;
    public bool Flag(string key, bool fallback = false) => Flags.TryGetValue(key, out var value) ? value : fallback;
    /// <summary>
    /// A path setting as an absolute path; an empty one is refused.
    /// </summary>
    public string PathValue(string key)
    {
        var value = Get(key);
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("경로가 설정되지 않았습니다: " + key);
        return Path.GetFullPath(value);
    }
    /// <summary>
    /// A deep copy by JSON round trip, so no dictionary or schedule is shared with the original.
    /// </summary>
    public ServerProfile Clone() => JsonSerializer.Deserialize<ServerProfile>(JsonSerializer.Serialize(this, ConfigurationStore.JsonOptions), ConfigurationStore.JsonOptions)!;

    /// <summary>
    /// A fresh profile that passes validation: crossplay on with an instance id of its own, the
    /// server installed in root/server, world and log data following the install folder
    /// (t2-data/<id>), and backups kept per profile under root/backups.
    /// </summary>
    public static ServerProfile Create(string root, string label)
    {
        var profile = new ServerProfile { Label = label };
        profile.Values = new()
        {
            ["name"] = "Valheim Server", ["world"] = "Dedicated", ["password"] = "", ["port"] = "2456", ["instanceid"] = profile.Id.ToString("N")[..8],
            ["install"] = Path.Combine(Path.GetFullPath(root), "server"), ["backupPath"] = Path.Combine(Path.GetFullPath(root), "backups", profile.Id.ToString("N")),
            ["branch"] = "public", ["saveinterval"] = "1800", ["backups"] = "4", ["backupshort"] = "7200", ["backuplong"] = "43200",
            ["preset"] = "Normal", ["compression"] = "ZIP", ["retention"] = "30", ["retry"] = "3", ["retryDelay"] = "30"
        };
        foreach (var modifier in WorldOptions.Modifiers) profile.Values[modifier.Key] = "기본값";
        profile.Flags = new() { ["crossplay"] = true, ["followInstallPaths"] = true, ["backupBeforeUpdate"] = true };
        InstallationStorage.Resolve(profile, profile);
        return profile;
    }
}
