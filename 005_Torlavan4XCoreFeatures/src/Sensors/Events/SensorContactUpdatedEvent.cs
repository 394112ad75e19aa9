using Torlavan4X.Core.Features.Sensors.Components;

namespace Torlavan4X.Core.Features.Sensors.Events;

/// <summary>
/// Raised when an existing contact is refreshed (re-detected with updated data).
/// </summary>
/// <param name="Contact">The updated sensor contact.</param>
/// <param name="IsReestablishment">True if this refresh occurred after Contact Lost hysteresis elapsed.</param>
public readonly record struct SensorContactUpdatedEvent(SensorContact Contact, bool IsReestablishment = false, bool IsHostile = false);
