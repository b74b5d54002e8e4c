/*
 * Immutable records for world modifiers with their selectable choices, and for world rules with
 * hints.
 */
namespace AlroMex.ValheimLauncher.Core;

public record WorldChoice(string Id, string Label);
public record WorldModifier(string Key, string Label, params WorldChoice[] Choices);
public record WorldRule(string Key, string Label, string Hint);
