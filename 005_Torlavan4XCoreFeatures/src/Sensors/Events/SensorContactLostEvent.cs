using Torlavan4X.Core.Features.Sensors.Components;

namespace Torlavan4X.Core.Features.Sensors.Events;

/// <summary>
/// Raised when contact was lost due to Contact Lost Threshold elapsing.
/// </summary>
/// <param name="Contact">The lost sensor contact.</param>
public readonly record struct SensorContactLostEvent(SensorContact Contact);
