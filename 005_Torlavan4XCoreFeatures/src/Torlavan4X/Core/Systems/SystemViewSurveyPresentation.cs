/*
 * Turns survey, mineral, colony and diplomacy state from the world into marker variants, short
 * texts, tooltips and progress values on a body's SystemViewVisualsComponent. The Build methods
 * each scan one or two component types over the whole world and return lookup tables keyed by raw
 * entity id. The Apply methods read those tables, or the survey visibility index, and write into
 * the visuals passed by ref. The tables must exist before the Apply methods run, and one set can
 * serve every body. Filtering by viewer faction happens inside the builders, so an invalid viewer
 * yields empty tables and no progress is shown.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Systems;

internal static class SystemViewSurveyPresentation
{
    /// <summary>
    /// Immutable pair of accumulated and required points, used for geological progress per body and
    /// for gravitational progress per location.
    /// </summary>
    internal readonly struct GeoSurveyProgressEntry
    {
        public GeoSurveyProgressEntry(double pointsAccumulated, double pointsRequired)
        {
            PointsAccumulated = pointsAccumulated;
            PointsRequired = pointsRequired;
        }

        public double PointsAccumulated { get; }

        public double PointsRequired { get; }
    }

    /// <summary>
    /// Leaves the visuals untouched unless the viewer faction has surveyed the body. It then sets
    /// "M" when at least one deposit was counted and "S" otherwise, so 3 deposits give the tooltip
    /// "Name -- minerals found (3 deposits)".
    /// </summary>
    internal static void ApplyBodySurveyStatus(
        string bodyName,
        EntityId bodyId,
        EntityId viewerFactionId,
        Features.Survey.SurveyVisibilityIndex surveyVisibility,
        Dictionary<long, int> mineralCountsByBody,
        ref SystemViewVisualsComponent visuals)
    {
        if (!surveyVisibility.HasSurveyedBody(viewerFactionId, bodyId))
        {
            return;
        }

        // A body missing from the mineral table counts as zero deposits and so gets the plain
        // surveyed marker.
        var mineralCount = mineralCountsByBody.TryGetValue(bodyId.Id, out var knownMineralCount) ? knownMineralCount : 0;
        if (mineralCount > 0)
        {
            visuals.MarkerVariant = "body-status-minerals";
            visuals.MarkerText = "M";
            // Invariant formatting keeps the deposit count independent of the current culture.
            visuals.MarkerTooltip = FormattableString.Invariant(
                $"{bodyName} -- minerals found ({mineralCount} deposits)");
            return;
        }

        visuals.MarkerVariant = "body-status-surveyed";
        visuals.MarkerText = "S";
        visuals.MarkerTooltip = FormattableString.Invariant(
            $"{bodyName} -- surveyed, no minerals found");
    }

    /// <summary>
    /// Writes progress only for bodies found in the table from BuildGeoSurveyProgressByBody, which
    /// has already dropped other factions, completed surveys and zero progress.
    /// </summary>
    internal static void ApplyBodyGeoSurveyProgress(
        string bodyName,
        EntityId bodyId,
        Dictionary<long, GeoSurveyProgressEntry> geoProgressByBody,
        HashSet<long> activeSurveyBodies,
        ref SystemViewVisualsComponent visuals)
    {
        if (!geoProgressByBody.TryGetValue(bodyId.Id, out var progress))
        {
            return;
        }

        var isActive = activeSurveyBodies.Contains(bodyId.Id);
        // Both values are rounded with Math.Round, which by default rounds halves to even, so 12.6
        // of 40 shows "Survey: 13/40" and 2.5 shows as 2.
        visuals.GeoSurveyProgressText = FormattableString.Invariant(
            $"Survey: {Math.Round(progress.PointsAccumulated):0}/{Math.Round(progress.PointsRequired):0}");
        visuals.GeoSurveyProgressTooltip = FormattableString.Invariant(
            $"{bodyName} -- geological survey {Math.Round(progress.PointsAccumulated):0}/{Math.Round(progress.PointsRequired):0}");
        // The ratio is only filled while an active survey order targets the body, otherwise it is
        // 0. It is clamped at 1, so 45 of 40 shows full and 10 of 40 gives 0.25. A required value
        // of zero yields 0 rather than dividing by zero.
        visuals.GeoSurveyProgressRatio = isActive && progress.PointsRequired > 0.0
            ? (float)Math.Min(progress.PointsAccumulated / progress.PointsRequired, 1.0)
            : 0f;
        visuals.GeoSurveyActive = isActive;
    }

    /// <summary>
    /// Does nothing for a body without a ColonyComponent. An abandoned colony gets "A" and no
    /// sovereign status. Any other colony gets "C" plus a status resolved from its owner race.
    /// </summary>
    internal static void ApplyBodyColonyStatus(
        string bodyName,
        IEntityRef entity,
        EntityId viewerRaceId,
        IWorld world,
        ref SystemViewVisualsComponent visuals)
    {
        if (!entity.Has<ColonyComponent>())
        {
            return;
        }

        // The abandoned check comes first because an abandoned colony still has its
        // ColonyComponent and would otherwise be marked "C".
        if (entity.Has<Features.Colony.AbandonedTag>())
        {
            visuals.ColonyMarkerVariant = "body-status-abandoned";
            visuals.ColonyMarkerText = "A";
            visuals.ColonyMarkerTooltip = FormattableString.Invariant(
                $"{bodyName} -- abandoned colony");
            // Abandoned colonies have no diplomatic affiliation.
            return;
        }

        visuals.ColonyMarkerVariant = "body-status-colony";
        visuals.ColonyMarkerText = "C";
        visuals.ColonyMarkerTooltip = FormattableString.Invariant(
            $"{bodyName} -- colony established");

        visuals.SovereignDiplomaticStatus = ResolveSovereignDiplomaticStatus(
            world, entity.Get<ColonyComponent>().OwnerRaceId, viewerRaceId);
    }

    /// <summary>
    /// Resolve the viewer's diplomatic standing with a colony owner.
    /// "own" for self-owned, "ally" for a forged treaty, "enemy" for a declared war, "neutral" otherwise
    /// (including an unresolvable sovereign or no relation).
    /// </summary>
    internal static FixedString32 ResolveSovereignDiplomaticStatus(IWorld world, EntityId sovereignRaceId,
        EntityId viewerRaceId)
    {
        var sovereign = SystemViewPresentationSystem.NormalizeEntityId(sovereignRaceId);
        if (sovereign == EntityId.Invalid)
        {
            return (FixedString32)"neutral";
        }

        // An invalid viewer also counts as "own", so with no viewer every colony with a valid
        // owner reads as self-owned.
        if (viewerRaceId == EntityId.Invalid || viewerRaceId == sovereign)
        {
            return (FixedString32)"own";
        }

        // The registry is queried with the viewer first and the sovereign second, and a missing
        // relation falls back to neutral.
        var rawRelation = Features.Diplomacy.DiplomaticRelationRegistry.GetRelation(world, viewerRaceId, sovereign);
        if (!rawRelation.HasValue)
        {
            return (FixedString32)"neutral";
        }

        // Friendly is folded into "ally" along with Allied. Any other status value, not only a
        // missing relation, gives "neutral".
        return rawRelation.Value.DiplomaticStatus switch
        {
            Features.Diplomacy.Components.DiplomaticStatus.Hostile => (FixedString32)"enemy",
            Features.Diplomacy.Components.DiplomaticStatus.Allied
                or Features.Diplomacy.Components.DiplomaticStatus.Friendly => (FixedString32)"ally",
            _ => (FixedString32)"neutral"
        };
    }

    /// <summary>
    /// Counts deposit components per body across the whole world, with no faction filter.
    /// Visibility is gated later by ApplyBodySurveyStatus. Deposits whose body id normalizes to
    /// invalid are skipped.
    /// </summary>
    internal static Dictionary<long, int> BuildMineralCountsByBody(IWorld world)
    {
        var countsByBody = new Dictionary<long, int>();
        world.ForEach<Features.Mining.Components.MineralDepositComponent>(
            (EntityId _, ref Features.Mining.Components.MineralDepositComponent deposit) =>
            {
                var bodyId = SystemViewPresentationSystem.NormalizeEntityId(deposit.BodyId);
                if (bodyId == EntityId.Invalid)
                {
                    return;
                }

                // TryGetValue leaves 0 when the key is missing, so the first deposit stores 1, and
                // two deposits on body 7 end as {7: 2}.
                countsByBody.TryGetValue(bodyId.Id, out var knownMineralCount);
                countsByBody[bodyId.Id] = knownMineralCount + 1;
            });

        return countsByBody;
    }

    /// <summary>
    /// Collects the target ids of every active survey order with a positive target, from any
    /// faction and of any survey type. Repeated targets collapse in the set.
    /// </summary>
    internal static HashSet<long> BuildActiveSurveyBodySet(IWorld world)
    {
        var bodies = new HashSet<long>();
        world.ForEach<Features.Survey.Components.ActiveSurveyOrderComponent>(
            (EntityId _, ref Features.Survey.Components.ActiveSurveyOrderComponent order) =>
            {
                if (order.TargetEntityId > 0)
                {
                    bodies.Add(order.TargetEntityId);
                }
            });

        return bodies;
    }

    /// <summary>
    /// Keeps, for the viewer faction only, unfinished progress records with positive points whose
    /// body carries a GeoSurveyStateComponent with positive required points. The required value
    /// comes from the body, not from the progress record.
    /// </summary>
    internal static Dictionary<long, GeoSurveyProgressEntry> BuildGeoSurveyProgressByBody(IWorld world, EntityId viewerFactionId)
    {
        var progressByBody = new Dictionary<long, GeoSurveyProgressEntry>();
        // With no valid viewer the empty table means no body shows geological progress.
        if (viewerFactionId == EntityId.Invalid)
        {
            return progressByBody;
        }

        world.ForEach<Features.Survey.Components.GeoSurveyProgressComponent>(
            (EntityId _, ref Features.Survey.Components.GeoSurveyProgressComponent progress) =>
            {
                if (SystemViewPresentationSystem.NormalizeLongId(progress.FactionEntityId) != viewerFactionId
                    || progress.Completed
                    || progress.PointsAccumulated <= 0.0)
                {
                    return;
                }

                var bodyId = SystemViewPresentationSystem.NormalizeLongId(progress.BodyEntityId);
                if (bodyId == EntityId.Invalid)
                {
                    return;
                }

                // A body id that resolves to no entity, or to one without survey state, is skipped
                // rather than shown with an unknown total.
                var bodyEntity = world.GetEntity(bodyId);
                if (bodyEntity == null ||
                    !bodyEntity.Has<Features.Survey.Components.GeoSurveyStateComponent>())
                {
                    return;
                }

                var required = bodyEntity.Get<Features.Survey.Components.GeoSurveyStateComponent>().PointsRequired;
                if (required <= 0.0)
                {
                    return;
                }

                // If two records for the viewer point at the same body, the later one in iteration
                // order overwrites the earlier.
                progressByBody[bodyId.Id] = new GeoSurveyProgressEntry(progress.PointsAccumulated, required);
            });

        return progressByBody;
    }

    /// <summary>
    /// Unions two sources for the viewer faction: explicit surveyed-body records and completed
    /// geological progress records. Either one alone marks a body as surveyed.
    /// </summary>
    internal static HashSet<long> BuildSurveyedBodySet(IWorld world, EntityId viewerFactionId)
    {
        var set = new HashSet<long>();
        if (viewerFactionId == EntityId.Invalid)
        {
            return set;
        }

        world.ForEach<Features.Survey.Components.SurveyedBodyRecordComponent>(
            (EntityId _, ref Features.Survey.Components.SurveyedBodyRecordComponent record) =>
            {
                if (SystemViewPresentationSystem.NormalizeLongId(record.FactionEntityId) != viewerFactionId)
                {
                    return;
                }

                var bodyId = SystemViewPresentationSystem.NormalizeLongId(record.BodyEntityId);
                if (bodyId != EntityId.Invalid)
                {
                    set.Add(bodyId.Id);
                }
            });

        // This second pass lets a finished geological survey count as surveyed even when no record
        // component exists for that body.
        world.ForEach<Features.Survey.Components.GeoSurveyProgressComponent>(
            (EntityId _, ref Features.Survey.Components.GeoSurveyProgressComponent progress) =>
            {
                if (!progress.Completed
                    || SystemViewPresentationSystem.NormalizeLongId(progress.FactionEntityId) != viewerFactionId)
                {
                    return;
                }

                var bodyId = SystemViewPresentationSystem.NormalizeLongId(progress.BodyEntityId);
                if (bodyId != EntityId.Invalid)
                {
                    set.Add(bodyId.Id);
                }
            });

        return set;
    }

    /// <summary>
    /// Builds per-location grav survey progress keyed by the grav-survey target body entity id.
    /// PointsRequired for the location comes from the active Grav order targeting that body;
    /// completed locations are filtered out here.
    /// </summary>
    internal static Dictionary<long, GeoSurveyProgressEntry> BuildGravSurveyProgressByLocation(IWorld world, EntityId viewerFactionId)
    {
        var progressByLocation = new Dictionary<long, GeoSurveyProgressEntry>();
        if (viewerFactionId == EntityId.Invalid)
        {
            return progressByLocation;
        }

        // First pass maps target id to required points from gravitational active orders of any
        // faction. If several orders target one location, the last one visited wins.
        var pointsRequiredByTarget = new Dictionary<long, double>();
        world.ForEach<Features.Survey.Components.ActiveSurveyOrderComponent>(
            (EntityId _, ref Features.Survey.Components.ActiveSurveyOrderComponent order) =>
            {
                // SurveyType is stored as an int, so the enum is cast for the comparison.
                if (order.SurveyType == (int)Features.Survey.GeoSurveyType.Gravitational
                    && order.TargetEntityId > 0
                    && order.PointsRequired > 0.0)
                {
                    pointsRequiredByTarget[order.TargetEntityId] = order.PointsRequired;
                }
            });

        world.ForEach<Features.Survey.Components.GravSurveyProgressComponent>(
            (EntityId _, ref Features.Survey.Components.GravSurveyProgressComponent progress) =>
            {
                if (SystemViewPresentationSystem.NormalizeLongId(progress.FactionEntityId) != viewerFactionId
                    || progress.Completed
                    || progress.PointsAccumulated <= 0.0)
                {
                    return;
                }

                var locationId = SystemViewPresentationSystem.NormalizeLongId(progress.LocationEntityId);
                if (locationId == EntityId.Invalid)
                {
                    return;
                }

                // Progress on a location with no active gravitational order targeting it is
                // dropped, even if unfinished, because there is no total to show.
                if (!pointsRequiredByTarget.TryGetValue(locationId.Id, out var required) || required <= 0.0)
                {
                    return;
                }

                // Keyed by location id, which matches the order TargetEntityId used as the key of
                // the required-points table.
                progressByLocation[locationId.Id] = new GeoSurveyProgressEntry(progress.PointsAccumulated, required);
            });

        return progressByLocation;
    }

    /// <summary>
    /// Only an exact ordinal match on "survey-location-surveyed" reads as surveyed; any other
    /// value, including null, reads unsurveyed. The index is shown one-based, so 0 gives "Survey
    /// Location 1 -- unsurveyed".
    /// </summary>
    internal static string BuildSurveyLocationTooltip(int locationIndex, string markerVariant)
    {
        var status = string.Equals(markerVariant, "survey-location-surveyed", StringComparison.Ordinal)
            ? "surveyed"
            : "unsurveyed";
        return FormattableString.Invariant(
            $"Survey Location {locationIndex + 1} -- {status}");
    }
}
