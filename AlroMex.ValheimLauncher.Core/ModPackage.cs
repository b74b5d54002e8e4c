/*
 * Registered mod record: identity, version, origin, dependency strings, and install-relative paths
 * with hashes of the files it deployed.
 */
namespace AlroMex.ValheimLauncher.Core;
public sealed class ModPackage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string PackageId { get; set; } = "";
    public string Source { get; set; } = "로컬 파일";
    public string Hash { get; set; } = "";
    public bool IsLoader { get; set; }
    public bool Enabled { get; set; }
    public string[] Dependencies { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Keys are install-relative paths; validation checks them for the loader DLL and for file
    /// existence.
    /// </summary>
    public Dictionary<string, string> DeployedHashes { get; set; } = new();
}
