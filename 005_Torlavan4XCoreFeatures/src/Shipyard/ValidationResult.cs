namespace Torlavan4X.Core.Features.Shipyard;

/// <summary>
/// Represents a validation error with structured error information.
/// </summary>
public readonly record struct ValidationError(
    string Code,
    string Message,
    string? Field = null
);

/// <summary>
/// Result of validating a shipyard intent.
/// </summary>
public readonly record struct ShipyardValidationResult(
    bool IsValid,
    ValidationError? Error
)
{
    /// <summary>
    /// Creates a successful validation result.
    /// </summary>
    public static ShipyardValidationResult Success() =>
        new(true, null);

    /// <summary>
    /// Creates a failed validation result with the given error.
    /// </summary>
    public static ShipyardValidationResult Failure(string code, string message, string? field = null) =>
        new(false, new ValidationError(code, message, field));
}
