using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Naming;

/// <summary>
/// A naming theme read from the game registry: a list of names of one category (ship classes,
/// ship names, leader last names, ...). Leader first-name themes carry their names with a gender in
/// <see cref="FirstNames"/>.
/// </summary>
public sealed class NamingThemeDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string[] Aliases { get; set; } = Array.Empty<string>();
    public NamingThemeCategory Category { get; set; }
    /// <summary>Shown in theme pickers; when blank the id is shown instead.</summary>
    public string? Description { get; set; }
    public string[] Names { get; set; } = Array.Empty<string>();
    public LeaderFirstNameEntry[] FirstNames { get; set; } = Array.Empty<LeaderFirstNameEntry>();
}

/// <summary>
/// One first name of a leader first-name theme.
/// </summary>
public sealed class LeaderFirstNameEntry
{
    public string Name { get; set; } = string.Empty;
    public LeaderGender Gender { get; set; }
}
