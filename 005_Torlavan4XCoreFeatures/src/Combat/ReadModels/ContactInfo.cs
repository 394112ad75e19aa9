using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.ReadModels;

/// <summary>
/// Lightweight DTO for a known contact.
/// </summary>
internal sealed record ContactInfo(
    EntityId TargetEntityId,
    string Label,
    string RaceName);
