/*
 * Components for stored plans, each with id, type, state, version, update time and a JSON payload,
 * and for attention items, where severity 255 marks an item resolved.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Programs.Components;

public struct PlanDefinition : IComponent
{
    public FixedString128 PlanId;
    public FixedString128 Type;
    public PlanState State;
    public int Version;
    public double UpdatedAtSeconds;
}

public struct PlanPayload : IComponent
{
    public FixedString4096 Json;
}

public struct AttentionItem : IComponent
{
    public const byte ResolvedSeverityMarker = 255;

    public FixedString128 Key;
    public FixedString128 Source;
    public byte Severity;
    public FixedString512 Message;
    public EntityId TargetId;
}

/// <summary>
/// Byte-backed; Draft is 0, the default value.
/// </summary>
public enum PlanState : byte
{
    Draft,
    Active,
    Archived
}
