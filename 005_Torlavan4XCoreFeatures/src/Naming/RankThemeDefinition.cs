using System;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.Naming;

/// <summary>
/// A rank theme read from the game registry: the naval and ground rank names of each rank level.
/// </summary>
public sealed class RankThemeDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string[] Aliases { get; set; } = Array.Empty<string>();
    public string? ThemeName { get; set; }
    public RankEntry[] Ranks { get; set; } = Array.Empty<RankEntry>();
}

/// <summary>
/// The names of one rank level. A theme without separate ground ranks leaves the ground names
/// unset, and the naval names stand for both.
/// </summary>
public sealed class RankEntry
{
    public int Level { get; set; }
    public string Naval { get; set; } = string.Empty;
    public string NavalAbbrev { get; set; } = string.Empty;
    public string? Ground { get; set; }
    public string? GroundAbbrev { get; set; }
}
