/*
 * Nested helper classes used while building the system viewer. Each keeps its inputs and outputs
 * in fields and exposes methods that take an entity id plus components by ref, so a caller fills
 * the input fields, invokes the methods once per entity, then reads the accumulated flag, list,
 * set or dictionary. Most filter on the selected body, the selected system or the viewer's
 * faction. They turn deposits, gases and jump points into display rows, or answer yes/no checks.
 * Only JumpPointSurveyMarker writes to a component; the rest just read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.SystemView
{
    // New SystemView controller using Torlavan components directly
    internal sealed partial class SystemViewerController
    {
        private sealed partial class BodyMineralLineCollector
        {
            /// <summary>
            /// Adds one (name, amount, accessibility) tuple for each deposit whose normalized body
            /// id equals the selected body. An unknown mineral id is labelled "Mineral
            /// #&lt;id&gt;". Amount is floored at 0 and accessibility clamped to 0..1, so -5
            /// becomes 0 and 1.3 becomes 1.
            /// </summary>
            internal void Collect(EntityId id, ref MineralDepositComponent deposit)
            {
                if (NormalizeEntityId(deposit.BodyId) != state.SelectedBodyId)
                    return;

                var name = mineralNames.TryGetValue(deposit.MineralId, out var knownName)
                    ? knownName
                    : $"Mineral #{deposit.MineralId}";
                lines.Add((name, Math.Max(0d, deposit.CurrentAmount), Math.Clamp(deposit.Accessibility, 0d, 1d)));
            }
        }

        /// <summary>
        /// Check only ever sets isBanned to true and never clears it, so a single matching record
        /// for the viewer race and selected body is enough. An instance that is reused keeps an
        /// earlier true.
        /// </summary>
        private sealed class BodyBanCheck
        {
            public SystemViewerSessionState state = null!;
            public EntityId viewerRace;
            public bool isBanned;

            internal void Check(EntityId id, ref BannedBodyRecordComponent ban)
            {
                if (ban.FactionEntityId == viewerRace.Id && ban.BodyEntityId == state.SelectedBodyId.Id)
                    isBanned = true;
            }
        }

        /// <summary>
        /// Like BodyBanCheck, the flag is latched true on the first match. A match also needs
        /// MilitaryRestricted set, not just the same faction and jump point.
        /// </summary>
        private sealed class JumpPointRestrictionCheck
        {
            public EntityId viewerRace;
            public long selectedJpId;
            public bool isRestricted;

            internal void Check(EntityId id, ref JumpPointSurveyState jpState)
            {
                if (jpState.FactionEntityId == viewerRace.Id && jpState.JumpPointEntityId == selectedJpId && jpState.MilitaryRestricted)
                    isRestricted = true;
            }
        }

        /// <summary>
        /// AddRow reads systemNames and militaryRestrictedJps, so CollectSystemName and
        /// CollectRestrictedJumpPoint must run over their entities first. Otherwise destinations
        /// show "--" and the "(MR)" tag is missing. index is the display number of the next row and
        /// rises only when a row is actually added.
        /// </summary>
        private sealed class JumpPointRowBuilder
        {
            public Dictionary<long, string> systemNames = null!;
            public EntityId viewerRaceId;
            public HashSet<long> militaryRestrictedJps = null!;
            public long selectedSystemId;
            public int index;
            public bool isSmMode;
            public List<Dictionary<string, object>> rows = null!;

            internal void CollectSystemName(EntityId id, ref MetadataComponent meta, ref CelestialBodyComponent body)
            {
                if (body.Type == CelestialType.System)
                    systemNames[id.Id] = meta.Name.ToString();
            }

            internal void CollectRestrictedJumpPoint(EntityId id, ref JumpPointSurveyState state)
            {
                if (state.FactionEntityId == viewerRaceId.Id && state.MilitaryRestricted)
                    militaryRestrictedJps.Add(state.JumpPointEntityId);
            }

            internal void AddRow(EntityId id, ref JumpPointComponent jp)
            {
                if (jp.SystemEntityId != selectedSystemId)
                    return;

                // The destination falls back to "--" when the jump point is unlinked (id 0 or
                // less) or the linked system's name was not collected. Suffixes stack: a gate with
                // strength 2 into a restricted point named Alpha shows "Alpha (S) (MR)".
                var destination = jp.LinkedSystemEntityId > 0L && systemNames.TryGetValue(jp.LinkedSystemEntityId, out var linkedName)
                    ? linkedName
                    : "--";
                if (jp.JumpGateStrength > 0)
                    destination += " (S)";
                if (militaryRestrictedJps.Contains(id.Id))
                    destination += " (MR)";

                var row = new Dictionary<string, object>
                {
                    ["id"] = id.Id,
                    ["index"] = index.ToString(CultureInfo.InvariantCulture),
                    ["distance"] = (jp.Distance / 1e6).ToString("#,0.##", CultureInfo.InvariantCulture),
                    ["bearing"] = jp.Bearing.ToString(CultureInfo.InvariantCulture),
                    ["destination"] = destination,
                    ["entityId"] = id.Id.ToString(CultureInfo.InvariantCulture),
                };
                DataGridRowHelper.AddContextMenuItems(row, BuildJumpPointContextMenu(id.Id, in jp, isSmMode));
                // Only linked jump points get a double-click command, so double-clicking an
                // unlinked row does nothing.
                if (jp.LinkedSystemEntityId > 0L)
                    DataGridRowHelper.SetDoubleClickCommand(row, "core.system_viewer.enter_jp", new { id = id.Id });
                rows.Add(row);
                index++;
            }
        }

        private sealed class AtmosphereRowBuilder
        {
            public long bodyId;
            public List<Dictionary<string, object>> rows = null!;

            /// <summary>
            /// Skips gases attached to other bodies and gases marked FrozenOut. Percentage is shown
            /// with three decimals and pressure with four, for example 0.01234 atm becomes
            /// "0.0123". The raw double in pressureSort lets the grid sort numerically instead of
            /// by text.
            /// </summary>
            internal void AddGas(EntityId id, ref GasEntry gas, ref AtmosphereBodyLink link)
            {
                if (link.BodyEntityId != bodyId || gas.FrozenOut)
                    return;

                var gasName = GasCatalog.GetById(gas.GasId).Name;
                rows.Add(new Dictionary<string, object>
                {
                    ["gas"] = gasName,
                    ["percentage"] = gas.Percentage.ToString("0.000", CultureInfo.InvariantCulture),
                    ["pressure"] = gas.PartialPressureAtm.ToString("0.0000", CultureInfo.InvariantCulture),
                    ["pressureSort"] = gas.PartialPressureAtm,
                });
            }
        }

        private sealed class MineralRowBuilder
        {
            public EntityId bodyId;
            public IFeatureContext context = null!;
            public SurveyVisibilityIndex surveyVisibility = null!;
            public EntityId viewerRaceId;
            public Dictionary<int, string> mineralNameByHandle = null!;
            public List<Dictionary<string, object>> rows = null!;

            /// <summary>
            /// Deposits on other bodies are skipped. A deposit carrying MineralHiddenComponent is
            /// left out until the viewer race has surveyed the body. If the entity lookup returns
            /// null, the hidden check is bypassed and the row is added.
            /// </summary>
            internal void AddDeposit(EntityId id, ref MineralDepositComponent deposit)
            {
                if (NormalizeEntityId(deposit.BodyId) != bodyId)
                    return;

                var depositEntity = context.World.GetEntity(id);
                if (depositEntity != null && depositEntity.Has<MineralHiddenComponent>() && !surveyVisibility.HasSurveyedBody(viewerRaceId, bodyId))
                    return;

                var mineralName = mineralNameByHandle.TryGetValue(deposit.MineralId, out var knownName)
                    ? knownName
                    : $"Mineral #{deposit.MineralId}";
                // Display strings and sort keys use the same clamped values, so text and ordering
                // agree; an amount of 12345.6 shows as "12,346" and sorts as 12345.6.
                rows.Add(new Dictionary<string, object>
                {
                    ["mineral"] = mineralName,
                    ["accessibility"] = Math.Clamp(deposit.Accessibility, 0d, 1d).ToString("0.0", CultureInfo.InvariantCulture),
                    ["amount"] = Math.Max(0d, deposit.CurrentAmount).ToString("N0", CultureInfo.InvariantCulture),
                    ["accessibilitySort"] = Math.Clamp(deposit.Accessibility, 0d, 1d),
                    ["amountSort"] = Math.Max(0d, deposit.CurrentAmount),
                });
            }
        }

        private sealed class UnlinkedJumpPointFinder
        {
            public IEntityRef? result;
            public long systemId;
            public IWorld world = null!;

            /// <summary>
            /// Keeps the first jump point in systemId whose LinkedJumpPointEntityId is 0 or less.
            /// Later calls return at once, so which point wins depends on the order in which the
            /// caller visits entities.
            /// </summary>
            internal void Find(EntityId id, ref JumpPointComponent jp)
            {
                if (result != null)
                    return;

                if (jp.SystemEntityId == systemId && jp.LinkedJumpPointEntityId <= 0L)
                {
                    var entity = world.GetEntity(id);
                    if (entity != null)
                        result = entity;
                }
            }
        }

        private sealed class JumpTargetCollector
        {
            public long excludeSystemId;
            public HashSet<long> directlyConnected = null!;
            public List<EntityId> allSystems = null!;

            /// <summary>
            /// Records every system reached by a linked jump point that sits in excludeSystemId;
            /// linked ids of 0 or less are ignored, and the set removes duplicates.
            /// </summary>
            internal void CollectConnected(EntityId id, ref JumpPointComponent jp)
            {
                if (jp.SystemEntityId == excludeSystemId && jp.LinkedSystemEntityId > 0L)
                    directlyConnected.Add(jp.LinkedSystemEntityId);
            }

            internal void CollectSystem(EntityId id, ref CelestialBodyComponent body, ref MetadataComponent meta)
            {
                // Adds every System-type body, without comparing it to excludeSystemId.
                if (body.Type == CelestialType.System)
                    allSystems.Add(id);
            }
        }

        private sealed class JumpPointSurveyMarker
        {
            public long jumpPointEntityId;
            public EntityId factionId;
            public bool found;

            /// <summary>
            /// Because survey is passed by ref, setting Explored and Charted writes into the
            /// component handed in. found lets the caller tell whether any record for this faction
            /// and jump point existed.
            /// </summary>
            internal void Mark(EntityId id, ref JumpPointSurveyState survey)
            {
                if (survey.JumpPointEntityId == jumpPointEntityId && survey.FactionEntityId == factionId.Id)
                {
                    survey.Explored = true;
                    survey.Charted = true;
                    found = true;
                }
            }
        }
    }
}
