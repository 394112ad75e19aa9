/*
 * Builds jump point map labels as seen by one faction. It first indexes entity names and that
 * faction's survey flags, then scans jump point components, keeping only those the faction has
 * charted or explored. It groups them by star system. Each system's group is sorted by distance
 * and numbered from 1, so every kept jump point gets a label, a marker variant and a details line,
 * keyed by its raw id. A non-positive viewer id yields an empty dictionary.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Survey.Components;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Torlavan4X.Core.Features.Survey;

internal static class JumpPointDisplaySupport
{
    public static Dictionary<long, JumpPointDisplayEntry> Build(IWorld world, EntityId viewerFactionId)
    {
        var normalizedViewerFactionId = NormalizeEntityId(viewerFactionId);
        var result = new Dictionary<long, JumpPointDisplayEntry>();

        // An invalid viewer returns a fresh empty dictionary before any world scans run.
        if (normalizedViewerFactionId == EntityId.Invalid)
        {
            return result;
        }

        var metadataNames = BuildMetadataNames(world);
        var surveyStates = BuildSurveyStateIndex(world, normalizedViewerFactionId);
        var jumpPointsBySystem = new Dictionary<long, List<JumpPointCandidate>>();

        world.ForEach<JumpPointComponent>((jumpPointId, ref jumpPoint) =>
        {
            // A jump point with no survey record for this faction, or with neither flag set, is
            // left out.
            if (!surveyStates.TryGetValue(jumpPointId.Id, out var surveyState) || !surveyState.IsVisible)
            {
                return;
            }

            // A non-positive system id drops the jump point, since it cannot be grouped or
            // numbered.
            var normalizedSystemId = NormalizeLongId(jumpPoint.SystemEntityId);
            if (normalizedSystemId == EntityId.Invalid)
            {
                return;
            }

            var linkedSystemName = ResolveLinkedSystemName(metadataNames, jumpPoint.LinkedSystemEntityId);
            // A non-positive stored distance falls back to the distance from the origin, for
            // example X=3 and Y=4 give 5.
            var distance = jumpPoint.Distance > 0
                ? jumpPoint.Distance
                : Math.Sqrt(jumpPoint.X * jumpPoint.X + jumpPoint.Y * jumpPoint.Y);

            if (!jumpPointsBySystem.TryGetValue(normalizedSystemId.Id, out var systemJumpPoints))
            {
                systemJumpPoints = new List<JumpPointCandidate>();
                jumpPointsBySystem[normalizedSystemId.Id] = systemJumpPoints;
            }

            systemJumpPoints.Add(new JumpPointCandidate(
                jumpPointId,
                normalizedSystemId,
                surveyState.Explored,
                jumpPoint.JumpGateStrength > 0,
                linkedSystemName,
                distance));
        });

        foreach (var systemJumpPoints in jumpPointsBySystem.Values)
        {
            // Ties on distance are broken by id, so numbering does not depend on the iteration
            // order of ForEach. For example, distances 5, 2 and 2 with ids 9, 7 and 4 number ids
            // 4, 7 and 9 as JP1, JP2 and JP3.
            systemJumpPoints.Sort((left, right) =>
            {
                var distanceComparison = left.Distance.CompareTo(right.Distance);
                return distanceComparison == 0
                    ? left.JumpPointId.Id.CompareTo(right.JumpPointId.Id)
                    : distanceComparison;
            });

            for (var index = 0; index < systemJumpPoints.Count; index++)
            {
                var candidate = systemJumpPoints[index];
                var displayNumber = index + 1;
                // The linked system's name is revealed only once explored. For example, an
                // explored, stabilized first jump point linked to Alpha gives "JP1: Alpha (JG)"
                // and the details "JP1: Alpha (JG) -- Stabilized".
                var linkLabel = candidate.IsExplored ? candidate.LinkedSystemName : "Unexplored";
                var stabilizedSuffix = candidate.IsStabilized ? " (JG)" : "";
                var baseLabel = FormattableString.Invariant($"JP{displayNumber}: {linkLabel}{stabilizedSuffix}");
                var detailsLabel = candidate.IsStabilized
                    ? FormattableString.Invariant($"{baseLabel} -- Stabilized")
                    : baseLabel;

                result[candidate.JumpPointId.Id] = new JumpPointDisplayEntry(
                    candidate.JumpPointId,
                    candidate.SystemId,
                    displayNumber,
                    candidate.IsExplored,
                    candidate.IsStabilized,
                    baseLabel,
                    displayNumber.ToString(CultureInfo.InvariantCulture),
                    ResolveMarkerVariant(candidate),
                    detailsLabel);
            }
        }

        return result;
    }

    /// <summary>
    /// Blank names are omitted, so lookups for those ids fall back to "Unknown".
    /// </summary>
    private static Dictionary<long, string> BuildMetadataNames(IWorld world)
    {
        var metadataNames = new Dictionary<long, string>();

        world.ForEach<MetadataComponent>((id, ref metadata) =>
        {
            var name = metadata.Name.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                metadataNames[id.Id] = name;
            }
        });

        return metadataNames;
    }

    private static Dictionary<long, JumpPointSurveyFlags> BuildSurveyStateIndex(IWorld world, EntityId viewerFactionId)
    {
        var surveyStates = new Dictionary<long, JumpPointSurveyFlags>();

        // Several records for the same jump point and faction are merged by OR. When there is no
        // entry yet, TryGetValue leaves existing at its default, with both flags false.
        world.ForEach<JumpPointSurveyState>((_, ref surveyState) =>
        {
            var factionEntityId = NormalizeLongId(surveyState.FactionEntityId);
            if (factionEntityId != viewerFactionId)
            {
                return;
            }

            surveyStates.TryGetValue(surveyState.JumpPointEntityId, out var existing);
            surveyStates[surveyState.JumpPointEntityId] = new JumpPointSurveyFlags(
                existing.Charted || surveyState.Charted,
                existing.Explored || surveyState.Explored);
        });

        return surveyStates;
    }

    private static string ResolveLinkedSystemName(IReadOnlyDictionary<long, string> metadataNames, long linkedSystemEntityId)
    {
        // A non-positive link, a missing name or a blank name each resolve to "Unknown".
        if (linkedSystemEntityId <= 0)
        {
            return "Unknown";
        }

        return metadataNames.TryGetValue(linkedSystemEntityId, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : "Unknown";
    }

    /// <summary>
    /// Stabilized takes precedence over unexplored, so a stabilized but unexplored jump point gets
    /// the stabilized marker.
    /// </summary>
    private static string ResolveMarkerVariant(JumpPointCandidate candidate)
    {
        if (candidate.IsStabilized)
        {
            return "jump-point-stabilized";
        }

        if (!candidate.IsExplored)
        {
            return "jump-point-unexplored";
        }

        return "jump-point";
    }

    /// <summary>
    /// Maps every non-positive id to EntityId.Invalid, so all invalid inputs compare equal to it.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId.Id <= 0 ? EntityId.Invalid : entityId;
    }

    private static EntityId NormalizeLongId(long entityId)
    {
        return entityId <= 0 ? EntityId.Invalid : new EntityId(entityId, 0);
    }

    /// <summary>
    /// Shared empty instance. Build always returns a new dictionary rather than this one.
    /// </summary>
    public static Dictionary<long, JumpPointDisplayEntry> Empty { get; } = new();

    private readonly record struct JumpPointCandidate(
        EntityId JumpPointId,
        EntityId SystemId,
        bool IsExplored,
        bool IsStabilized,
        string LinkedSystemName,
        double Distance);

    /// <summary>
    /// A jump point counts as visible to the faction when either flag is set.
    /// </summary>
    private readonly record struct JumpPointSurveyFlags(bool Charted, bool Explored)
    {
        public bool IsVisible => Charted || Explored;
    }
}
