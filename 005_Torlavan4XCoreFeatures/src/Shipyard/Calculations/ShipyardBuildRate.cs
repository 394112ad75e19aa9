namespace Torlavan4X.Core.Features.Shipyard.Calculations;

/// <summary>
/// Yearly build rates for yards. Any non-positive input makes the rate 0.
/// </summary>
public static class ShipyardBuildRate
{
    public static double ComputeModificationRate(
        ref Components.Shipyard shipyard,
        double colonyShipbuildingRate)
    {
        if (shipyard.Capacity <= 0 || colonyShipbuildingRate <= 0.0) return 0.0;

        // Example: 1000 tons gives a factor of 2, and a commercial yard scales that to 0.2. The result
        // is 1 + (f-1)/2, so 0.6 times the colony rate for that commercial yard.
        double hsFactor = shipyard.Capacity / 500.0;
        if (shipyard.Type is not Components.ShipyardType.Naval)
            hsFactor *= 0.1;

        return (1.0 + (hsFactor - 1.0) / 2.0) * colonyShipbuildingRate;
    }

    public static double ComputeClassRate(
        ref Components.Shipyard shipyard,
        double classSizeHS,
        bool isCommercial,
        double colonyShipbuildingRate)
    {
        if (classSizeHS <= 0.0 || colonyShipbuildingRate <= 0.0) return 0.0;

        // Commercial hulls count a quarter of their size. Example: a 400 HS commercial hull gives
        // a factor of 1, so the rate equals the colony rate.
        double sizeFactor = (isCommercial ? classSizeHS * 0.25 : classSizeHS) / 100.0;
        return (1.0 + (sizeFactor - 1.0) / 2.0) * colonyShipbuildingRate;
    }

    /// <summary>
    /// Retooling runs at the modification rate times the slipway count.
    /// </summary>
    public static double ComputeRetoolRate(double modificationRate, int slipways)
    {
        if (modificationRate <= 0.0 || slipways <= 0) return 0.0;
        return modificationRate * slipways;
    }
}
