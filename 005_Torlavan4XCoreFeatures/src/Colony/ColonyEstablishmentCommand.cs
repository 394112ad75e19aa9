/*
 * Founds a colony by attaching colony, political, academy, population, industry capacity and cost
 * components directly onto the body entity. The body itself becomes the colony, so the returned id
 * is the body's id. ColonyValidation decides whether founding is allowed. BuildColonyCost and
 * ResolveDiameterInKm derive the colony cost and the population capacity from the species, the
 * body environment and the body size.
 */
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using System;

namespace Torlavan4X.Core.Features.Colony;

internal static class ColonyEstablishmentCommand
{
    /// <summary>
    /// A colony founded by a tool rather than by a player needs no survey of the body when the
    /// source is the Space Master, and homeworld setup makes it its race's capital and homeworld
    /// when the race has no capital yet. The date is the founding date in Unix ticks, 0 when not
    /// known; a colony keeps no founding date.
    /// </summary>
    public static ColonyEstablishmentResult TryEstablishColony(
        IWorld world,
        EntityId bodyId,
        EntityId raceId,
        bool requireSurvey = true,
        long initialPopulation = 0L,
        bool skipGravityCheck = false,
        bool preferHomeworldSetup = false,
        long currentDateUnixTicks = 0L,
        bool sourceIsSpaceMaster = false)
    {
        // The survey requirement is dropped whenever sourceIsSpaceMaster is true, whatever
        // requireSurvey says. skipGravityCheck is passed straight through.
        ColonyValidationResult validation = ColonyValidation.ValidateColonyCreation(
            world,
            bodyId,
            raceId,
            requireSurvey && !sourceIsSpaceMaster,
            null,
            skipGravityCheck);
        if (!validation.Success)
        {
            return ColonyEstablishmentResult.Fail(validation.ErrorMessage);
        }

        // Both entities are resolved again after validation, and a null result fails without
        // changing anything.
        IEntityRef? bodyEntity = ColonyValidation.ResolveEntity(world, bodyId);
        IEntityRef? raceEntity = ColonyValidation.ResolveEntity(world, raceId);
        if (bodyEntity is null || raceEntity is null)
        {
            return ColonyEstablishmentResult.Fail("Unable to resolve colony establishment entities.");
        }

        bool raceHasCapital = false;
        // The scan visits every colony, and the |= keeps raceHasCapital true once any colony of
        // this race is marked capital. For example, with preferHomeworldSetup true and an existing
        // capital, the new colony gets IsCapital false and no HomeworldTag.
        world.ForEach((EntityId _, ref ColonyComponent colony) => raceHasCapital |= colony.IsCapital && colony.OwnerRaceId == raceEntity.Id);
        bool isCapital = preferHomeworldSetup && !raceHasCapital;
        // Set replaces any ColonyComponent already on the body. The fighter destination starts as
        // Invalid.
        bodyEntity.Set(new ColonyComponent
        {
            OwnerRaceId = raceEntity.Id,
            FighterDestFleetEntityId = EntityId.Invalid,
            IsCapital = isCapital
        });
        ColonyPoliticalDefaults.EnsurePoliticalState(bodyEntity, isCapital);
        if (isCapital)
        {
            // This tag also makes ColonyAbandonmentCommand refuse to abandon the colony.
            bodyEntity.Set(new HomeworldTag());
        }
        bodyEntity.Set(new ColonyAcademyComponent
        {
            TrainingLevel = CrewTrainingLevel.Level1
        });
        // A negative initialPopulation is clamped, so -500 starts the colony at 0.
        bodyEntity.Set(new PopulationComponent
        {
            Count = Math.Max(0L, initialPopulation),
            GrowthAccumulator = 0
        });
        bodyEntity.Set(new ColonyIndustryCapacityComponent());

        ColonyCostComponent colonyCost = BuildColonyCost(
            world, bodyEntity, raceEntity);
        bodyEntity.Set(colonyCost);

        // ReplicationGroup and ColonySignature are added only when absent, so existing values on
        // the body are kept.
        if (!bodyEntity.Has<ReplicationGroup>())
        {
            bodyEntity.Set(new ReplicationGroup
            {
                GroupId = 0
            });
        }

        if (!bodyEntity.Has<ColonySignature>())
        {
            bodyEntity.Set(new ColonySignature());
        }

        var bodyName = ColonyValidation.GetEntityName(bodyEntity, $"Body {bodyEntity.Id.Id}");
        return ColonyEstablishmentResult.Ok(
            bodyEntity.Id,
            $"Colony established on {bodyName}.");
    }

    /// <summary>
    /// Colony cost stays 0.0 when the body has no BodyEnvironmentComponent. Population capacity is
    /// then computed from the diameter and that cost.
    /// </summary>
    private static ColonyCostComponent BuildColonyCost(
        IWorld world,
        IEntityRef bodyEntity,
        IEntityRef raceEntity)
    {
        // Resolve the species (or an inline default) plus its colonization skill.
        SpeciesComponent speciesComponent = PopulationGrowthRules.ResolveSpeciesOrDefault(
            world,
            raceEntity,
            out EntityId speciesId);
        double colonizationSkill = PopulationGrowthRules.ResolveColonizationSkill(
            world,
            raceEntity.Id);

        double colonyCost = 0.0;
        if (bodyEntity.Has<BodyEnvironmentComponent>())
        {
            ref readonly BodyEnvironmentComponent env = ref bodyEntity.Get<BodyEnvironmentComponent>();
            colonyCost = PopulationGrowthRules.ComputeColonyCost(
                world,
                bodyEntity,
                in env,
                in speciesComponent,
                colonizationSkill);
        }

        double diameterKm = ResolveDiameterInKm(bodyEntity);
        double populationCapacity = PopulationGrowthRules.ComputePopulationCapacity(
            diameterKm,
            colonyCost);

        // When species resolution returns Invalid, the race id is stored as OwnerSpeciesId
        // instead.
        return new ColonyCostComponent
        {
            ColonyCost = colonyCost,
            PopulationCapacity = populationCapacity,
            OwnerSpeciesId = speciesId == EntityId.Invalid ? raceEntity.Id : speciesId
        };
    }

    /// <summary>
    /// DimensionsComponent is preferred; otherwise the diameter is twice the CelestialBodyComponent
    /// radius, so a radius of 3000 gives 6000. Negative values clamp to 0, and a body with neither
    /// component gets 0.
    /// </summary>
    private static double ResolveDiameterInKm(IEntityRef bodyEntity)
    {
        if (bodyEntity.Has<DimensionsComponent>())
        {
            double diameter = bodyEntity.Get<DimensionsComponent>().DiameterInKm;
            return Math.Max(0.0, diameter);
        }

        if (bodyEntity.Has<CelestialBodyComponent>())
        {
            double radiusKm = bodyEntity.Get<CelestialBodyComponent>().Radius;
            return Math.Max(0.0, radiusKm * 2.0);
        }

        return 0.0;
    }
}
