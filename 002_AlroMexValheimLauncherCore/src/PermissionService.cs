namespace AlroMex.ValheimLauncher.Core;

/// <summary>
/// The dedicated server's admin, permitted and banned lists. authorize runs before every change.
/// </summary>
public sealed class PermissionService(Action? authorize = null)
{
    readonly Action? authorize = authorize;
}
