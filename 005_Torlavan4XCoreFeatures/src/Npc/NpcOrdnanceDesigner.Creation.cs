/*
 * Turns an NPC ordnance template into a stored missile design for a race. CreateOrdnanceEntity
 * scales the template's MSP shares by the launcher size, runs the missile design calculator on
 * them, and copies both the inputs and the computed stats onto an OrdnanceDesign. That design goes
 * on a new world entity with its name metadata and an Available status. The instance field
 * _ordnanceSerial is shared by all calls on one designer, so each design it makes gets the next
 * number in its name.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.OrdnanceDesigner.Calculations;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;

namespace Torlavan4X.Core.Features.Npc;

public sealed partial class NpcOrdnanceDesigner
{
    /// <summary>
    /// Builds a missile of the launcher's size (in MSP) from the template's shares of warhead,
    /// fuel, active sensor and engine, computes it with the missile design calculator and stores
    /// it as an available design of the race. A template the calculator rejects gives Invalid.
    /// </summary>
    private unsafe EntityId CreateOrdnanceEntity(IWorld world, EntityId raceEntity, NpcOrdnanceTemplateDefinition template, int launcherSize)
    {
        // The launcher size is widened to double so each share multiplies in floating point; e.g.
        // a size 6 launcher with a warhead ratio of 0.5 gets 3 MSP of warhead. Thermal, EM and geo
        // sensors are fixed at 0, and the counts are clamped so a template with 0 warheads or
        // resolution still gets 1 and negative decoys become 0.
        double size = launcherSize;
        var input = new MissileDesignInput(
            WarheadMsp: size * template.WarheadRatio,
            FuelMsp: size * template.FuelRatio,
            ActiveSensorMsp: size * template.ActiveSensorRatio,
            ThermalSensorMsp: 0d,
            EmSensorMsp: 0d,
            GeoSensorMsp: 0d,
            HasEccm: template.HasEccm,
            HasAtg: template.HasAtg,
            HasRetargeting: template.HasRetargeting,
            NumDecoys: Math.Max(0, template.NumDecoys),
            MultipleWarheads: Math.Max(1, template.MultipleWarheads),
            SensorResolution: Math.Max(1, template.SensorResolution),
            PowerModifier: template.PowerModifier,
            EngineSizeMsp: size * template.EngineRatio);

        // Only an InvalidOperationException from the calculator is treated as a rejected template;
        // any other exception leaves this method.
        OrdnanceStats stats;
        try
        {
            stats = new MissileDesignCalculator().Calculate(input, null);
        }
        catch (InvalidOperationException)
        {
            // Nothing has been created yet, so a rejected template leaves no entity behind and
            // does not use up a serial number.
            return EntityId.Invalid;
        }

        // Incremented only after a successful calculation, so the first design this designer makes
        // is numbered 1.
        _ordnanceSerial++;
        // A blank or whitespace description falls back to the template id, so the name becomes
        // e.g. the id followed by " 3".
        string baseName = string.IsNullOrWhiteSpace(template.Description) ? template.Id : template.Description;
        string name = $"{baseName} {_ordnanceSerial}";
        // The MSP shares and options are copied from the input as requested, while reactor and
        // engine MSP, totals, speed, range and costs come from the calculator's result.
        var design = new OrdnanceDesign
        {
            OwnerRaceId = raceEntity,
            WarheadMsp = input.WarheadMsp,
            FuelMsp = input.FuelMsp,
            ActiveSensorMsp = input.ActiveSensorMsp,
            ReactorMsp = stats.ReactorMsp,
            EngineMsp = stats.EngineMsp,
            HasEccm = input.HasEccm,
            HasAtg = input.HasAtg,
            HasRetargeting = input.HasRetargeting,
            NumDecoys = input.NumDecoys,
            MultipleWarheads = input.MultipleWarheads,
            SensorResolution = input.SensorResolution,
            EngineSizeMsp = input.EngineSizeMsp,
            PowerModifier = input.PowerModifier,
            TotalMsp = stats.TotalMsp,
            TotalTons = stats.TotalTons,
            Speed = stats.Speed,
            Range = stats.Range,
            TotalRange = stats.TotalRange,
            FlightTime = stats.FlightTime,
            TotalFlightTime = stats.TotalFlightTime,
            WarheadStrength = stats.WarheadStrength,
            Cost = stats.Cost,
            DevelopmentCost = stats.DevelopmentCost,
            RadDamage = stats.RadiationDamage,
            SensorStrength = stats.TotalSensorStrength,
            SensorRange = stats.SensorRange,
            EmSensitivity = stats.EmSensitivity,
            ActiveSensorStrength = stats.ActiveSensorStrength,
            LaserWarheadStrength = stats.LaserWarheadStrength,
            DesignName = (FixedString128)name,
            AutoDesignation = (FixedString128)name,
            StatsJson = (FixedString512)stats.ToStatsJson(),
            OrdnanceType = stats.OrdnanceType
        };
        // The copy stops at 11 slots or at the end of the calculator's array, whichever comes
        // first; a shorter array leaves the later slots untouched.
        for (int i = 0; i < 11 && i < stats.MaterialCosts.Length; i++)
            design.MaterialCosts[i] = stats.MaterialCosts[i];

        // The design, its name metadata and its Available status go on one new entity, stamped
        // with the current UTC time in ticks.
        IEntityRef entity = world.CreateEntity();
        entity.Set(design);
        entity.Set(new MetadataComponent { Name = name });
        entity.Set(new OrdnanceDesignStatus
        {
            State = DesignState.Available,
            CreationTimestampTicks = DateTime.UtcNow.Ticks
        });
        return entity.Id;
    }
}
