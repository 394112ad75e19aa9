namespace Torlavan4X.Core.Features.Sensors.Events;

/// <summary>
/// Raised when a contact expires and should be removed (e.g., after Contact Expiration Threshold).
/// </summary>
/// <param name="DetectingFactionId">The faction that held the contact.</param>
/// <param name="ContactId">The contact identifier.</param>
public readonly record struct SensorContactExpiredEvent(long DetectingFactionId, int ContactId);
