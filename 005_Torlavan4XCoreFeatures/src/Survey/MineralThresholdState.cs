namespace Torlavan4X.Core.Features.Survey;

/// <summary>
/// Equality compares both strings ordinally.
/// </summary>
internal sealed record MineralThresholdState(
    string AmountText,
    string AccessibilityText);
