/*
 * Holds the saved launcher settings: the profile list, which profile is active, and the license
 * service endpoint.
 */
namespace AlroMex.ValheimLauncher.Core;

public sealed class LauncherConfiguration
{
    public int SchemaVersion { get; set; } = 1;
    public List<ServerProfile> Profiles { get; set; } = [];
    public Guid ActiveProfileId { get; set; }
    public string LicenseApi { get; set; } = "https://api.license-service.example";
    /// <summary>
    /// Not serialized. Single throws unless exactly one profile has ActiveProfileId.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ServerProfile Active => Profiles.Single(p => p.Id == ActiveProfileId);
}
