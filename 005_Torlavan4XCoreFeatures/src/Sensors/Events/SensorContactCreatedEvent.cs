using Torlavan4X.Core.Features.Sensors.Components;

namespace Torlavan4X.Core.Features.Sensors.Events;

/// <summary>
/// Raised when a faction establishes first detection of a body (new Contact).
/// </summary>
/// <param name="Contact">The newly created sensor contact.</param>
/// <param name="IsHostile">Whether this contact involves hostile faction detection.</param>
public readonly record struct SensorContactCreatedEvent(SensorContact Contact, bool IsHostile = false);
