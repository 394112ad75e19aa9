using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Diplomacy.Components;

/// <summary>
/// Diplomatic Status vocabulary (SPEC p.778-779).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiplomaticStatus
{
    /// <summary>
    /// Hostile is the default value, so a zeroed relation reads as hostile.
    /// </summary>
    Hostile,
    Neutral,
    Friendly,
    Allied,
    /// <summary>
    /// Another name of Hostile: races at war are hostile.
    /// </summary>
    War = Hostile
}
