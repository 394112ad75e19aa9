/*
 * Holds a ship class's operational settings, from deploy time and overhaul cost percentage to
 * engine hit limit, as plain numbers.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.ClassDesign.Components;

[ModComponent("torlavan4x.core.class_operational")]
public struct ClassOperational : IComponent
{
    public int DeployTime;
    public double TargetAcquisitionMod;
    public int SignatureReduction;
    public double AnnualOverhaulCostPct;
    public int ClassTypeId;
    public int MaxEngineHits;
    public int CheckoutDifficulty;
}
