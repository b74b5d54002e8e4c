namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// With followInstallPaths on (the default), each profile's world and log data live in the install
/// folder's t2-data, in a folder named by the profile id, and a moved install folder takes a copy of
/// them along.
/// </summary>
public static class InstallationStorage
{
    static bool Follows(ServerProfile profile) => profile.Flag("followInstallPaths", true);

    /// <summary>
    /// Sets the candidate's save and log paths under its install folder when it follows it.
    /// </summary>
    public static void Resolve(ServerProfile current, ServerProfile candidate)
    {
        if (!Follows(candidate) || string.IsNullOrWhiteSpace(candidate.Get("install"))) return;
        var data = Path.Combine(candidate.PathValue("install"), "t2-data", candidate.Id.ToString("N"));
        candidate.Values["savedir"] = Path.Combine(data, "worlds");
        candidate.Values["logFile"] = Path.Combine(data, "logs", "valheim_server.log");
    }

    public static bool NeedsCopy(ServerProfile current, ServerProfile candidate) =>
        Follows(candidate) && !string.Equals(current.PathValue("savedir"), candidate.PathValue("savedir"), StringComparison.OrdinalIgnoreCase) &&
        Directory.Exists(current.PathValue("savedir")) && SafeFiles.Files(current.PathValue("savedir")).Any();

    /// <summary>
    /// Copies the world files and the server log into the profile's folder in the new install's
    /// t2-data and returns that folder, which the caller removes if the change fails; a copy that
    /// fails itself removes what it wrote, so a retry finds the folder empty. The originals stay
    /// where they are.
    /// </summary>
    public static async Task<string> CopyAsync(ServerProfile current, ServerProfile candidate, CancellationToken ct)
    {
        var install = candidate.PathValue("install");
        var staging = Path.Combine(install, "t2-data", candidate.Id.ToString("N"));
        SafeFiles.ValidateDirectory(install);
        if (Directory.Exists(staging) && SafeFiles.Files(staging).Any()) throw new IOException("새 설치 폴더의 t2-data에 이 프로필의 데이터가 이미 있습니다. 기존 데이터를 옮기거나 다른 폴더를 선택하세요.");
        if (SafeFiles.Contains(current.PathValue("savedir"), staging)) throw new IOException("새 저장 경로가 기존 저장 폴더 안에 있습니다.");
        try
        {
            await SafeFiles.CopyDirectoryAsync(current.PathValue("savedir"), candidate.PathValue("savedir"), ct);
            if (File.Exists(current.PathValue("logFile"))) await SafeFiles.CopyFileAsync(current.PathValue("logFile"), candidate.PathValue("logFile"), ct);
        }
        catch { SafeFiles.RemoveStaging(Path.GetDirectoryName(staging)!, staging); throw; }
        return staging;
    }
}
