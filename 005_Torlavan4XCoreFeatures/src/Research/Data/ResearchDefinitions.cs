using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.Research.Data;

/// <summary>
/// A research field (for example Power and Propulsion), read from the game registry. Fields group
/// the research categories and the technologies.
/// </summary>
public sealed class ResearchFieldDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Abbreviation { get; set; } = string.Empty;

    /// <summary>
    /// Fields marked so are left out of the lists shown to players.
    /// </summary>
    public bool DoNotDisplay { get; set; }

    public string[] Aliases { get; set; } = [];
}

/// <summary>
/// A research category: one kind of component or technology line inside a research field, with
/// what the component designer needs to build designs of it.
/// </summary>
public sealed class ResearchCategoryDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The numeric category id of the source data; 0 when absent.
    /// </summary>
    public int CategoryId { get; set; }

    /// <summary>
    /// The field this category belongs to, in any spelling the field index knows.
    /// </summary>
    public string ResearchFieldId { get; set; } = string.Empty;

    public string? CalculationId { get; set; }
    public string? NoteField { get; set; }
    public int Components { get; set; }

    /// <summary>
    /// Group of the class summary; 0 is "Other".
    /// </summary>
    public int ClassSummaryGroupId { get; set; }

    public string ComponentTypeKey { get; set; } = string.Empty;
    public int CompanyNameType { get; set; }

    // Technology type offered by each of the eight designer dropdowns, 0 for an unused slot.
    public int SourceTechType0 { get; set; }
    public int SourceTechType1 { get; set; }
    public int SourceTechType2 { get; set; }
    public int SourceTechType3 { get; set; }
    public int SourceTechType4 { get; set; }
    public int SourceTechType5 { get; set; }
    public int SourceTechType6 { get; set; }
    public int SourceTechType7 { get; set; }

    // Sort value of each dropdown slot.
    public int Sort0 { get; set; }
    public int Sort1 { get; set; }
    public int Sort2 { get; set; }
    public int Sort3 { get; set; }
    public int Sort4 { get; set; }
    public int Sort5 { get; set; }
    public int Sort6 { get; set; }
    public int Sort7 { get; set; }

    public int RadioNumber { get; set; }
    public string? RadioText { get; set; }
    public string[]? DropdownLabels { get; set; }

    /// <summary>
    /// Dropdowns whose values are generated rather than taken from technologies, keyed by slot
    /// number ("0" to "7").
    /// </summary>
    public Dictionary<string, VirtualDropdownDefinition>? VirtualDropdowns { get; set; }

    /// <summary>
    /// The stat groups the designer's spec card shows for this category.
    /// </summary>
    public List<StatGroupDefinition>? StatGroups { get; set; }

    public string[] Aliases { get; set; } = [];
}

/// <summary>
/// A designer dropdown filled with generated numbers: tiers of Start to End in Step increments, or
/// a number input when InputType is "number".
/// </summary>
public sealed class VirtualDropdownDefinition
{
    public string? Label { get; set; }
    public string? InputType { get; set; }
    public double DefaultValue { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public string LabelFormat { get; set; } = string.Empty;

    /// <summary>
    /// The label shown for the value 1.0, when set.
    /// </summary>
    public string? LabelNormal { get; set; }

    public List<VirtualDropdownTier> Tiers { get; set; } = new();
}

/// <summary>
/// One range of a virtual dropdown. A positive TechTypeIdMin or TechTypeIdMax lets unlocked
/// technologies of that type move the bound.
/// </summary>
public sealed class VirtualDropdownTier
{
    public double Start { get; set; }
    public double End { get; set; }
    public double Step { get; set; }
    public int TechTypeIdMin { get; set; }
    public int TechTypeIdMax { get; set; }
}

/// <summary>
/// A titled group of stats on a component spec card.
/// </summary>
public sealed class StatGroupDefinition
{
    public string GroupLabel { get; set; } = string.Empty;
    public List<StatDefinition> Stats { get; set; } = new();
}

/// <summary>
/// One stat row: the stat key, its label, a .NET number format and an optional unit.
/// </summary>
public sealed class StatDefinition
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Format { get; set; }
    public string? Unit { get; set; }
}
