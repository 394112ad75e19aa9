/*
 * Holds the mutable UI state of one class design session: the window being open, the current
 * selections, view toggles, the contents and visibility of each modal dialog, and the Sm-prefixed
 * settings. The auto-refresh system reads IsOpen, SelectedTab and SelectedClassId from each entry
 * in ClassDesignUiFeature.SessionStates, keyed by connection. ResetForClose puts most properties
 * back to the values their initializers give. It leaves SpecDisplay, WideView,
 * ShipsInClassDoubleClickMode, SelectedShipsInClassShipId, NamesTextModalOpen, NamesTextContent
 * and TreeExpansionToken as they are, so these survive a close and reopen. A new property that
 * should clear on close needs the same default both in its initializer and in ResetForClose.
 */
namespace Torlavan4X.Core.Features.ClassDesign;

internal sealed class ClassDesignSessionState
{
    public bool IsOpen { get; set; }
    /// <summary>
    /// EntityId.Invalid means no class is selected, and the ships-in-class refresh skips such
    /// sessions.
    /// </summary>
    public Torlavan.Api.EntityId SelectedClassId { get; set; } = Torlavan.Api.EntityId.Invalid;
    public long SelectedHullId { get; set; }
    public string SpecDisplay { get; set; } = "card";
    public string ComponentViewMode { get; set; } = "race";
    public bool ShowObsoleteClasses { get; set; }
    public bool ShowCivilianClasses { get; set; }
    public bool ShowObsoleteComponents { get; set; }
    public bool HighlightObsoleteComponents { get; set; }
    public bool ShowPrototypeComponents { get; set; }
    public bool UseHullCategoryGrouping { get; set; }
    public Torlavan.Api.EntityId SelectedComponentId { get; set; } = Torlavan.Api.EntityId.Invalid;
    public int AddQuantity { get; set; } = 1;
    /// <summary>
    /// Tab index 1 is the one the auto-refresh system treats as the ships-in-class tab.
    /// </summary>
    public int SelectedTab { get; set; }
    public bool WideView { get; set; }
    public double TargetSpeed { get; set; } = 4000.0;
    public double RangeBandValue { get; set; } = 10_000.0;
    public bool ShowBands { get; set; }
    public bool RenameModalOpen { get; set; }
    public string RenameText { get; set; } = string.Empty;
    public bool SelectNameModalOpen { get; set; }
    /// <summary>
    /// Starts at -1, unlike the zero-based defaults around it, and ResetForClose restores -1.
    /// </summary>
    public int SelectNameThemeHandle { get; set; } = -1;
    public string SelectNameValue { get; set; } = string.Empty;
    public bool NewHullModalOpen { get; set; }
    /// <summary>
    /// Counts from 1, and closing the window returns it to 1.
    /// </summary>
    public int NewHullModalStep { get; set; } = 1;
    public string NewHullName { get; set; } = string.Empty;
    public string NewHullInput { get; set; } = string.Empty;
    public long SelectedOrdnanceDesignId { get; set; }
    /// <summary>
    /// Kept as raw text, unlike OrdnanceAddQuantity, which holds an already parsed int.
    /// </summary>
    public string OrdnanceTemplateQuantity { get; set; } = "1";
    public int OrdnanceAddQuantity { get; set; } = 1;
    public bool ShowObsoleteMissiles { get; set; }
    public bool ShowObsoleteFighters { get; set; }
    public bool NoMissileSizeRestriction { get; set; }
    public string ShipsInClassDoubleClickMode { get; set; } = "ship";
    public bool ShowComponentSummary { get; set; } = true;
    public long SelectedShipsInClassShipId { get; set; }
    public bool NamesTextModalOpen { get; set; }
    public string NamesTextContent { get; set; } = string.Empty;
    public bool WarnModalOpen { get; set; }
    public string WarnModalMessage { get; set; } = string.Empty;
    public bool DeleteConfirmModalOpen { get; set; }
    public string DeleteConfirmClassName { get; set; } = string.Empty;
    public string TreeExpansionToken { get; set; } = string.Empty;
    public bool RenameCompModalOpen { get; set; }
    public string RenameCompText { get; set; } = string.Empty;
    public bool DeploymentModalOpen { get; set; }
    public string DeploymentModalValue { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "months", and ResetForClose restores that text.
    /// </summary>
    public string DeploymentModalUnit { get; set; } = "months";
    public bool AddAmountModalOpen { get; set; }
    public string AddAmountInput { get; set; } = string.Empty;
    public long AddAmountDesignId { get; set; }
    public string AddAmountAction { get; set; } = "add";
    public int SmShipCount { get; set; } = 1;
    public bool SmIncludeParasites { get; set; }
    public bool SmIncludeTemplates { get; set; }
    public bool SmEnterShipNames { get; set; }
    public string SmShipNamesText { get; set; } = string.Empty;
    public bool SmAssignMothership { get; set; }
    public long SmMothershipClassId { get; set; }
    public long SmMothershipId { get; set; }
    public bool SmAssignSquadron { get; set; }
    public long SmSquadronId { get; set; }
    /// <summary>
    /// Defaults to -1, while the other Sm ids default to 0. Both values are restored on close.
    /// </summary>
    public long SmFleetId { get; set; } = -1;

    /// <summary>
    /// Closing clears every modal flag and its text, so no dialog reappears open on the next open.
    /// </summary>
    public void ResetForClose()
    {
        IsOpen = false;
        SelectedClassId = Torlavan.Api.EntityId.Invalid;
        SelectedHullId = 0;
        ComponentViewMode = "race";
        ShowObsoleteClasses = false;
        ShowCivilianClasses = false;
        ShowObsoleteComponents = false;
        HighlightObsoleteComponents = false;
        ShowPrototypeComponents = false;
        UseHullCategoryGrouping = false;
        SelectedComponentId = Torlavan.Api.EntityId.Invalid;
        AddQuantity = 1;
        SelectedTab = 0;
        TargetSpeed = 4000.0;
        RangeBandValue = 10_000.0;
        ShowBands = false;
        RenameModalOpen = false;
        RenameText = string.Empty;
        SelectNameModalOpen = false;
        SelectNameThemeHandle = -1;
        SelectNameValue = string.Empty;
        NewHullModalOpen = false;
        NewHullModalStep = 1;
        NewHullName = string.Empty;
        NewHullInput = string.Empty;
        SelectedOrdnanceDesignId = 0;
        OrdnanceTemplateQuantity = "1";
        OrdnanceAddQuantity = 1;
        ShowObsoleteMissiles = false;
        ShowObsoleteFighters = false;
        NoMissileSizeRestriction = false;
        ShowComponentSummary = true;
        WarnModalOpen = false;
        WarnModalMessage = string.Empty;
        DeleteConfirmModalOpen = false;
        DeleteConfirmClassName = string.Empty;
        RenameCompModalOpen = false;
        RenameCompText = string.Empty;
        DeploymentModalOpen = false;
        DeploymentModalValue = string.Empty;
        DeploymentModalUnit = "months";
        AddAmountModalOpen = false;
        AddAmountInput = string.Empty;
        AddAmountDesignId = 0;
        AddAmountAction = "add";
        SmShipCount = 1;
        SmIncludeParasites = false;
        SmIncludeTemplates = false;
        SmEnterShipNames = false;
        SmAssignMothership = false;
        SmMothershipClassId = 0;
        SmMothershipId = 0;
        SmAssignSquadron = false;
        SmSquadronId = 0;
        SmFleetId = -1;
        SmShipNamesText = string.Empty;
    }
}
