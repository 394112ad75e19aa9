/*
 * Each simulation tick (run order 81), adjusts the diplomatic points of every relation entity that
 * is not fixed, has established communications and links two different races. The other race's
 * species xenophobia scales the gains and sets the decay rates. If either race holds a sensor
 * contact on the other, points grow from treaty and status bonuses read from the relation in the
 * swapped direction. Otherwise nonzero points decay toward zero.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Sensors.Components;

namespace Torlavan4X.Core.Features.Diplomacy.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(81)]
public sealed class DiplomaticPointAccumulationSystem : ISystem
{
    private readonly IEventBus _eventBus;
    private readonly DiplomacyConfigProvider _configProvider;

    public DiplomaticPointAccumulationSystem(IEventBus eventBus, DiplomacyConfigProvider configProvider)
    {
        _eventBus = eventBus;
        _configProvider = configProvider;
    }

    public void Update(IWorld world, GameTime time)
    {
        var config = _configProvider.GetConfig();
        var pointConfig = config.PointAccumulation;
        // The tick's share of a year, so the yearly bonus and decay rates in the config scale with
        // tick length.
        var yearFraction = time.DeltaTime / pointConfig.TicksPerYear;

        world.ForEach<DiplomaticRelation, DiplomaticRelationTag>((EntityId id, ref DiplomaticRelation relation, ref DiplomaticRelationTag tag) =>
        {
            if (relation.IsFixedRelation || relation.CommStatus != CommStatus.Established)
            {
                return;
            }

            if (tag.ViewerRaceId == tag.OtherRaceId)
            {
                return;
            }

            var otherRaceRef = world.GetEntity(tag.OtherRaceId);
            // Relations whose other race is missing or has no species data are left unchanged this
            // tick.
            if (otherRaceRef == null || !otherRaceRef.Has<SpeciesComponent>())
            {
                return;
            }

            var otherSpecies = otherRaceRef.Get<SpeciesComponent>();
            // Higher xenophobia shrinks gains. Xenophobia 30 gives a factor of 0.7. Xenophobia 100
            // gives 0, which is raised to the configured minimum.
            var xenophobiaFactor = Math.Max(pointConfig.XenophobiaFactorMinimum, 1.0 - (otherSpecies.Xenophobia / 100.0));

            // Contact is searched for each relation across all SensorContact entities, so the cost
            // grows with relations times contacts.
            if (HasMutualContact(world, tag.ViewerRaceId, tag.OtherRaceId))
            {
                AccumulateDiplomaticPoints(world, ref relation, yearFraction, xenophobiaFactor, pointConfig);
            }
            else
            {
                if (relation.DiplomaticPoints != 0.0)
                {
                    ApplyPointDecay(ref relation, yearFraction, otherSpecies.Xenophobia, pointConfig);
                }
            }
        });
    }

    private void AccumulateDiplomaticPoints(IWorld world, ref DiplomaticRelation relation, double yearFraction, double xenophobiaFactor, PointAccumulationConfig pointConfig)
    {
        var totalPoints = 0.0;

        // Bonuses come from the relation fetched with the two race ids swapped, but they are added
        // to this relation's points. If that relation does not exist, nothing is added.
        var inboundBase = DiplomaticRelationRegistry.GetRelation(world, relation.OtherRaceId, relation.ViewerRaceId);
        if (!inboundBase.HasValue)
        {
            return;
        }

        if (inboundBase.Value.TradeTreaty)
        {
            // Example: a Trade bonus of 10 per year, a yearFraction of 0.1 and a factor of 0.7 add
            // 0.7 points.
            totalPoints += (pointConfig.TreatyBonuses.Trade * yearFraction) * xenophobiaFactor;
        }
        if (inboundBase.Value.GeoTreaty)
        {
            totalPoints += (pointConfig.TreatyBonuses.Geo * yearFraction) * xenophobiaFactor;
        }
        if (inboundBase.Value.GravTreaty)
        {
            totalPoints += (pointConfig.TreatyBonuses.Grav * yearFraction) * xenophobiaFactor;
        }
        if (inboundBase.Value.TechTreaty)
        {
            totalPoints += (pointConfig.TreatyBonuses.Tech * yearFraction) * xenophobiaFactor;
        }

        // Friendly and Allied bonuses exclude each other. Other statuses add nothing.
        if (inboundBase.Value.DiplomaticStatus == DiplomaticStatus.Friendly)
        {
            totalPoints += (pointConfig.RelationshipBonuses.Friendly * yearFraction) * xenophobiaFactor;
        }
        else if (inboundBase.Value.DiplomaticStatus == DiplomaticStatus.Allied)
        {
            totalPoints += (pointConfig.RelationshipBonuses.Allied * yearFraction) * xenophobiaFactor;
        }

        relation.DiplomaticPoints += totalPoints;
    }

    private void ApplyPointDecay(ref DiplomaticRelation relation, double yearFraction, double alienXenophobia, PointAccumulationConfig pointConfig)
    {
        // Positive points fall by xenophobia per year, and negative points rise by 100 minus
        // xenophobia per year. Both are clamped so points never cross zero. With xenophobia 40 and
        // a yearFraction of 0.1, 5 becomes 1, and -3 becomes 0 rather than +3.
        if (relation.DiplomaticPoints > 0.0)
        {
            var delta = alienXenophobia * yearFraction;
            relation.DiplomaticPoints = Math.Max(0.0, relation.DiplomaticPoints - delta);
        }
        else if (relation.DiplomaticPoints < 0.0)
        {
            var delta = (100.0 - alienXenophobia) * yearFraction;
            relation.DiplomaticPoints = Math.Min(0.0, relation.DiplomaticPoints + delta);
        }
    }

    private bool HasMutualContact(IWorld world, EntityId viewerRaceId, EntityId otherRaceId)
    {
        var found = false;
        world.ForEach<SensorContact>((EntityId id, ref SensorContact contact) =>
        {
            // Once a match is found the remaining callbacks return early. ForEach still visits
            // every contact entity.
            if (found)
            {
                return;
            }
            // Either race detecting the other counts. Faction ids are compared with the Id of each
            // race's EntityId.
            if ((contact.DetectingFactionId == viewerRaceId.Id && contact.ContactFactionId == otherRaceId.Id) ||
                (contact.DetectingFactionId == otherRaceId.Id && contact.ContactFactionId == viewerRaceId.Id))
            {
                found = true;
            }
        });
        return found;
    }
}
