namespace Torlavan4X.Core.Features.OrdnanceDesigner.State;

/// <summary>
/// Holds accumulated MSP values per ordnance design component category.
/// TotalMsp is a computed property.
/// </summary>
internal struct OrdnanceMspState
{
    public static OrdnanceMspState Default => new();

    /// <summary>
    /// Each field is one category's MSP share; TotalMsp sums them, so a new category must be added
    /// there too.
    /// </summary>
    public double WarheadMsp;
    public double FuelMsp;
    public double EngineMsp;
    public double ActiveSensorMsp;
    public double ThermalSensorMsp;
    public double EmSensorMsp;
    public double GeoSensorMsp;
    public double ReactorMsp;

    /// <summary>
    /// Computed sum of all per-component MSP values.
    /// </summary>
    public double TotalMsp =>
        WarheadMsp + FuelMsp + EngineMsp +
        ActiveSensorMsp + ThermalSensorMsp + EmSensorMsp + GeoSensorMsp + ReactorMsp;
}
