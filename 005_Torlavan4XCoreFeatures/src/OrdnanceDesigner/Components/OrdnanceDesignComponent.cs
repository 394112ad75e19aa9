/*
 * Stores one ordnance design on an entity. It holds the owning race, the MSP spent on each part,
 * capability flags and counts, second-stage links, tech handles, the resulting performance and
 * cost figures, eleven per-material costs, name strings and the ordnance kind. The material costs
 * sit in a fixed-size buffer, so reading or writing them needs an unsafe context, and the struct's
 * size is set at compile time.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.OrdnanceDesigner.Components;

[ModComponent("torlavan4x.core.ordnance_design")]
public struct OrdnanceDesign : IComponent
{
    public EntityId OwnerRaceId;

    public double WarheadMsp;
    public double FuelMsp;
    public double ActiveSensorMsp;
    public double ThermalSensorMsp;
    public double EmSensorMsp;
    public double GeoSensorMsp;
    public double ReactorMsp;
    public double EngineMsp;

    public bool HasEccm;
    public bool HasAtg;
    public bool HasRetargeting;
    public bool HasLaserWarhead;
    public bool HasEnhancedRadiation;
    public bool IsShipDecoy;
    public bool NoEngine;

    public int NumDecoys;
    public int MultipleWarheads;
    public int SensorResolution;
    public int MinDetonationRange;
    public int MaxDetonationRange;

    /// <summary>
    /// The second-stage design is held as a raw long, not as an EntityId like OwnerRaceId.
    /// </summary>
    public long SecondStageDesignEntityId;
    public int SecondStageCount;
    public int SeparationRange;

    public int EnginePowerTechHandle;
    public int FuelEfficiencyTechHandle;

    public double EngineSizeMsp;
    public double PowerModifier;
    public double TotalMsp;
    public double TotalTons;
    public double Speed;
    public double Range;
    public double TotalRange;
    public double FlightTime;
    public double TotalFlightTime;
    public double WarheadStrength;
    public double Cost;
    public double DevelopmentCost;
    public double RadDamage;
    public double SensorStrength;
    public double SensorRange;
    public double EmSensitivity;
    public double ActiveSensorStrength;
    public double ThermalSensorStrength;
    public double EmSensorStrength;
    public double GeoSensorStrength;
    public double LaserWarheadStrength;
    public double GroundAp;
    public double GroundDamage;
    public double GroundShots;

    /// <summary>
    /// A fixed buffer of exactly 11 doubles stored inline; indexing is not bounds-checked, so valid
    /// indices are 0 to 10.
    /// </summary>
    public unsafe fixed double MaterialCosts[11];

    public FixedString128 DesignName;
    public FixedString128 CompanyName;
    public FixedString128 AutoDesignation;
    public FixedString512 StatsJson;
    public OrdnanceType OrdnanceType;
}

/// <summary>
/// Backed by a byte, so it allows at most 256 kinds; the values follow declaration order from 0.
/// </summary>
public enum OrdnanceType : byte
{
    AntiShipMissile,
    AntiMissileMissile,
    ShipDecoy,
    Buoy,
    MissileStage,
    BombardmentPod,
    AutocannonPod,
    AirToAirPod
}
