using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Diplomacy.Systems;
using System.Text.Json;

namespace Torlavan4X.Core.Features.Diplomacy;

/// <summary>
/// Registers the relation component, the three diplomacy systems and the communication command.
/// </summary>
[Feature("torlavan4x.core.diplomacy")]
public sealed class DiplomacyFeature : IFeature
{
    public void OnEnable(IFeatureContext context)
    {
        context.RegisterComponent<DiplomaticRelation>("diplomacy.diplomatic_relation");

        // One provider is passed to all three systems, so they all read the same config.
        var configProvider = new DiplomacyConfigProvider();

        context.RegisterSystem(new CommunicationResolutionSystem(context.Events, configProvider));
        context.RegisterSystem(new DiplomaticPointAccumulationSystem(context.Events, configProvider));
        context.RegisterSystem(new RelationshipThresholdSystem(context.Events, configProvider));

        context.CommandDispatcher.Register("diplomacy.attemptCommunication", static (ctx, payload) =>
        {
            // A JSON payload arrives as a JsonElement and is read from its text. A null payload
            // becomes an empty string, which the deserializer rejects and the catch below logs.
            HandleAttemptCommunication(ctx, payload is JsonElement json ? json.GetRawText() : payload as string ?? "");
        });
    }

    public void OnDisable()
    {
    }

    // Web defaults match the client's camel-case property names.
    private static readonly JsonSerializerOptions RequestSerializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Parses the request and checks the world is present, then sets the player's race's relation
    /// with the other race to attempting communication, creating the relation when the races have
    /// none yet. An established communication is left as it is.
    /// </summary>
    private static void HandleAttemptCommunication(CommandContext ctx, string payload)
    {
        // Any parse or lookup exception is logged, not thrown back to the dispatcher.
        try
        {
            var request = JsonSerializer.Deserialize<AttemptCommunicationRequest>(payload, RequestSerializerOptions);
            if (request is null)
            {
                ctx.Logger.Warn("Diplomacy", "Invalid diplomacy.attemptCommunication request");
                return;
            }

            var world = ctx.Services.GetService(typeof(IWorld)) as IWorld;
            if (world is null)
            {
                ctx.Logger.Warn("Diplomacy", "Game world not available for diplomacy command");
                return;
            }

            var viewerRaceId = ActiveRaceResolver.GetActiveRaceId(world, ctx.ConnectionId);
            var otherRaceId = new EntityId(request.OtherRaceId, 0);
            if (viewerRaceId == EntityId.Invalid || viewerRaceId == otherRaceId
                || world.GetEntity(otherRaceId) is not { } otherRace || !otherRace.Has<RaceComponent>())
            {
                ctx.Logger.Warn("Diplomacy", $"No race {request.OtherRaceId} to attempt communication with");
                return;
            }

            if (DiplomaticRelationRegistry.GetRelationEntity(world, viewerRaceId, otherRaceId) == null)
            {
                double now = 0;
                world.ForEach((EntityId _, ref GameTimeComponent clock) => { now = clock.TotalTime; });
                DiplomaticRelationRegistry.CreateRelation(world, viewerRaceId, otherRaceId, isFixed: false, currentGameTime: now);
            }

            var relationEntity = DiplomaticRelationRegistry.GetRelationEntity(world, viewerRaceId, otherRaceId);
            var relation = relationEntity.Get<DiplomaticRelation>();
            if (relation.CommStatus != CommStatus.Established)
            {
                relation.CommStatus = CommStatus.Attempting;
                relationEntity.Set(relation);
            }

            ctx.Logger.Info("Diplomacy", $"Communication attempt initiated with race {request.OtherRaceId}");
        }
        catch (Exception ex)
        {
            ctx.Logger.LogException("Diplomacy", ex);
        }
    }
}

public class AttemptCommunicationRequest
{
    public int OtherRaceId { get; set; }
}
