/*
 * Forces a diplomatic status between two races in both directions. Execute checks the three string
 * arguments and resolves each race by numeric id or by name. It rejects a pair that is the same
 * race, parses the status and takes points from the arguments or from a per-status default. It
 * then makes sure both directional relation entities exist before writing either side. ApplyToFace
 * then writes the same status and points on each side.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Diplomacy;
using Torlavan4X.Core.Features.Diplomacy.Components;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Staged diplomacy verb: force a diplomatic posture between two races,
/// symmetrically, by mutating BOTH viewer→other relation entities
/// (<see cref="DiplomaticRelationRegistry"/> is directional).
///
/// A missing relation is created on demand via
/// <see cref="DiplomaticRelationRegistry.CreateRelation"/> with the current
/// <c>GameTimeComponent.TotalTime</c>.
/// </summary>
public sealed class SetRelationVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "set_relation";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["race_a", "race_b", "status"],
          "properties": {
            "race_a": { "type": "string", "description": "Race name or integer entity id." },
            "race_b": { "type": "string", "description": "Race name or integer entity id." },
            "status": { "type": "string", "enum": ["Hostile", "Neutral", "Friendly", "Allied"], "description": "Diplomatic status to apply to BOTH directions." },
            "points": { "type": "number", "description": "Optional DiplomaticPoints override (both directions). Defaults: Hostile=-1000, Neutral=0, Friendly=50, Allied=100." },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        // Each operand must be a JSON string, so a numeric id has to be sent quoted (for example
        // "42"); a bare JSON number fails here.
        if (!args.TryGetProperty("race_a", out JsonElement raceAEl) || raceAEl.ValueKind != JsonValueKind.String)
        {
            return StageResult.Failure("Missing required argument 'race_a' (race name or integer entity id).");
        }
        if (!args.TryGetProperty("race_b", out JsonElement raceBEl) || raceBEl.ValueKind != JsonValueKind.String)
        {
            return StageResult.Failure("Missing required argument 'race_b' (race name or integer entity id).");
        }
        if (!args.TryGetProperty("status", out JsonElement statusEl) || statusEl.ValueKind != JsonValueKind.String)
        {
            return StageResult.Failure("Missing required argument 'status' (Hostile|Neutral|Friendly|Allied).");
        }

        EntityId raceA = ResolveRaceId(ctx, raceAEl.GetString()!);
        EntityId raceB = ResolveRaceId(ctx, raceBEl.GetString()!);
        // Both races are resolved first and then checked in order, so when both fail the error
        // names race_a.
        if (raceA == EntityId.Invalid)
        {
            return StageResult.Failure($"Could not resolve race '{raceAEl.GetString()}'.");
        }
        if (raceB == EntityId.Invalid)
        {
            return StageResult.Failure($"Could not resolve race '{raceBEl.GetString()}'.");
        }
        // A race paired with itself is refused, whether it was given by name or by id, because
        // both forms resolve to the same EntityId.
        if (raceA == raceB)
        {
            return StageResult.Failure("race_a and race_b must differ.");
        }

        string statusText = statusEl.GetString()!;
        // Parsing ignores case, so "allied" and "Allied" give the same status.
        if (!TryParseStatus(statusText, out DiplomaticStatus status))
        {
            return StageResult.Failure($"Unknown status '{statusText}'. Use Hostile|Neutral|Friendly|Allied.");
        }

        // An explicit numeric 'points' overrides the default. A value that is not a number, such
        // as the string "50", is ignored and the status default is used; for example, Friendly
        // gives 50.
        double points = args.TryGetProperty("points", out JsonElement pointsEl) && pointsEl.ValueKind == JsonValueKind.Number
            ? pointsEl.GetDouble()
            : DefaultPointsFor(status);

        IWorld world = ctx.World;
        // Both relations are created before either side is written, so each ApplyToFace call finds
        // an entity to look up.
        EnsureRelation(world, viewer: raceA, other: raceB);
        EnsureRelation(world, viewer: raceB, other: raceA);

        ApplyToFace(world, raceA, raceB, status, points);
        ApplyToFace(world, raceB, raceA, status, points);

        ctx.Logger?.Info("Stagecraft", $"set_relation: '{NameFor(ctx, raceA)}' <-> '{NameFor(ctx, raceB)}' = {status} (points={points}).");
        return StageResult.Success(data: new
        {
            raceA = new { id = raceA.Id, name = NameFor(ctx, raceA) },
            raceB = new { id = raceB.Id, name = NameFor(ctx, raceB) },
            status = status.ToString(),
            points,
            updated = true
        });
    }

    /// <summary>Creates a viewer→other relation entity on demand (no contact), stamped at the current game time.</summary>
    private static void EnsureRelation(IWorld world, EntityId viewer, EntityId other)
    {
        // An existing relation is left in place; ApplyToFace later overwrites only its status,
        // points and contact fields.
        if (DiplomaticRelationRegistry.GetRelationEntity(world, viewer, other) != null)
        {
            return;
        }

        double now = 0;
        // The time comes from whichever entity has a GameTimeComponent. If several do, the last
        // one visited wins; if none does, the relation is stamped at time 0.
        world.ForEach((EntityId _, ref GameTimeComponent clock) => { now = clock.TotalTime; });
        DiplomaticRelationRegistry.CreateRelation(world, viewer, other, isFixed: false, currentGameTime: now);
    }

    /// <summary>
    /// Writes the relation slice viewer→other (the face the viewer reads).
    /// Status/points set explicitly (no derived clamping). A Neutral link
    /// with no prior contact gets the first-contact CommStatus posture
    /// (<see cref="CommStatus.Attempting"/> + a first-detection time); any
    /// other status leaves CommStatus untouched.
    /// </summary>
    private static void ApplyToFace(IWorld world, EntityId viewer, EntityId other, DiplomaticStatus status, double points)
    {
        IEntityRef? entity = DiplomaticRelationRegistry.GetRelationEntity(world, viewer, other);
        if (entity == null || !entity.Has<DiplomaticRelation>())
        {
            return;
        }

        DiplomaticRelation relation = entity.Get<DiplomaticRelation>();
        // Status and points are assigned directly with no clamping, so a pair such as Hostile with
        // 500 points is stored as given.
        relation.DiplomaticStatus = status;
        relation.DiplomaticPoints = points;

        // Only Neutral on a link with no communication yet starts first contact. FirstDetectedTime
        // becomes 1 only while it is still 0, so an earlier detection time is kept.
        if (status == DiplomaticStatus.Neutral && relation.CommStatus == CommStatus.None)
        {
            relation.CommStatus = CommStatus.Attempting;
            if (relation.FirstDetectedTime == 0)
            {
                relation.FirstDetectedTime = 1;
            }
        }

        entity.Set(relation);
    }

    /// <summary>
    /// These defaults apply only when no numeric 'points' is given; any other enum value falls to
    /// 0.
    /// </summary>
    private static double DefaultPointsFor(DiplomaticStatus status) => status switch
    {
        DiplomaticStatus.Hostile => -1000,
        DiplomaticStatus.Neutral => 0,
        DiplomaticStatus.Friendly => 50,
        DiplomaticStatus.Allied => 100,
        _ => 0
    };

    private static bool TryParseStatus(string text, out DiplomaticStatus status) =>
        System.Enum.TryParse(text, ignoreCase: true, out status);

    /// <summary>Resolves a race operand: integer entity id direct, else <see cref="IWorldLookup.GetRaceByName"/>.</summary>
    private static EntityId ResolveRaceId(StageContext ctx, string input)
    {
        // A numeric input is used as an id only when an entity with that id exists, and the
        // entity's kind is not checked. Any other input goes to the name lookup.
        if (int.TryParse(input, out int rawId) && ctx.World.GetEntity(new EntityId(rawId)) != null)
        {
            return new EntityId(rawId);
        }

        // Any exception from the name lookup counts as no match and gives Invalid.
        try
        {
            return ctx.Lookup.GetRaceByName(input);
        }
        catch
        {
            return EntityId.Invalid;
        }
    }

    /// <summary>Names a race by <see cref="MetadataComponent.Name"/>, else its id.</summary>
    private static string NameFor(StageContext ctx, EntityId raceId)
    {
        // Falls back to the id as text, for example "42", when the entity has no
        // MetadataComponent.
        IEntityRef? entity = ctx.World.GetEntity(raceId);
        if (entity != null && entity.Has<MetadataComponent>())
        {
            return entity.Get<MetadataComponent>().Name.ToString();
        }

        return raceId.Id.ToString();
    }
}
