/*
 * Holds plain mutable properties with no logic of their own, so every default below is what a new
 * session starts with. The ground forces UI collectors read their selections from it:
 * StoWeaponRowCollector compares DraftStoWeaponDesignEntityId to mark the chosen weapon row.
 * SelectedElementUnitsReader and TemplateSummaryBuilder filter template elements by
 * SelectedTemplateId, and the readers also match on SelectedUnitTypeId.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat;

/// <summary>
/// Per-connection state of the ground forces screens: selections, the drafts of the unit class,
/// template and formation editors, the open modals and the order of battle display options.
/// </summary>
internal sealed class GroundForcesSessionState
{
    /// <summary>
    /// The class has no methods, so nothing here resets the other fields while the screens are
    /// closed.
    /// </summary>
    public bool IsOpen { get; set; }
    public int SelectedTabIndex { get; set; }
    /// <summary>
    /// Invalid means the viewer's own race.
    /// </summary>
    public EntityId SelectedRaceId { get; set; } = EntityId.Invalid;
    public string StatusMessage { get; set; } = string.Empty;
    /// <summary>
    /// Stays at default(DateTime) until a status is first set.
    /// </summary>
    public DateTime StatusUpdatedUtc { get; set; }
    /// <summary>
    /// Each modal's open flag sits beside the strings it edits; those strings start empty rather
    /// than null, so a text field bound to them never receives null.
    /// </summary>
    public bool WarnModalOpen { get; set; }
    public string WarnModalMessage { get; set; } = string.Empty;

    // Unit class designer.
    public EntityId SelectedUnitTypeId { get; set; } = EntityId.Invalid;
    public GroundUnitBaseType DraftBaseType { get; set; } = GroundUnitBaseType.Infantry;
    public int DraftArmourType { get; set; }
    /// <summary>
    /// Slot 0 mirrors SelectedComponentTypeId; -1 marks an empty slot.
    /// </summary>
    public int[] DraftComponents { get; set; } = [-1, -1, -1, -1];
    /// <summary>
    /// -1 means no component chosen, the same marker DraftComponents uses for an empty slot.
    /// </summary>
    public int SelectedComponentTypeId { get; set; } = -1;
    /// <summary>
    /// A HashSet holds each capability id at most once, so adding the same capability twice leaves
    /// the set unchanged.
    /// </summary>
    public HashSet<int> DraftCapabilities { get; set; } = [];
    public string DraftUnitClassName { get; set; } = string.Empty;
    public bool DraftNonCombat { get; set; }
    public bool DraftPointDefence { get; set; }
    public bool DraftIncludeEccm { get; set; }
    /// <summary>
    /// StoWeaponRowCollector marks the weapon row whose design id equals this value as selected,
    /// and Invalid leaves every row unselected.
    /// </summary>
    public EntityId DraftStoWeaponDesignEntityId { get; set; } = EntityId.Invalid;
    public bool RenameUnitModalOpen { get; set; }
    public string RenameUnitName { get; set; } = string.Empty;

    // Unit series.
    public EntityId SelectedSeriesEntityId { get; set; } = EntityId.Invalid;
    public EntityId SelectedSeriesLinkEntityId { get; set; } = EntityId.Invalid;
    public EntityId SelectedSeriesReadoutClassId { get; set; } = EntityId.Invalid;
    public bool SeriesCreateModalOpen { get; set; }
    public string DraftSeriesName { get; set; } = string.Empty;
    public bool SeriesRenameModalOpen { get; set; }
    public string DraftRenameSeriesName { get; set; } = string.Empty;
    public bool SeriesDeleteModalOpen { get; set; }

    // Formation templates.
    public EntityId SelectedTemplateId { get; set; } = EntityId.Invalid;
    public EntityId SelectedTemplateUnitClassId { get; set; } = EntityId.Invalid;
    public bool ShowObsoleteTemplates { get; set; }
    public bool ShowCivilianTemplates { get; set; }
    public string DraftTemplateName { get; set; } = string.Empty;
    public string DraftTemplateAbbreviation { get; set; } = string.Empty;
    /// <summary>
    /// Unit counts are kept as the raw text of the field, starting at "1", rather than as a number.
    /// </summary>
    public string DraftTemplateUnitsText { get; set; } = "1";
    public int DraftRankLevel { get; set; }
    public EntityId DraftReplacementTemplateId { get; set; } = EntityId.Invalid;
    public string DraftReplacementPriorityText { get; set; } = string.Empty;
    public bool TemplateCreateModalOpen { get; set; }
    public bool TemplateRankModalOpen { get; set; }
    public bool TemplateDeleteModalOpen { get; set; }
    public bool TemplateCopyModalOpen { get; set; }
    public string CopyTemplateName { get; set; } = string.Empty;
    public string CopyTemplateAbbr { get; set; } = string.Empty;
    public bool TemplateRenameModalOpen { get; set; }
    public string RenameTemplateName { get; set; } = string.Empty;
    public string RenameTemplateAbbr { get; set; } = string.Empty;
    public bool TemplateTextModalOpen { get; set; }
    public string TemplateTextContent { get; set; } = string.Empty;
    public bool EditElementModalOpen { get; set; }
    public string EditElementMessage { get; set; } = string.Empty;
    /// <summary>
    /// Like DraftTemplateUnitsText, this starts at "1" so the edit field never opens blank.
    /// </summary>
    public string EditElementUnitsText { get; set; } = "1";
    public bool DeleteElementModalOpen { get; set; }
    public string DeleteElementModalMessage { get; set; } = string.Empty;

    // Order of battle and formations.
    public EntityId SelectedFormationId { get; set; } = EntityId.Invalid;
    public EntityId SelectedOobElementId { get; set; } = EntityId.Invalid;
    public EntityId SelectedOobLocationId { get; set; } = EntityId.Invalid;
    public string DraftFormationName { get; set; } = string.Empty;
    public EntityId DraftParentFormationId { get; set; } = EntityId.Invalid;
    public EntityId DraftSupportFormationId { get; set; } = EntityId.Invalid;
    public GroundFieldPosition DraftFieldPosition { get; set; }
    public bool DraftUseForReplacements { get; set; }
    public bool RenameFormationModalOpen { get; set; }
    public string RenameFormationName { get; set; } = string.Empty;
    public bool OobGroupByLocation { get; set; }
    public bool OobIncludeCivilian { get; set; }
    public bool OobIncludeSupport { get; set; }
    public bool OobShowFieldPosition { get; set; }
    public bool OobShowElements { get; set; }
    public bool OobShowShips { get; set; }
    public bool OobAmountPopup { get; set; }
    public bool OobSortCreation { get; set; }
    public bool ShowDestroyedFormations { get; set; }

    // Surface-to-orbit fire control.
    public EntityId SelectedStoElementId { get; set; } = EntityId.Invalid;
    /// <summary>
    /// Raw text of the fire distribution field; the assignment list shows a stored distribution of
    /// 0 as "All".
    /// </summary>
    public string DraftStoFireDistributionText { get; set; } = string.Empty;

    // Organization tree.
    public EntityId SelectedOrgNodeId { get; set; } = EntityId.Invalid;
    public EntityId SelectedOrgColonyId { get; set; } = EntityId.Invalid;
    public bool OrgCreateModalOpen { get; set; }
    public string DraftOrgNodeName { get; set; } = string.Empty;
    public bool OrgEnterNames { get; set; }
    public bool OrgPriority { get; set; }
    public bool OrgFieldPositionModalOpen { get; set; }
    public GroundFieldPosition DraftOrgFieldPosition { get; set; }
    public bool OrgFieldPositionSubordinates { get; set; }
    public bool OrgFieldPositionOnlySubordinates { get; set; }
    public bool OrgFieldPositionAllSameTemplate { get; set; }
}
