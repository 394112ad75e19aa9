namespace Torlavan4X.Core.Features.OrdnanceDesigner.Calculations;

/// <summary>
/// Immutable input used to produce a missile design description.
/// </summary>
/// <param name="WarheadMsp">MSP allocated to the warhead.</param>
/// <param name="FuelMsp">MSP allocated to fuel.</param>
/// <param name="ActiveSensorMsp">MSP allocated to the active sensor.</param>
/// <param name="ThermalSensorMsp">MSP allocated to the thermal sensor.</param>
/// <param name="EmSensorMsp">MSP allocated to the EM sensor.</param>
/// <param name="GeoSensorMsp">MSP allocated to the GEO sensor.</param>
/// <param name="HasEccm">True when the ECCM module is present.</param>
/// <param name="HasAtg">True when the Anti-Missile Defense Module is present.</param>
/// <param name="HasRetargeting">True when the retargeting module is present.</param>
/// <param name="HasLaserWarhead">True when the laser warhead module is present.</param>
/// <param name="HasEnhancedRadiation">True when the enhanced radiation module is present.</param>
/// <param name="IsShipDecoy">True when the design is a ship decoy.</param>
/// <param name="NoEngine">True when the design has no engine.</param>
/// <param name="IsBombardmentPod">True when the design is a ground bombardment pod.</param>
/// <param name="IsAutocannonPod">True when the design is an autocannon pod.</param>
/// <param name="IsAirToAirPod">True when the design is an air-to-air pod.</param>
/// <param name="NumDecoys">Number of decoys (0 if not present).</param>
/// <param name="MultipleWarheads">Multiple warheads count.</param>
/// <param name="SensorResolution">Sensor resolution (default 100).</param>
/// <param name="MinDetonationRange">Minimum detonation range in km, or 0 if not set.</param>
/// <param name="MaxDetonationRange">Maximum detonation range in km, or 0 if not set.</param>
/// <param name="PowerModifier">Combined power modifier (default 1.0).</param>
/// <param name="EngineSizeMsp">MSP of the engine; 0 for no-engine designs.</param>
/// <param name="EnginePowerTechHandle">Tech handle for engine power (-1 to omit).</param>
/// <param name="MaxEngineThrustModifierTechHandle">Tech handle for max engine thrust modifier (-1 to omit).</param>
/// <param name="FuelEfficiencyTechHandle">Tech handle for fuel efficiency (-1 to omit).</param>
/// <param name="WarheadTechHandle">Tech handle for warhead performance (-1 to omit).</param>
/// <param name="ReactorTechHandle">Tech handle for the reactor (-1 to omit).</param>
/// <param name="ActiveSensorTechHandle">Tech handle for the active sensor (-1 to omit).</param>
/// <param name="ThermalSensorTechHandle">Tech handle for the thermal sensor (-1 to omit).</param>
/// <param name="EmSensorTechHandle">Tech handle for the EM sensor (-1 to omit).</param>
/// <param name="GeoSensorTechHandle">Tech handle for the GEO sensor (-1 to omit).</param>
/// <param name="EccmTechHandle">Tech handle for the ECCM module (-1 to omit).</param>
/// <param name="AtgTechHandle">Tech handle for the AMD module (-1 to omit).</param>
/// <param name="RadiationTechHandle">Tech handle for enhanced radiation (-1 to omit).</param>
/// <param name="LaserWarheadTechHandle">Tech handle for the laser warhead (-1 to omit).</param>
/// <param name="ResearchRatePercent">Effective research rate (default 100).</param>
/// <param name="SecondStage">Second-stage design, if any.</param>
/// <param name="SecondStageCount">Number of second-stage missiles attached.</param>
/// <param name="SeparationRange">Stage separation range in km (0 if not set).</param>
/// <param name="DesignName">Missile design name.</param>
/// <param name="CompanyName">Owning company name.</param>
public sealed record MissileDesignInput(double WarheadMsp, double FuelMsp, double ActiveSensorMsp, double ThermalSensorMsp, double EmSensorMsp, double GeoSensorMsp, bool HasEccm = false, bool HasAtg = false, bool HasRetargeting = false, bool HasLaserWarhead = false, bool HasEnhancedRadiation = false, bool IsShipDecoy = false, bool NoEngine = false, bool IsBombardmentPod = false, bool IsAutocannonPod = false, bool IsAirToAirPod = false, int NumDecoys = 0, int MultipleWarheads = 1, int SensorResolution = 100, int MinDetonationRange = 0, int MaxDetonationRange = 0, double PowerModifier = 1.0, double EngineSizeMsp = 0.0, int EnginePowerTechHandle = -1, int MaxEngineThrustModifierTechHandle = -1, int FuelEfficiencyTechHandle = -1, int WarheadTechHandle = -1, int ReactorTechHandle = -1, int ActiveSensorTechHandle = -1, int ThermalSensorTechHandle = -1, int EmSensorTechHandle = -1, int GeoSensorTechHandle = -1, int EccmTechHandle = -1, int AtgTechHandle = -1, int RadiationTechHandle = -1, int LaserWarheadTechHandle = -1, double ResearchRatePercent = 100.0, MissileDesignInput? SecondStage = null, int SecondStageCount = 0, int SeparationRange = 0, string? DesignName = null, string? CompanyName = null);
