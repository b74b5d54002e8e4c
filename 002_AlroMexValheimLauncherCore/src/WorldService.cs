namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// The worlds in a profile's save folder. authorize runs before every change.
/// </summary>
public sealed class WorldService(Action? authorize = null)
{
    readonly Action? authorize = authorize;
}
