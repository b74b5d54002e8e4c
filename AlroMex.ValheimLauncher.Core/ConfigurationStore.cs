using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// Keeps the launcher configuration in root/config.json. A first start writes a configuration with
/// one active profile; an unreadable file is left as it is and the load fails.
/// </summary>
public sealed class ConfigurationStore(string root)
{
    public static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never };
    public string Root { get; } = Path.GetFullPath(root);
    string FilePath => Path.Combine(Root, "config.json");

    public LauncherConfiguration Load()
    {
        if (!File.Exists(FilePath))
        {
            var profile = ServerProfile.Create(Root, "기본 서버");
            var fresh = new LauncherConfiguration { Profiles = [profile], ActiveProfileId = profile.Id };
            Save(fresh);
            return fresh;
        }
        SafeFiles.NoLinks(FilePath);
        var configuration = JsonSerializer.Deserialize<LauncherConfiguration>(File.ReadAllText(FilePath), JsonOptions) ?? throw new InvalidDataException("설정 파일 형식이 올바르지 않습니다.");
        if (configuration.Profiles.Count(p => p.Id == configuration.ActiveProfileId) != 1) throw new InvalidDataException("설정 파일에 사용 중인 프로필이 없습니다.");
        return configuration;
    }

    public void Save(LauncherConfiguration configuration)
    {
        Directory.CreateDirectory(Root);
        SafeFiles.AtomicText(FilePath, JsonSerializer.Serialize(configuration, JsonOptions));
    }

    /// <summary>
    /// The profile as JSON without its password, webhook and remote token.
    /// </summary>
    public static string ExportProfile(ServerProfile profile)
    {
        var copy = profile.Clone();
        foreach (var secret in new[] { "password", "webhook", "remoteToken" }) copy.Values.Remove(secret);
        return JsonSerializer.Serialize(copy, JsonOptions);
    }
}

/// <summary>
/// Profile rules; each failure throws InvalidDataException with the message shown to the user.
/// </summary>
public static class ConfigurationValidation
{
    static readonly char[] InvalidNameCharacters = [.. Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").Distinct()];

    /// <summary>
    /// launch adds the rule the server program itself checks at start: the password must not
    /// appear in the server name.
    /// </summary>
    public static void Validate(ServerProfile profile, bool launch = false)
    {
        if (string.IsNullOrWhiteSpace(profile.Get("name"))) throw new InvalidDataException("서버 이름을 입력해 주세요.");
        WorldName(profile.Get("world"));
        Number(profile, "port", 1024, 65534, "기본 포트는 1024~65534 사이의 숫자로 입력해 주세요. 다음 포트도 사용합니다.");
        var password = profile.Get("password");
        if ((password.Length > 0 || profile.Flag("public")) && password.Length < 5) throw new InvalidDataException("접속 비밀번호는 5자 이상으로 입력해 주세요.");
        if (launch && password.Length > 0 && profile.Get("name").Contains(password, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("서버 이름에 접속 비밀번호를 포함할 수 없습니다.");
        foreach (var key in new[] { "saveinterval", "backupshort", "backuplong" }) Number(profile, key, 1, int.MaxValue, "저장·백업 간격은 0보다 큰 초 단위 숫자로 입력해 주세요.");
        Number(profile, "backups", 0, int.MaxValue, "백업 보관 수는 0 이상의 숫자로 입력해 주세요.");
        foreach (var key in new[] { "install", "savedir", "logFile", "backupPath" })
            if (!Path.IsPathFullyQualified(profile.Get(key))) throw new InvalidDataException("경로는 전체 경로로 입력해 주세요: " + key);
    }

    public static void WorldName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("월드 이름을 입력해 주세요.");
        if (name.IndexOfAny(InvalidNameCharacters) >= 0) throw new InvalidDataException("월드 이름에 파일 이름으로 쓸 수 없는 문자가 있습니다.");
    }

    /// <summary>
    /// A whole number clamped to min..max; text that is not a number is refused.
    /// </summary>
    public static int Number(ServerProfile profile, string key, int min, int max) =>
        Math.Clamp(int.TryParse(profile.Get(key), out var value) ? value : throw new InvalidDataException("숫자를 입력해 주세요: " + key), min, max);

    static void Number(ServerProfile profile, string key, int min, int max, string message)
    {
        if (!int.TryParse(profile.Get(key), out var value) || value < min || value > max) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Replacing an install folder keeps only its t2-data, so a profile whose world, backup or log
    /// path lies elsewhere inside that folder is refused.
    /// </summary>
    public static void ValidateInstallationIsolation(ServerProfile profile, string? install)
    {
        var target = Path.GetFullPath(install ?? profile.PathValue("install"));
        foreach (var key in new[] { "savedir", "backupPath", "logFile" })
        {
            var path = profile.PathValue(key);
            if (SafeFiles.Contains(target, path) && !SafeFiles.Contains(Path.Combine(target, "t2-data"), path))
                throw new InvalidDataException("월드·백업·로그 경로가 서버 설치 폴더 안에 있습니다. t2-data 밖의 경로는 설치 교체 때 보존되지 않습니다: " + profile.Label);
        }
    }
}
