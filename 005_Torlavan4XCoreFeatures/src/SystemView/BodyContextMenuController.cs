/*
 * Decides whether a celestial body's context menu shows and enables the establish-colony action
 * for a viewing race, then copies that decision into the body's system-view visuals. Each Resolve
 * overload first resolves the body entity and hides the action for missing entities, non-bodies
 * and stars. It then gathers the colonizable-type, existing-colony and survey flags and asks
 * ColonyValidation whether a colony may be created, with a survey required. The overload that
 * takes a surveyed-body set checks the survey against that set, or falls back to the world query
 * when the set is null. Each Apply overload calls its matching Resolve and writes all six visual
 * fields from that one result.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;

namespace Torlavan4X.Core.Features.SystemView;

internal static class BodyContextMenuController
{
    public const string EstablishColonyActionId = "establish_colony_action";
    public const string EstablishColonyCommand = "core.establish_colony";
    public const string EstablishColonyLabel = "Establish Colony";

    public static BodyColonyActionState ResolveColonyActionState(
        IWorld world,
        EntityId bodyId,
        EntityId viewerRaceId)
    {
        var bodyRef = ColonyValidation.ResolveEntity(world, bodyId);
        // A missing entity, or one without a celestial body component, yields an all-false state
        // with an empty reason, so the action is hidden.
        if (bodyRef == null || !bodyRef.Has<CelestialBodyComponent>())
        {
            return new BodyColonyActionState(
                IsVisible: false,
                IsEnabled: false,
                IsColonizable: false,
                SurveyComplete: false,
                HasColony: false,
                RejectionReason: string.Empty);
        }

        var body = bodyRef.Get<CelestialBodyComponent>();
        // Stars are hidden the same way, before any colony check runs, so every flag for a star
        // reads false.
        if (body.Type == CelestialType.Star)
        {
            return new BodyColonyActionState(
                IsVisible: false,
                IsEnabled: false,
                IsColonizable: false,
                SurveyComplete: false,
                HasColony: false,
                RejectionReason: string.Empty);
        }

        var colonizable = ColonyValidation.IsColonizableType(body.Type);
        var hasColony = ColonyValidation.HasExistingColony(bodyRef);

        // The survey is queried only for a valid race. With EntityId.Invalid the && short-circuits
        // and SurveyComplete stays false.
        var surveyComplete = viewerRaceId != EntityId.Invalid &&
                             ColonyValidation.IsSurveyComplete(world, bodyRef.Id, viewerRaceId);

        // Without a race, the action is still shown but disabled, with a fixed reason. This return
        // keeps ValidateColonyCreation from being called with an invalid race.
        if (viewerRaceId == EntityId.Invalid)
        {
            return new BodyColonyActionState(
                IsVisible: true,
                IsEnabled: false,
                IsColonizable: colonizable,
                SurveyComplete: surveyComplete,
                HasColony: hasColony,
                RejectionReason: "Player race unavailable.");
        }

        // Enabled depends only on the validation result. The colonizable, colony and survey flags
        // are reported for display but do not gate the action here. On success the reason is
        // empty; otherwise it carries the validator's message.
        var result = ColonyValidation.ValidateColonyCreation(world, bodyRef.Id, viewerRaceId, requireSurvey: true);

        return new BodyColonyActionState(
            IsVisible: true,
            IsEnabled: result.Success,
            IsColonizable: colonizable,
            SurveyComplete: surveyComplete,
            HasColony: hasColony,
            RejectionReason: result.Success ? string.Empty : result.ErrorMessage);
    }

    public static BodyColonyActionState ResolveColonyActionState(
        IWorld world,
        EntityId bodyId,
        EntityId viewerRaceId,
        IReadOnlySet<long>? surveyedBodies)
    {
        var bodyRef = ColonyValidation.ResolveEntity(world, bodyId);
        if (bodyRef == null || !bodyRef.Has<CelestialBodyComponent>())
        {
            return new BodyColonyActionState(
                IsVisible: false,
                IsEnabled: false,
                IsColonizable: false,
                SurveyComplete: false,
                HasColony: false,
                RejectionReason: string.Empty);
        }

        var body = bodyRef.Get<CelestialBodyComponent>();
        if (body.Type == CelestialType.Star)
        {
            return new BodyColonyActionState(
                IsVisible: false,
                IsEnabled: false,
                IsColonizable: false,
                SurveyComplete: false,
                HasColony: false,
                RejectionReason: string.Empty);
        }

        var colonizable = ColonyValidation.IsColonizableType(body.Type);
        var hasColony = ColonyValidation.HasExistingColony(bodyRef);

        // A non-null surveyedBodies alone decides the survey flag, matched by the body id. A null
        // set falls back to the world query, as in the overload above.
        var surveyComplete = viewerRaceId != EntityId.Invalid &&
                             (surveyedBodies != null
                                 ? ColonyValidation.IsSurveyComplete(surveyedBodies, bodyRef.Id)
                                 : ColonyValidation.IsSurveyComplete(world, bodyRef.Id, viewerRaceId));

        if (viewerRaceId == EntityId.Invalid)
        {
            return new BodyColonyActionState(
                IsVisible: true,
                IsEnabled: false,
                IsColonizable: colonizable,
                SurveyComplete: surveyComplete,
                HasColony: hasColony,
                RejectionReason: "Player race unavailable.");
        }

        // The same set, or null, is passed on, so the survey requirement inside validation uses
        // the same source as the flag above.
        var result = ColonyValidation.ValidateColonyCreation(
            world,
            bodyRef.Id,
            viewerRaceId,
            requireSurvey: true,
            surveyedBodies: surveyedBodies);

        return new BodyColonyActionState(
            IsVisible: true,
            IsEnabled: result.Success,
            IsColonizable: colonizable,
            SurveyComplete: surveyComplete,
            HasColony: hasColony,
            RejectionReason: result.Success ? string.Empty : result.ErrorMessage);
    }

    public static void ApplyColonyActionState(
        IWorld world,
        EntityId bodyId,
        EntityId viewerRaceId,
        ref SystemViewVisualsComponent visuals)
    {
        // Delegates to the three-argument overload, so the survey is read from the world.
        var state = ResolveColonyActionState(world, bodyId, viewerRaceId);

        visuals.ColonyActionVisible = state.IsVisible;
        visuals.ColonyActionEnabled = state.IsEnabled;
        visuals.ColonyIsColonizable = state.IsColonizable;
        visuals.ColonySurveyComplete = state.SurveyComplete;
        visuals.ColonyHasExistingColony = state.HasColony;
        // The reason is converted to the component's fixed string type. On success it is empty,
        // which clears any reason left from an earlier call.
        visuals.ColonyActionReason = (FixedString128)state.RejectionReason;
    }

    public static void ApplyColonyActionState(
        IWorld world,
        EntityId bodyId,
        EntityId viewerRaceId,
        IReadOnlySet<long>? surveyedBodies,
        ref SystemViewVisualsComponent visuals)
    {
        // Forwards surveyedBodies, so a null set behaves exactly like the overload above.
        var state = ResolveColonyActionState(world, bodyId, viewerRaceId, surveyedBodies);

        visuals.ColonyActionVisible = state.IsVisible;
        visuals.ColonyActionEnabled = state.IsEnabled;
        visuals.ColonyIsColonizable = state.IsColonizable;
        visuals.ColonySurveyComplete = state.SurveyComplete;
        visuals.ColonyHasExistingColony = state.HasColony;
        visuals.ColonyActionReason = (FixedString128)state.RejectionReason;
    }
}
