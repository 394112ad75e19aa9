using System.Numerics;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Components
{
    // The "Data Blueprint" of a specific unit type (e.g., Trooper I, Militia Defender)
    [ModComponent("torlavan4x.core.ground_unit_class_def")]
    public struct GroundUnitClassDef : IComponent
    {
        /// <summary>
        /// Plain integer codes, not EntityIds. Resolve ArmourType and ComponentA to ComponentD as
        /// Component Designer codes, never as entity lookups.
        /// </summary>
        public GroundUnitBaseType BaseType;

        // Material components combination identifiers mapped via Component Designer codes
        public int ArmourType;
        public int ComponentA; // Primary sub-assembly 
        public int ComponentB; // Secondary sub-assembly
        public int ComponentC; // Tertiary structure armor
        public int ComponentD; // Logistics overhead

        public float Size;                    // Metric footprint size
        public float Cost;                    // Resource/Build cost
        public float ArmourStrengthMod;       // Armor mitigation modifier
        public float WeaponStrengthMod;       // Damage output multiplier
        public float HitPoints;               // Structural integrity factor
        public float ToHitMod;                // Accuracy modifier
        public float MaxSelfFort;             // Static self-fortification capability 
        public float MaxFort;                 // Maximum deployment defensive efficiency

        public int ComponentSlots;            // Equipment upgrade capacity
        public int HQCapacity;                // Sub-commander cluster support factor
        public float ConstructionRating;      // Construction rating
        public float UnitSupplyCost;          // Operational logistics overhead demand
        public bool NonCombat;                // Non-combat unit
        public bool PointDefence;             // Anti-missile interception capability indicator
        public bool Obsolete;                 // Archived blueprint

        public int GUClassType;               // Categorization slot indicator
        public EntityId RaceEntityId;         // Ownership Race reference

        /// <summary>
        /// STO — entity of the ship weapon design mounted on this unit class.
        /// EntityId.None when unarmed.
        /// </summary>
        public EntityId StoWeaponDesignEntityId;

        /// <summary>
        /// STO targeting parameters — gate which ships a stationed ground battery can engage and
        /// what scan reach it has. Zero means "use class default".
        /// </summary>
        public int StoMaxWeaponRange;
        /// <summary>
        /// These fields follow the zero-means-class-default rule above. A zero here is read as the
        /// class default, not as a literal range or speed.
        /// </summary>
        public int StoMaxFireControlRange;
        public int StoTrackingSpeed;
        public int StoActiveSensorRange;
        public float StoSensorStrength;
        public int StoRechargeTime;
        public int StoEccm;
    }

    // Design/research state for GUC classes — gates combat eligibility.
    [ModComponent("torlavan4x.core.ground_unit_class_design_status")]
    public struct GroundUnitClassDesignStatus : IComponent
    {
        /// <summary>
        /// State gates whether units of this class may fight. The linked research project is held
        /// as a raw long, not an EntityId.
        /// </summary>
        public DesignState State;
        public long LinkedResearchProjectEntityId;
        public long CreationTimestampTicks;
    }

    // A series entity (groups related GUC blueprint variants for one race)
    [ModComponent("torlavan4x.core.ground_unit_series")]
    public struct GroundUnitSeries : IComponent
    {
        public EntityId RaceEntityId;
    }

    // Assigns a GUC class entity to a series with optional priority ordering
    [ModComponent("torlavan4x.core.ground_unit_series_class_link")]
    public struct GroundUnitSeriesClassLink : IComponent
    {
        /// <summary>
        /// Each link pairs one class with one series. A class in several series needs several link
        /// entities, each with its own Priority.
        /// </summary>
        public EntityId SeriesEntityId;
        public EntityId ClassDefEntityId;
        public int Priority; // Lower = higher priority
    }

    // =====================================================================
    // INVASION & OCCUPATION COMPONENTS
    // =====================================================================

    // Tracks prisoners of war held within a captured planet colony
    [ModComponent("core.prisoner_group")]
    public struct PrisonerGroupComponent : IComponent
    {
        /// <summary>
        /// The race and species ids belong to the prisoners, not the holder. The holder is
        /// HoldingColonyId.
        /// </summary>
        public EntityId HoldingColonyId;
        public EntityId PrisonerRaceId;
        public EntityId PrisonerSpeciesId;
        public int NumPrisoners;
        public int NumProcessed;
    }

    // Current crew strength of a ship
    [ModComponent("torlavan4x.core.ship_crew")]
    public struct ShipCrew : IComponent
    {
        public int CurrentCrewTotal;
    }

    // Body that STO batteries should engage first
    [ModComponent("torlavan4x.core.sto_priority_target")]
    public struct StoPriorityTarget : IComponent
    {
        /// <summary>
        /// Points at a body, not a ship. Only one target per entity carrying this component.
        /// </summary>
        public EntityId BodyEntityId;
    }
}
