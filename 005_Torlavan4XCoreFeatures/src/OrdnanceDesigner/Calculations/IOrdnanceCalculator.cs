/*
 * Computes ordnance stats and development cost from a missile design input; the registry may be
 * null.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.OrdnanceDesigner.Calculations;

public interface IOrdnanceCalculator
{
    OrdnanceStats Calculate(MissileDesignInput input, IGameRegistry? registry);
    double CalculateDevelopmentCost(MissileDesignInput input, IGameRegistry? registry);
}
