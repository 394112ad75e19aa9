namespace Torlavan4X.Core.Features.OrdnanceDesigner.State;

/// <summary>
/// Holds boolean flag state for ordnance design options — EW modules, warhead types, decoys, and engine mode.
/// </summary>
internal struct OrdnanceFlagState
{
    /// <summary>
    /// Every flag starts false.
    /// </summary>
    public static OrdnanceFlagState Default => new();

    public bool Eccm;
    public bool Atg;
    public bool Retargeting;
    public bool LaserWarhead;
    public bool EnhancedRadiation;
    public bool ShipDecoy;
    public bool NoEngine;
    public bool BombardmentPod;
    public bool AutocannonPod;
    public bool AirToAirPod;

    /// <summary>True when a fighter-racking pod flag is set (bombardment, autocannon, or air-to-air).</summary>
    public bool HasFighterPod => BombardmentPod || AutocannonPod || AirToAirPod;
}
