namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// Thrown by RequirePro while no PRO licence is active.
/// </summary>
public sealed class ProLicenseRequiredException() : InvalidOperationException("PRO 인증 후 사용할 수 있습니다.");

public static class ProAccess
{
    /// <summary>
    /// The PRO settings are the world options: the preset, the modifiers, the rules (as "rule."
    /// values or as flags) and the rates.
    /// </summary>
    public static bool SettingsChanged(ServerProfile saved, ServerProfile draft) =>
        saved.Get("preset", "Normal") != draft.Get("preset", "Normal") ||
        WorldOptions.Modifiers.Any(m => saved.Get(m.Key, "기본값") != draft.Get(m.Key, "기본값")) ||
        WorldOptions.Rules.Any(r => saved.Flag(r.Key) != draft.Flag(r.Key)) ||
        saved.Values.Keys.Concat(draft.Values.Keys).Where(WorldOptions.IsProValue).Distinct().Any(key => saved.Get(key) != draft.Get(key));
}
