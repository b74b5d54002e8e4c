/*
 * Immutable records with value equality hold display rows; sizes, times and durations stay
 * preformatted text, not numbers.
 */
namespace AlroMex.ValheimLauncher.Models;

public record WorldSample(string Name, string Description, string Size, string Updated);

/// <summary>
/// Online is the only field that is not text.
/// </summary>
public record PlayerSample(string Name, string Id, string Role, string Duration, bool Online);

public record BackupSample(string Time, string World, string Kind, string Size);

public record ScheduleSample(string Action, string Time, string Status);

public record LogSample(string Time, string Level, string Message);
