using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// A chosen research target for one NPC: the technology id, its cost and its research field.
/// </summary>
public sealed record NpcResearchDecision(string TechId, int Cost, FixedString32 Field);
