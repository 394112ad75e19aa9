/*
 * Summarises ground-combat entities for the ground-forces UI through small nested state holders,
 * one per query. Each holder's fields are its inputs and its running result. Its callback receives
 * one entity id plus that entity's component by ref. It only reads that component, then filters,
 * counts, sums, records a match or appends a row to a shared list or builder. Accumulating fields
 * such as totals, found flags and fallbacks are never reset inside these classes, so each holder
 * starts from whatever values its fields held when it was created or last reused.
 */
using System.Globalization;
using System.Text;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    private sealed partial class FormationUnitCounter
    {
        /// <summary>
        /// Elements belonging to any other formation are ignored, so total ends as the unit count
        /// of this formation alone.
        /// </summary>
        public EntityId formationId;
        public int total;

        /// <summary>
        /// Adds nothing for foreign formations; a formation with no elements leaves total at its
        /// starting value.
        /// </summary>
        internal void Accumulate(EntityId elementId, ref GroundFormationElement element)
        {
            if (element.FormationEntityId == formationId)
                total += element.UnitCount;
        }
    }

    private sealed class FormationUnitValueSummer
    {
        public EntityId formationId;
        public float total;
        /// <summary>
        /// Picks one per-unit figure from a class definition; the sum weights it by how many units
        /// each element holds.
        /// </summary>
        public Func<GroundUnitClassDef, float> selector;
        public IWorld world;

        internal void Accumulate(EntityId elementId, ref GroundFormationElement element)
        {
            if (element.FormationEntityId != formationId)
                return;
            // With a selector returning 2.5 and an element of 4 units, this adds 10 to total.
            total += selector(ResolveUnitClass(world, element.UnitClassDefEntityId)) * element.UnitCount;
        }
    }

    private sealed class StoAssignmentRowCollector
    {
        public IWorld world;
        public EntityId viewerRaceId;
        public List<Dictionary<string, object?>> rows;
        public EntityId selectedElementId;

        internal void Collect(EntityId elementId, ref GroundFormationElement element)
        {
            // Empty or negative-count elements produce no row.
            if (element.UnitCount <= 0)
                return;

            IEntityRef? formationEntity = world.GetEntity(element.FormationEntityId);
            IEntityRef? unitClassEntity = world.GetEntity(element.UnitClassDefEntityId);
            // Both linked entities must exist and carry their components before Get is called on
            // them; otherwise the element is silently skipped.
            if (formationEntity == null ||
                !formationEntity.Has<GroundFormation>() ||
                unitClassEntity == null ||
                !unitClassEntity.Has<GroundUnitClassDef>())
            {
                return;
            }

            GroundFormation formation = formationEntity.Get<GroundFormation>();
            // An invalid viewer race lists every formation, and a formation with no race is shown
            // to any viewer; only a mismatch between two valid races hides the row.
            if (viewerRaceId != EntityId.Invalid &&
                formation.RaceEntityId != EntityId.Invalid &&
                formation.RaceEntityId != viewerRaceId)
            {
                return;
            }

            GroundUnitClassDef unitClass = unitClassEntity.Get<GroundUnitClassDef>();
            // Rows exist only for unit classes with surface-to-orbit capability and an assigned
            // weapon design, since the later cells all read that design.
            if (!GroundCombatSupport.UnitClassHasStoCapability(in unitClass) ||
                unitClass.StoWeaponDesignEntityId == EntityId.Invalid)
            {
                return;
            }

            string weaponName = ResolveStoWeaponName(world, unitClass.StoWeaponDesignEntityId);
            string targetType = GroundCombatSupport.GetStoTargetingModeDescription(element.StoTargetSelection);
            // A distribution of 0 is shown as "All"; any other value prints as its number, so 3
            // becomes "3".
            string wpt = element.StoFiringDistribution == 0 ? "All" : element.StoFiringDistribution.ToString(CultureInfo.InvariantCulture);

            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = elementId.Id,
                ["dataId"] = elementId,
                ["formation"] = ResolveEntityName(world, element.FormationEntityId),
                ["location"] = ResolveFormationLocation(world, formation),
                ["elementClass"] = ResolveEntityName(world, element.UnitClassDefEntityId),
                ["weapon"] = weaponName,
                ["targetType"] = targetType,
                ["wpt"] = wpt,
                ["units"] = element.UnitCount.ToString(CultureInfo.InvariantCulture),
                ["range"] = ResolveStoDisplayRange(world, unitClass),
                ["damage"] = ResolveStoDamage(world, unitClass.StoWeaponDesignEntityId),
                ["rof"] = unitClass.StoRechargeTime > 0
                    ? unitClass.StoRechargeTime.ToString(CultureInfo.InvariantCulture)
                    : ResolveStoRechargeFallback(world, unitClass.StoWeaponDesignEntityId),
                ["IsSelected"] = elementId == selectedElementId,
            });
        }
    }

    private sealed class StoWeaponRowCollector
    {
        public List<Dictionary<string, object?>> rows;
        public GroundForcesSessionState state;

        internal void Collect(EntityId designId, ref ComponentDesign design, ref ComponentDesignStatus status)
        {
            // Designs in any other state are left out, so only available and obsolete designs can
            // be picked.
            if (status.State != DesignState.Available &&
                status.State != DesignState.Obsolete)
            {
                return;
            }

            // Designs outside the categories allowed for surface-to-orbit weapons are skipped
            // before their stats are parsed.
            if (!IsStoEligibleWeaponCategory(design.CategoryId.ToString()))
                return;

            // Stats come from the design's JSON text and feed every numeric cell below by key.
            Dictionary<string, double> stats = ResolveStoStatsFromJson(design.StatsJson.ToString());
            string designName = design.ComponentName.ToString();
            rows.Add(
                new Dictionary<string, object?>
                {
                    ["id"] = designId.Id,
                    ["name"] = string.IsNullOrWhiteSpace(designName) ? design.AutoDesignation.ToString() : designName,
                    ["range"] = FormatStat(stats, "max_range", "range"),
                    ["tracking"] = FormatStat(stats, "tracking_speed"),
                    ["recharge"] = FormatStat(stats, "recharge_seconds", "recharge_rate"),
                    ["damage"] = FormatStat(stats, "damage"),
                    ["shots"] = FormatStat(stats, "shots"),
                    ["size"] = FormatStat(stats, "size_tons", "size_hs"),
                    ["cost"] = FormatStat(stats, "cost"),
                    ["IsSelected"] = designId == state.DraftStoWeaponDesignEntityId,
                });
        }
    }

    private sealed class TemplateUnitClassCollector
    {
        public EntityId templateId;
        public List<EntityId> ids;

        /// <summary>
        /// Appends the unit class of every element in the template; a class used by two elements
        /// appears twice.
        /// </summary>
        internal void Collect(EntityId elementId, ref GroundFormationTemplateElement element)
        {
            if (element.FormationTemplateEntityId == templateId)
                ids.Add(element.UnitClassDefEntityId);
        }
    }

    private sealed class TemplateUnitClassFinder
    {
        public EntityId templateId;
        public EntityId unitTypeId;
        public bool found;

        internal void Check(EntityId elementId, ref GroundFormationTemplateElement element)
        {
            // Once a match is found, later calls return at once, so found stays true.
            if (found || element.FormationTemplateEntityId != templateId)
                return;
            if (element.UnitClassDefEntityId == unitTypeId)
                found = true;
        }
    }

    private sealed class HumanRaceFinder
    {
        public IWorld world;
        public EntityId fallback;

        /// <summary>
        /// Keeps the first race whose owning player exists, has a player component and is human;
        /// any later race is ignored.
        /// </summary>
        internal void Check(EntityId raceId, ref RaceComponent race)
        {
            // Nothing is checked while fallback already holds a valid id.
            if (fallback != EntityId.Invalid)
                return;

            IEntityRef? player = world.GetEntity(race.OwnerPlayerId);
            if (player != null &&
                player.Has<PlayerComponent>() &&
                player.Get<PlayerComponent>().IsHuman)
            {
                fallback = raceId;
            }
        }
    }

    private sealed class SelectedElementUnitsReader
    {
        public GroundForcesSessionState state;
        public int currentUnits;

        /// <summary>
        /// If several elements match the selected template and unit type, the last one passed to
        /// Read sets currentUnits.
        /// </summary>
        internal void Read(EntityId elementId, ref GroundFormationTemplateElement element)
        {
            if (element.FormationTemplateEntityId == state.SelectedTemplateId &&
                element.UnitClassDefEntityId == state.SelectedUnitTypeId)
            {
                currentUnits = element.Units;
            }
        }
    }

    private sealed class SelectedElementUnitsLookup
    {
        public GroundForcesSessionState state;
        public int units;

        /// <summary>
        /// Same matching as the reader above; units keeps its old value when no element matches.
        /// </summary>
        internal void Read(EntityId elementId, ref GroundFormationTemplateElement element)
        {
            if (element.FormationTemplateEntityId == state.SelectedTemplateId &&
                element.UnitClassDefEntityId == state.SelectedUnitTypeId)
            {
                units = element.Units;
            }
        }
    }

    private sealed class TemplateElementCollector
    {
        public EntityId templateId;
        public List<EntityId> elementIds;

        /// <summary>
        /// Collects element ids, not unit class ids, for the given template.
        /// </summary>
        internal void Collect(EntityId id, ref GroundFormationTemplateElement element)
        {
            if (element.FormationTemplateEntityId == templateId)
                elementIds.Add(id);
        }
    }

    private sealed class GameTimeReader
    {
        public double totalTime;

        /// <summary>
        /// Each call overwrites totalTime, so the last game-time component read is the one kept.
        /// </summary>
        internal void Read(EntityId entityId, ref GameTimeComponent gameTime)
        {
            totalTime = gameTime.TotalTime;
        }
    }

    private sealed class TemplateSummaryBuilder
    {
        public GroundForcesSessionState state;
        public IFeatureContext context;
        public float totalSize;
        public float totalCost;
        public StringBuilder sb;

        /// <summary>
        /// Sums size and cost for the selected template only; elements whose unit class entity is
        /// missing or lacks a definition add nothing.
        /// </summary>
        internal void AccumulateTotals(EntityId elementId, ref GroundFormationTemplateElement element)
        {
            if (element.FormationTemplateEntityId != state.SelectedTemplateId)
                return;

            IEntityRef? unitEntity = context.World.GetEntity(element.UnitClassDefEntityId);
            if (unitEntity == null || !unitEntity.Has<GroundUnitClassDef>())
                return;

            GroundUnitClassDef unit = unitEntity.Get<GroundUnitClassDef>();
            // A class of size 3 in an element of 4 units adds 12 to totalSize.
            totalSize += unit.Size * element.Units;
            totalCost += unit.Cost * element.Units;
        }

        /// <summary>
        /// Writes one line per element of the selected template, such as "4x" followed by the unit
        /// class name.
        /// </summary>
        internal void AppendLine(EntityId elementId, ref GroundFormationTemplateElement element)
        {
            if (element.FormationTemplateEntityId != state.SelectedTemplateId)
                return;

            string unitName = ResolveEntityName(context.World, element.UnitClassDefEntityId);
            sb.AppendLine($"{element.Units}x {unitName}");
        }
    }
}
