using System.Text.RegularExpressions;

namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// One platform id and the lists it is on; Roles names them for the players page.
/// </summary>
public sealed record PermissionEntry(string Id, bool Admin, bool Permitted, bool Banned)
{
    public string Roles => string.Join(" · ", new[] { Admin ? "관리자" : null, Permitted ? "허용 목록" : null, Banned ? "차단" : null }.OfType<string>());
}

/// <summary>
/// The dedicated server's admin, permitted and banned lists. authorize runs before every change.
/// </summary>
public sealed class PermissionService(Action? authorize = null)
{
    readonly Action? authorize = authorize;

    /// <summary>
    /// Role as the page names it → the list file the server reads from its save folder.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Files = new Dictionary<string, string>
    {
        ["관리자"] = "adminlist.txt", ["허용 목록"] = "permittedlist.txt", ["차단"] = "bannedlist.txt"
    };

    /// <summary>
    /// A SteamID64 (17 digits) or a Platform_UserID as the F2 screen shows it: Steam_ with a
    /// SteamID64, or Xbox_, PlayFab_, PSN_ with letters, digits, ':' or '-'.
    /// </summary>
    public static void ValidateId(string id)
    {
        if (!Regex.IsMatch(id, @"^(?:\d{17}|Steam_\d{17}|(?:Xbox|PlayFab|PSN)_[A-Za-z0-9:-]+)$")) throw new InvalidDataException("플랫폼 ID 형식이 올바르지 않습니다. 예: Steam_76561198000000000");
    }

    static string ListFile(ServerProfile profile, string role) =>
        SafeFiles.Child(profile.PathValue("savedir"), Files.TryGetValue(role, out var file) ? file : throw new InvalidDataException("알 수 없는 권한 목록입니다: " + role));

    // Lines starting with "//" are the comments the server writes at the top of each list.
    static bool IsId(string line) => line.Trim().Length > 0 && !line.TrimStart().StartsWith("//");

    /// <summary>
    /// The ids on one list, in file order without repeats; a missing file is an empty list.
    /// </summary>
    public IReadOnlyList<string> Read(ServerProfile profile, string role)
    {
        var file = ListFile(profile, role);
        if (!File.Exists(file)) return [];
        SafeFiles.NoLinks(file);
        return File.ReadAllLines(file).Where(IsId).Select(l => l.Trim()).Distinct().ToArray();
    }

    /// <summary>
    /// Every id on any list, once, with the lists it is on.
    /// </summary>
    public IReadOnlyList<PermissionEntry> List(ServerProfile profile)
    {
        var lists = Files.Keys.ToDictionary(role => role, role => Read(profile, role).ToHashSet());
        return lists.Values.SelectMany(ids => ids).Distinct().Select(id => new PermissionEntry(id, lists["관리자"].Contains(id), lists["허용 목록"].Contains(id), lists["차단"].Contains(id))).ToArray();
    }

    /// <summary>
    /// Adds the ids of a text file to one list. Any invalid id refuses the whole file.
    /// </summary>
    public void Import(ServerProfile profile, string role, string txtPath)
    {
        authorize?.Invoke();
        SafeFiles.NoLinks(txtPath);
        var ids = File.ReadAllLines(txtPath).Where(IsId).Select(l => l.Trim()).ToArray();
        foreach (var id in ids) ValidateId(id);
        Write(profile, role, lines => lines.AddRange(ids.Distinct().Where(id => !lines.Any(l => l.Trim() == id))));
    }

    /// <summary>
    /// Puts the id on the list or takes it off; comments and other ids stay as they are.
    /// </summary>
    public void Set(ServerProfile profile, string role, string id, bool enabled)
    {
        authorize?.Invoke();
        ValidateId(id);
        Write(profile, role, lines =>
        {
            lines.RemoveAll(l => IsId(l) && l.Trim() == id);
            if (enabled) lines.Add(id);
        });
    }

    static void Write(ServerProfile profile, string role, Action<List<string>> change)
    {
        var file = ListFile(profile, role);
        SafeFiles.ValidateDirectory(profile.PathValue("savedir"));
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : [];
        change(lines);
        SafeFiles.AtomicText(file, string.Join(Environment.NewLine, lines) + (lines.Count > 0 ? Environment.NewLine : ""));
    }
}
