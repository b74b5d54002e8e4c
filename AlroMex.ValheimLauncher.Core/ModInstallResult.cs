/*
 * Result of installing one mod: its name, whether enabled, and a message.
 */
namespace AlroMex.ValheimLauncher.Core;

public sealed record ModInstallResult(string Name, bool Enabled, string Message);
