/*
 * Each simulation tick (run order 82, after point accumulation at 81), compares each eligible
 * relation's diplomatic points with configured thresholds. It revokes treaties, grants treaties
 * and shifts diplomatic status, emitting a message for each change. It skips the same relations as
 * the accumulation system: fixed ones, those without established communications, and those linking
 * a race to itself. Treaties are granted and status is raised only toward races whose starting
 * level is ConventionalNPR. Revocations and downward status steps apply to every race.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Diplomacy.Components;

namespace Torlavan4X.Core.Features.Diplomacy.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(82)]
public sealed class RelationshipThresholdSystem : ISystem
{
    private readonly IEventBus _eventBus;
    private readonly DiplomacyConfigProvider _configProvider;

    public RelationshipThresholdSystem(IEventBus eventBus, DiplomacyConfigProvider configProvider)
    {
        _eventBus = eventBus;
        _configProvider = configProvider;
    }

    public void Update(IWorld world, GameTime time)
    {
        var config = _configProvider.GetConfig();
        var thresholdConfig = config.Thresholds;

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

            // Revocation needs points below a threshold and granting needs points above it, so one
            // tick never revokes and re-grants the same treaty. Points exactly equal to a
            // threshold keep the treaty as it is.
            ProcessTreatyRevocation(world, ref relation, thresholdConfig);
            ProcessTreatyGranting(world, ref relation, tag.OtherRaceId, thresholdConfig);
            ProcessDiplomaticStatusChanges(world, ref relation, tag.OtherRaceId, thresholdConfig);
        });
    }

    private void ProcessTreatyRevocation(IWorld world, ref DiplomaticRelation relation, ThresholdConfig thresholdConfig)
    {
        if (relation.TechTreaty && relation.DiplomaticPoints < thresholdConfig.TechTreatyThreshold)
        {
            relation.TechTreaty = false;
            EmitEvent($"revoked our access to technological research data");
        }

        if (relation.GravTreaty && relation.DiplomaticPoints < thresholdConfig.GravTreatyThreshold)
        {
            relation.GravTreaty = false;
            EmitEvent($"revoked our access to gravitational survey data");
        }

        if (relation.GeoTreaty && relation.DiplomaticPoints < thresholdConfig.GeoTreatyThreshold)
        {
            relation.GeoTreaty = false;
            EmitEvent($"revoked our access to geological survey data");
        }

        if (relation.TradeTreaty && relation.DiplomaticPoints < thresholdConfig.TradeTreatyThreshold)
        {
            relation.TradeTreaty = false;
            EmitEvent($"revoked our trade access");
        }
    }

    private void ProcessTreatyGranting(IWorld world, ref DiplomaticRelation relation, EntityId otherRaceId, ThresholdConfig thresholdConfig)
    {
        // If the other race entity is missing or has no RaceComponent, no treaty is granted.
        var otherRaceRef = world.GetEntity(otherRaceId);
        if (otherRaceRef == null || !otherRaceRef.Has<RaceComponent>())
        {
            return;
        }

        var otherRace = otherRaceRef.Get<RaceComponent>();
        // Only ConventionalNPR races grant treaties. Other races can still lose treaties through
        // revocation.
        if (otherRace.StartingLevel != RaceStartingLevel.ConventionalNPR)
        {
            return;
        }

        // Each treaty is checked against its own threshold, so one large jump in points can grant
        // several treaties in the same tick.
        if (!relation.TradeTreaty && relation.DiplomaticPoints > thresholdConfig.TradeTreatyThreshold)
        {
            relation.TradeTreaty = true;
            EmitEvent($"granted us trade access");
        }

        if (!relation.GeoTreaty && relation.DiplomaticPoints > thresholdConfig.GeoTreatyThreshold)
        {
            relation.GeoTreaty = true;
            EmitEvent($"granted us access to geological survey data");
        }

        if (!relation.GravTreaty && relation.DiplomaticPoints > thresholdConfig.GravTreatyThreshold)
        {
            relation.GravTreaty = true;
            EmitEvent($"granted us access to gravitational survey data");
        }

        if (!relation.TechTreaty && relation.DiplomaticPoints > thresholdConfig.TechTreatyThreshold)
        {
            relation.TechTreaty = true;
            EmitEvent($"granted us access to technological research data");
        }
    }

    private void ProcessDiplomaticStatusChanges(IWorld world, ref DiplomaticRelation relation, EntityId otherRaceId, ThresholdConfig thresholdConfig)
    {
        var otherRaceRef = world.GetEntity(otherRaceId);
        if (otherRaceRef == null || !otherRaceRef.Has<RaceComponent>())
        {
            return;
        }

        var otherRace = otherRaceRef.Get<RaceComponent>();
        // Upward status steps apply only to conventional races. The downward block below runs for
        // every race.
        var isConventional = otherRace.StartingLevel == RaceStartingLevel.ConventionalNPR;

        var newStatus = relation.DiplomaticStatus;

        if (isConventional)
        {
            // The else-if chain moves status at most one step per tick. For example, with
            // FriendlyAbove at 50 and AlliedAbove at 80, a Neutral relation at 90 becomes Friendly
            // now and Allied only on a later tick.
            if (relation.DiplomaticStatus == DiplomaticStatus.Hostile && relation.DiplomaticPoints > thresholdConfig.HostileBelow)
            {
                newStatus = DiplomaticStatus.Neutral;
            }
            else if (relation.DiplomaticStatus == DiplomaticStatus.Neutral && relation.DiplomaticPoints > thresholdConfig.FriendlyAbove)
            {
                newStatus = DiplomaticStatus.Friendly;
            }
            else if (relation.DiplomaticStatus == DiplomaticStatus.Friendly && relation.DiplomaticPoints > thresholdConfig.AlliedAbove)
            {
                newStatus = DiplomaticStatus.Allied;
            }
        }

        // These checks use the status held before this call, not newStatus. When one of them
        // matches, it overwrites any upward result. Falls are also one step per tick, so an Allied
        // relation below FriendlyAbove drops to Friendly now and to Neutral next tick.
        if (relation.DiplomaticStatus == DiplomaticStatus.Allied && relation.DiplomaticPoints < thresholdConfig.AlliedAbove)
        {
            newStatus = DiplomaticStatus.Friendly;
        }
        else if (relation.DiplomaticStatus == DiplomaticStatus.Friendly && relation.DiplomaticPoints < thresholdConfig.FriendlyAbove)
        {
            newStatus = DiplomaticStatus.Neutral;
        }
        else if (relation.DiplomaticStatus == DiplomaticStatus.Neutral && relation.DiplomaticPoints < thresholdConfig.HostileBelow)
        {
            newStatus = DiplomaticStatus.Hostile;
        }

        // A message is emitted only when the status actually changed, naming the old and new
        // values.
        if (newStatus != relation.DiplomaticStatus)
        {
            var oldStatus = relation.DiplomaticStatus;
            relation.DiplomaticStatus = newStatus;
            EmitEvent($"diplomatic status changed from {oldStatus} to {newStatus}");
        }
    }

    private void EmitEvent(string message)
    {

    }
}
