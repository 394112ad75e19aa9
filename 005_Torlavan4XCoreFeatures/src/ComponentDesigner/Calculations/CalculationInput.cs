namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// The designer's choices that a component calculator works from: the category, the tech chosen
/// in each slot (-1 for an empty slot), the radio selection, the option toggles and the values
/// picked in virtual (non-tech) dropdowns, keyed by dropdown index.
/// </summary>
public sealed class CalculationInput
{
    public CalculationInput(
        string categoryId,
        int[] techHandles,
        int radioSelection,
        bool[] toggles,
        Dictionary<int, double>? virtualValues)
    {
        CategoryId = categoryId;
        SelectedTechHandles = techHandles ?? [];
        RadioSelection = radioSelection;
        Toggles = toggles ?? [];
        EffectiveVirtualValues = virtualValues ?? new Dictionary<int, double>();
    }

    public string CategoryId { get; }

    /// <summary>Tech handle per slot; negative for a slot with no tech.</summary>
    public int[] SelectedTechHandles { get; }

    public int RadioSelection { get; }

    /// <summary>Designer option toggles (show next tech, no name update).</summary>
    public bool[] Toggles { get; }

    /// <summary>Virtual dropdown values by dropdown index; empty when none were given.</summary>
    public IReadOnlyDictionary<int, double> EffectiveVirtualValues { get; }
}
