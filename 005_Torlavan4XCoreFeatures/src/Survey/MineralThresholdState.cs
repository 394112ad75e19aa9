namespace Torlavan4X.Core.Features.Survey;

/// <summary>
/// A default instance has both texts null; equality compares both strings ordinally.
/// </summary>
internal readonly record struct MineralThresholdState(
    string AmountText,
    string AccessibilityText);
