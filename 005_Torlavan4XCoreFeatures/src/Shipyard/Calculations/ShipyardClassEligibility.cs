/*
 * Decides whether a ship class fits a yard. One check compares the class size and refit cost with
 * the yard's tooled class, and another compares the class size with the yard's tonnage, counted in
 * HS units of 50 tons.
 */
namespace Torlavan4X.Core.Features.Shipyard.Calculations;

public static class ShipyardClassEligibility
{
    public static bool CanBuildWithoutRetool(
        ref Components.Shipyard shipyard,
        double classSizeHS,
        double refitCost,
        double tooledClassTotalBP)
    {
        // The ref overload uses the yard's whole capacity in HS as the tooled class size, so 5000
        // tons counts as 100 HS.
        double tooledClassSize = shipyard.Capacity / 50.0; // tooled class equivalent
        return CanBuildWithoutRetool(tooledClassSize, classSizeHS, refitCost, tooledClassTotalBP);
    }

    public static bool CanBuildWithoutRetool(
        double tooledClassSizeHS,
        double classSizeHS,
        double refitCost,
        double tooledClassTotalBP)
    {
        if (tooledClassSizeHS <= 0 || classSizeHS <= 0 || tooledClassTotalBP <= 0)
            return false;

        // The class may differ from the tooled size by at most 20%. For example, 100 HS accepts
        // classes from 80 to 120 HS, and the refit must then cost at most a fifth of the tooled
        // class's total BP.
        double min = tooledClassSizeHS * 0.8;
        double max = tooledClassSizeHS * 1.2;

        if (classSizeHS < min || classSizeHS > max) return false;
        return refitCost <= tooledClassTotalBP * 0.2;
    }

    public static bool FitsCapacity(
        ref readonly Components.Shipyard shipyard,
        double classSizeHS)
    {
        // HS convention: 1 HS unit = 50 tons
        // Capacity is stored in tons; convert to HS units by dividing by 50
        if (classSizeHS <= 0 || shipyard.Capacity <= 0) return false;
        return classSizeHS <= shipyard.Capacity / 50.0;
    }
}
