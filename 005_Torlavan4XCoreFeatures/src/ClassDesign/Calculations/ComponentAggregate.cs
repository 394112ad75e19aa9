using System.Collections.Generic;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.ClassDesign.Calculations;

/// <summary>
/// Represents a component included in a class design with its aggregated stats.
/// </summary>
public struct ComponentAggregate
{
    /// <summary>The component design that defines the component.</summary>
    public ComponentDesign Design;
    /// <summary>Development status of the component design.</summary>
    public DesignState Status;
    /// <summary>Number of component units included in the class.</summary>
    public int Quantity;
    /// <summary>Aggregated stat values for this component type.</summary>
    public Dictionary<string, double> Stats;
}
