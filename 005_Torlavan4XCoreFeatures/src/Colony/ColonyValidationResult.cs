namespace Torlavan4X.Core.Features.Colony;

/// <summary>
/// Outcome of a colony check: success, or failure with the reason to show the player.
/// </summary>
public readonly record struct ColonyValidationResult(
    bool Success,
    string ErrorMessage)
{
    public static ColonyValidationResult Fail(string errorMessage)
    {
        return new ColonyValidationResult(
            Success: false,
            ErrorMessage: errorMessage);
    }

    public static ColonyValidationResult Ok()
    {
        return new ColonyValidationResult(
            Success: true,
            ErrorMessage: string.Empty);
    }
}
