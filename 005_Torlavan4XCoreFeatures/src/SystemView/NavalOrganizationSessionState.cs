/*
 * Holds the per-session UI state of the naval organization view: which race, node, tab and ship
 * are selected, which modals are open, and the text drafts typed into forms.
 * NavalOrganizationSessionState exposes a flat set of properties. Most of them only forward get
 * and set to one of seven sub-state objects (hierarchy, modals, admin, movement, standing orders,
 * ship overview, ship combat), so a value has one backing store whichever path writes it. A
 * handful of values, such as the formation settings, ShowCivilians, SpecDisplay and
 * SelectedShipIds, live on the facade itself. Initial values come from the sub-state initializers:
 * ids start as EntityId.Invalid, and numeric drafts are strings such as "0" or "1" that callers
 * parse later, as NavalOrganizationShipOverview does.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView
{
    /// <summary>
    /// Flat facade over the sub-states. Writing SelectedNode here and writing
    /// Hierarchy.SelectedNode change the same field, so code may use either path.
    /// </summary>
    internal sealed class NavalOrganizationSessionState
    {
        /// <summary>
        /// Backed by Hierarchy and starts as EntityId.Invalid until a race is chosen.
        /// </summary>
        public EntityId SelectedRaceId
        {
            get => Hierarchy.SelectedRaceId;
            set => Hierarchy.SelectedRaceId = value;
        }

        /// <summary>
        /// Stored separately from SelectedRaceId in Hierarchy, so the two can hold different races.
        /// It also starts as EntityId.Invalid.
        /// </summary>
        public EntityId LastSyncedActiveRaceId
        {
            get => Hierarchy.LastSyncedActiveRaceId;
            set => Hierarchy.LastSyncedActiveRaceId = value;
        }

        /// <summary>
        /// Null means no node is selected. NavalOrganizationShipOverview.TryGetSelectedShip returns
        /// false for null and for any node whose type is not Ship.
        /// </summary>
        public NavalOrganizationSelection? SelectedNode
        {
            get => Hierarchy.SelectedNode;
            set => Hierarchy.SelectedNode = value;
        }

        /// <summary>
        /// A second selection, independent of SelectedNode, so setting one leaves the other
        /// untouched.
        /// </summary>
        public NavalOrganizationSelection? SidePanelSelectedNode
        {
            get => Hierarchy.SidePanelSelectedNode;
            set => Hierarchy.SidePanelSelectedNode = value;
        }

        public int SelectedDetailTabIndex
        {
            get => Hierarchy.SelectedDetailTabIndex;
            set => Hierarchy.SelectedDetailTabIndex = value;
        }

        /// <summary>
        /// Stored in ShipOverview rather than Hierarchy, unlike SelectedDetailTabIndex, so the two
        /// tab indexes are tracked apart.
        /// </summary>
        public int SelectedShipOverviewTabIndex
        {
            get => ShipOverview.SelectedTabIndex;
            set => ShipOverview.SelectedTabIndex = value;
        }
        /// <summary>
        /// Lives on the facade with no sub-state behind it and starts as true.
        /// </summary>
        public bool ShowCivilians { get; set; } = true;

        public bool SelectOnMap
        {
            get => Hierarchy.SelectOnMap;
            set => Hierarchy.SelectOnMap = value;
        }

        public bool IsSidePanelView
        {
            get => Hierarchy.IsSidePanelView;
            set => Hierarchy.IsSidePanelView = value;
        }

        /// <summary>
        /// Starts at the enum's default (zero) value, because the Modals backing property has no
        /// initializer.
        /// </summary>
        public NavalOrganizationPendingMode PendingMode
        {
            get => Modals.PendingMode;
            set => Modals.PendingMode = value;
        }

        /// <summary>
        /// Null until a create type is chosen.
        /// </summary>
        public NavalOrganizationCreateType? PendingCreateType
        {
            get => Modals.PendingCreateType;
            set => Modals.PendingCreateType = value;
        }

        public string PendingName
        {
            get => Modals.PendingName;
            set => Modals.PendingName = value;
        }

        public bool NameModalOpen
        {
            get => Modals.NameModalOpen;
            set => Modals.NameModalOpen = value;
        }

        public bool DeleteModalOpen
        {
            get => Modals.DeleteModalOpen;
            set => Modals.DeleteModalOpen = value;
        }

        public string StatusMessage
        {
            get => Hierarchy.StatusMessage;
            set => Hierarchy.StatusMessage = value;
        }

        /// <summary>
        /// The Hierarchy backing property has no initializer, so this starts as null, unlike
        /// StatusMessage, which starts as an empty string.
        /// </summary>
        public string ExpansionStateToken
        {
            get => Hierarchy.ExpansionStateToken;
            set => Hierarchy.ExpansionStateToken = value;
        }

        public bool AutoExpandSelection
        {
            get => Hierarchy.AutoExpandSelection;
            set => Hierarchy.AutoExpandSelection = value;
        }

        /// <summary>
        /// Starts as EntityId.Invalid. The Admin* string drafts below all start empty.
        /// </summary>
        public EntityId AdminDraftTargetId
        {
            get => Admin.AdminDraftTargetId;
            set => Admin.AdminDraftTargetId = value;
        }

        public string AdminTypeValue
        {
            get => Admin.AdminTypeValue;
            set => Admin.AdminTypeValue = value;
        }

        public string AdminHomeColonyValue
        {
            get => Admin.AdminHomeColonyValue;
            set => Admin.AdminHomeColonyValue = value;
        }

        public string AdminPriorityValue
        {
            get => Admin.AdminPriorityValue;
            set => Admin.AdminPriorityValue = value;
        }

        /// <summary>
        /// The only bool among the admin drafts, and it starts false.
        /// </summary>
        public bool AdminAutoAssignValue
        {
            get => Admin.AdminAutoAssignValue;
            set => Admin.AdminAutoAssignValue = value;
        }

        public string AdminRequiredBonusValue
        {
            get => Admin.AdminRequiredBonusValue;
            set => Admin.AdminRequiredBonusValue = value;
        }

        public string AdminSecondaryBonusValue
        {
            get => Admin.AdminSecondaryBonusValue;
            set => Admin.AdminSecondaryBonusValue = value;
        }

        public string AdminTertiaryBonusValue
        {
            get => Admin.AdminTertiaryBonusValue;
            set => Admin.AdminTertiaryBonusValue = value;
        }

        public string AdminMinimumRankValue
        {
            get => Admin.AdminMinimumRankValue;
            set => Admin.AdminMinimumRankValue = value;
        }

        /// <summary>
        /// The modal flags below each pair with a Pending* string that holds the modal's text
        /// input. All of them start closed with empty text.
        /// </summary>
        public bool SpeedModalOpen
        {
            get => Modals.SpeedModalOpen;
            set => Modals.SpeedModalOpen = value;
        }

        public string PendingSpeed
        {
            get => Modals.PendingSpeed;
            set => Modals.PendingSpeed = value;
        }

        public bool TransferModalOpen
        {
            get => Modals.TransferModalOpen;
            set => Modals.TransferModalOpen = value;
        }

        public string PendingTransferRaceValue
        {
            get => Modals.PendingTransferRaceValue;
            set => Modals.PendingTransferRaceValue = value;
        }

        public bool LandTargetModalOpen
        {
            get => Modals.LandTargetModalOpen;
            set => Modals.LandTargetModalOpen = value;
        }

        public string PendingLandTargetValue
        {
            get => Modals.PendingLandTargetValue;
            set => Modals.PendingLandTargetValue = value;
        }

        public bool SelectNameModalOpen
        {
            get => Modals.SelectNameModalOpen;
            set => Modals.SelectNameModalOpen = value;
        }

        public string PendingShipName
        {
            get => Modals.PendingShipName;
            set => Modals.PendingShipName = value;
        }

        public bool TemplateModalOpen
        {
            get => Modals.TemplateModalOpen;
            set => Modals.TemplateModalOpen = value;
        }

        public string PendingTemplateName
        {
            get => Modals.PendingTemplateName;
            set => Modals.PendingTemplateName = value;
        }

        public bool DeleteTemplateModalOpen
        {
            get => Modals.DeleteTemplateModalOpen;
            set => Modals.DeleteTemplateModalOpen = value;
        }

        /// <summary>
        /// The movement drafts are kept as strings for editing. This one starts empty.
        /// </summary>
        public string PendingMovementLocationValue
        {
            get => Movement.PendingLocationValue;
            set => Movement.PendingLocationValue = value;
        }

        /// <summary>
        /// Starts as "1", while the other numeric movement drafts start as "0".
        /// </summary>
        public string PendingMovementRepeatCount
        {
            get => Movement.PendingRepeatCount;
            set => Movement.PendingRepeatCount = value;
        }

        /// <summary>
        /// Defaults to DestinationType.SystemBody, and SelectedDestinationId defaults to
        /// EntityId.Invalid.
        /// </summary>
        public DestinationType SelectedDestinationType
        {
            get => Movement.SelectedDestinationType;
            set => Movement.SelectedDestinationType = value;
        }

        public EntityId SelectedDestinationId
        {
            get => Movement.SelectedDestinationId;
            set => Movement.SelectedDestinationId = value;
        }

        public int SelectedActionType
        {
            get => Movement.SelectedActionType;
            set => Movement.SelectedActionType = value;
        }

        /// <summary>
        /// OrderQuantity, OrderDelay and OrderMinDistance are typed numbers (double, int, double)
        /// that sit beside the string drafts and start at zero.
        /// </summary>
        public double OrderQuantity
        {
            get => Movement.OrderQuantity;
            set => Movement.OrderQuantity = value;
        }

        public int OrderDelay
        {
            get => Movement.OrderDelay;
            set => Movement.OrderDelay = value;
        }

        public double OrderMinDistance
        {
            get => Movement.OrderMinDistance;
            set => Movement.OrderMinDistance = value;
        }

        /// <summary>
        /// The initial value is DestinationListBuilder.DefaultFilters. Assigning swaps the
        /// dictionary held by Movement, while editing entries of the returned dictionary changes it
        /// in place.
        /// </summary>
        public Dictionary<DestinationFilterCategory, bool> DestinationFilters
        {
            get => Movement.DestinationFilters;
            set => Movement.DestinationFilters = value;
        }

        public DestinationMode DestinationMode
        {
            get => Movement.DestinationMode;
            set => Movement.DestinationMode = value;
        }

        /// <summary>
        /// Null until a catalog order type is selected.
        /// </summary>
        public AuroraStandingOrder? SelectedStandingCatalogOrderType
        {
            get => StandingOrders.SelectedCatalogOrderType;
            set => StandingOrders.SelectedCatalogOrderType = value;
        }

        public string PendingStandingConditionValue
        {
            get => StandingOrders.PendingConditionValue;
            set => StandingOrders.PendingConditionValue = value;
        }

        public bool StandingCreateFleetWaypoint
        {
            get => StandingOrders.CreateFleetWaypoint;
            set => StandingOrders.CreateFleetWaypoint = value;
        }

        public string PendingStandingTemplateValue
        {
            get => StandingOrders.PendingTemplateValue;
            set => StandingOrders.PendingTemplateValue = value;
        }

        public string PendingStandingTemplateName
        {
            get => StandingOrders.PendingTemplateName;
            set => StandingOrders.PendingTemplateName = value;
        }

        /// <summary>
        /// NavalOrganizationShipOverview parses these drafts. The colony must be a positive long
        /// for loading and unloading. The design must parse as an int for LoadOrdnance and is
        /// optional for UnloadOrdnance. The quantity starts as "1", and any unparseable text is
        /// passed on as null.
        /// </summary>
        public string PendingOrdnanceColonyValue
        {
            get => ShipOverview.PendingOrdnanceColonyValue;
            set => ShipOverview.PendingOrdnanceColonyValue = value;
        }

        public string PendingOrdnanceDesignValue
        {
            get => ShipOverview.PendingOrdnanceDesignValue;
            set => ShipOverview.PendingOrdnanceDesignValue = value;
        }

        public string PendingOrdnanceQuantity
        {
            get => ShipOverview.PendingOrdnanceQuantity;
            set => ShipOverview.PendingOrdnanceQuantity = value;
        }

        /// <summary>
        /// The ShipCombat flags below all start false.
        /// </summary>
        public bool ShipCombatHostileOnly
        {
            get => ShipCombat.HostileOnly;
            set => ShipCombat.HostileOnly = value;
        }

        public bool ShipCombatAssignAll
        {
            get => ShipCombat.AssignAll;
            set => ShipCombat.AssignAll = value;
        }

        public bool ShipCombatAssignNum
        {
            get => ShipCombat.AssignNum;
            set => ShipCombat.AssignNum = value;
        }

        public bool ShipCombatRangeX2
        {
            get => ShipCombat.RangeX2;
            set => ShipCombat.RangeX2 = value;
        }

        /// <summary>
        /// Starts as EntityId.Invalid, meaning no fire control is selected.
        /// </summary>
        public EntityId ShipCombatSelectedFireControlId
        {
            get => ShipCombat.SelectedFireControlId;
            set => ShipCombat.SelectedFireControlId = value;
        }

        public bool ShipCombatMinAmmRangeModalOpen
        {
            get => ShipCombat.MinAmmRangeModalOpen;
            set => ShipCombat.MinAmmRangeModalOpen = value;
        }

        /// <summary>
        /// The combat modal drafts start as "0".
        /// </summary>
        public string ShipCombatPendingMinAmmRange
        {
            get => ShipCombat.PendingMinAmmRange;
            set => ShipCombat.PendingMinAmmRange = value;
        }

        public bool ShipCombatDecoyThresholdModalOpen
        {
            get => ShipCombat.DecoyThresholdModalOpen;
            set => ShipCombat.DecoyThresholdModalOpen = value;
        }

        public string ShipCombatPendingDecoyThreshold
        {
            get => ShipCombat.PendingDecoyThreshold;
            set => ShipCombat.PendingDecoyThreshold = value;
        }

        /// <summary>
        /// Kept apart from the hierarchy StatusMessage, so combat messages do not overwrite the
        /// general one.
        /// </summary>
        public string ShipCombatStatusMessage
        {
            get => ShipCombat.StatusMessage;
            set => ShipCombat.StatusMessage = value;
        }

        /// <summary>
        /// Backed by StandingOrders and starts as EntityId.Invalid.
        /// </summary>
        public EntityId SelectedStandingOrderId
        {
            get => StandingOrders.SelectedStandingOrderId;
            set => StandingOrders.SelectedStandingOrderId = value;
        }

        /// <summary>
        /// Starts as NavalOrganizationReportFilters.Default.
        /// </summary>
        public NavalOrganizationReportFilters ReportFilters
        {
            get => Admin.ReportFilters;
            set => Admin.ReportFilters = value;
        }

        /// <summary>
        /// Starts at the enum's default (zero) value.
        /// </summary>
        public NavalOrganizationLogisticsSortType LogisticsSort
        {
            get => Admin.LogisticsSort;
            set => Admin.LogisticsSort = value;
        }

        /// <summary>
        /// Lives on the facade, not in a sub-state, and starts at 0.
        /// </summary>
        public int SelectedFleetSubTabIndex { get; set; }

        /// <summary>
        /// These movement drafts all start as "0".
        /// </summary>
        public string PendingMinDistance
        {
            get => Movement.PendingMinDistance;
            set => Movement.PendingMinDistance = value;
        }

        public string PendingOrderDelayValue
        {
            get => Movement.PendingOrderDelayValue;
            set => Movement.PendingOrderDelayValue = value;
        }

        public string PendingMaxItems
        {
            get => Movement.PendingMaxItems;
            set => Movement.PendingMaxItems = value;
        }

        public string PendingOrbDistance
        {
            get => Movement.PendingOrbDistance;
            set => Movement.PendingOrbDistance = value;
        }

        public string PendingMinAvailable
        {
            get => Movement.PendingMinAvailable;
            set => Movement.PendingMinAvailable = value;
        }

        /// <summary>
        /// LoadSubUnits and AssumeJumpCapableFleet start false. DefaultActions, CheckDanger and
        /// ExcludeAlien start true.
        /// </summary>
        public bool LoadSubUnits
        {
            get => Movement.LoadSubUnits;
            set => Movement.LoadSubUnits = value;
        }

        public bool DefaultActions
        {
            get => Movement.DefaultActions;
            set => Movement.DefaultActions = value;
        }

        public bool CheckDanger
        {
            get => Movement.CheckDanger;
            set => Movement.CheckDanger = value;
        }

        public bool ExcludeAlien
        {
            get => Movement.ExcludeAlien;
            set => Movement.ExcludeAlien = value;
        }

        public bool AssumeJumpCapableFleet
        {
            get => Movement.AssumeJumpCapableFleet;
            set => Movement.AssumeJumpCapableFleet = value;
        }

        public string SelectedLoadItemValue
        {
            get => Movement.SelectedLoadItemValue;
            set => Movement.SelectedLoadItemValue = value;
        }

        /// <summary>
        /// These are raw long values, not EntityId, and exist only on the facade.
        /// </summary>
        public long SelectedAnchorFleetId { get; set; }
        public long SelectedThreatEntityId { get; set; }
        public bool FormationDistanceModalOpen { get; set; }
        public bool FormationBearingModalOpen { get; set; }
        /// <summary>
        /// Both formation filters start true. The pending distance and bearing strings start as
        /// "0".
        /// </summary>
        public bool FormationFilterCurrentContacts { get; set; } = true;
        public bool FormationFilterCurrentSystem { get; set; } = true;
        public string PendingFormationDistance { get; set; } = "0";
        public string PendingFormationBearing { get; set; } = "0";
        /// <summary>
        /// Starts as the string "card".
        /// </summary>
        public string SpecDisplay { get; set; } = "card";

        /// <summary>
        /// The ship transfer modal state is backed by Modals and starts closed, with an empty
        /// target value.
        /// </summary>
        public bool ShipTransferModalOpen
        {
            get => Modals.ShipTransferModalOpen;
            set => Modals.ShipTransferModalOpen = value;
        }

        public string PendingShipTransferTargetValue
        {
            get => Modals.PendingShipTransferTargetValue;
            set => Modals.PendingShipTransferTargetValue = value;
        }

        /// <summary>
        /// The sub-states are get-only and created with the session, so they are never replaced and
        /// the forwarding properties never read through null.
        /// </summary>
        internal NavalOrganizationHierarchyState Hierarchy { get; } = new();

        internal NavalOrganizationModalState Modals { get; } = new();

        internal NavalOrganizationAdminState Admin { get; } = new();

        internal NavalOrganizationMovementDraftState Movement { get; } = new();

        internal NavalOrganizationStandingOrdersDraftState StandingOrders { get; } = new();

        internal NavalOrganizationShipOverviewState ShipOverview { get; } = new();

        internal NavalOrganizationShipCombatState ShipCombat { get; } = new();

        /// <summary>
        /// Starts empty and has no forwarding property. Because it is a HashSet, adding the same
        /// EntityId twice keeps a single entry.
        /// </summary>
        internal HashSet<EntityId> SelectedShipIds { get; } = [];
    }

    /// <summary>
    /// Backing store for the selection and view fields of the hierarchy.
    /// </summary>
    internal sealed class NavalOrganizationHierarchyState
    {
        public EntityId SelectedRaceId { get; set; } = EntityId.Invalid;

        public EntityId LastSyncedActiveRaceId { get; set; } = EntityId.Invalid;

        public NavalOrganizationSelection? SelectedNode { get; set; }

        public NavalOrganizationSelection? SidePanelSelectedNode { get; set; }

        public int SelectedDetailTabIndex { get; set; }

        public bool SelectOnMap { get; set; }

        public string StatusMessage { get; set; } = string.Empty;

        /// <summary>
        /// No initializer, so this is the one string here that starts as null.
        /// </summary>
        public string ExpansionStateToken { get; set; }

        public bool AutoExpandSelection { get; set; }

        public bool IsSidePanelView { get; set; }
    }

    /// <summary>
    /// Backing store for the modal flags and their pending text. Every string starts empty and
    /// every flag starts false.
    /// </summary>
    internal sealed class NavalOrganizationModalState
    {
        public NavalOrganizationPendingMode PendingMode { get; set; }

        public NavalOrganizationCreateType? PendingCreateType { get; set; }

        public string PendingName { get; set; } = string.Empty;

        public bool NameModalOpen { get; set; }

        public bool DeleteModalOpen { get; set; }

        public bool SpeedModalOpen { get; set; }

        public string PendingSpeed { get; set; } = string.Empty;

        public bool TransferModalOpen { get; set; }

        public string PendingTransferRaceValue { get; set; } = string.Empty;

        public bool SelectNameModalOpen { get; set; }

        public string PendingShipName { get; set; } = string.Empty;

        public bool TemplateModalOpen { get; set; }

        public string PendingTemplateName { get; set; } = string.Empty;

        public bool DeleteTemplateModalOpen { get; set; }

        public bool ShipTransferModalOpen { get; set; }

        public string PendingShipTransferTargetValue { get; set; } = string.Empty;

        public bool LandTargetModalOpen { get; set; }

        public string PendingLandTargetValue { get; set; } = string.Empty;
    }

    /// <summary>
    /// Backing store for the admin form drafts, the logistics sort and the report filters.
    /// </summary>
    internal sealed class NavalOrganizationAdminState
    {
        public EntityId AdminDraftTargetId { get; set; } = EntityId.Invalid;

        public string AdminTypeValue { get; set; } = string.Empty;

        public string AdminHomeColonyValue { get; set; } = string.Empty;

        public string AdminPriorityValue { get; set; } = string.Empty;

        public bool AdminAutoAssignValue { get; set; }
        public NavalOrganizationLogisticsSortType LogisticsSort { get; set; }

        public string AdminRequiredBonusValue { get; set; } = string.Empty;

        public string AdminSecondaryBonusValue { get; set; } = string.Empty;

        public string AdminTertiaryBonusValue { get; set; } = string.Empty;

        public string AdminMinimumRankValue { get; set; } = string.Empty;

        /// <summary>
        /// Seeded from NavalOrganizationReportFilters.Default.
        /// </summary>
        public NavalOrganizationReportFilters ReportFilters { get; set; } = NavalOrganizationReportFilters.Default;
    }

    /// <summary>
    /// Backing store for the movement order drafts. The defaults here are the initial form values.
    /// </summary>
    internal sealed class NavalOrganizationMovementDraftState
    {
        public string PendingLocationValue { get; set; } = string.Empty;

        public string PendingRepeatCount { get; set; } = "1";

        public DestinationType SelectedDestinationType { get; set; } = DestinationType.SystemBody;

        public EntityId SelectedDestinationId { get; set; } = EntityId.Invalid;

        public int SelectedActionType { get; set; }

        public double OrderQuantity { get; set; }

        public int OrderDelay { get; set; }

        public double OrderMinDistance { get; set; }

        public DestinationMode DestinationMode { get; set; }

        /// <summary>
        /// Holds the value of DestinationListBuilder.DefaultFilters, read when the state is
        /// constructed.
        /// </summary>
        public Dictionary<DestinationFilterCategory, bool> DestinationFilters { get; set; } = DestinationListBuilder.DefaultFilters;

        public string PendingMinDistance { get; set; } = "0";

        public string PendingOrderDelayValue { get; set; } = "0";

        public string PendingMaxItems { get; set; } = "0";

        public string PendingOrbDistance { get; set; } = "0";

        public string PendingMinAvailable { get; set; } = "0";

        public bool LoadSubUnits { get; set; }

        public bool DefaultActions { get; set; } = true;

        public bool CheckDanger { get; set; } = true;

        public bool ExcludeAlien { get; set; } = true;

        public bool AssumeJumpCapableFleet { get; set; }

        public string SelectedLoadItemValue { get; set; } = string.Empty;
    }

    /// <summary>
    /// Backing store for the standing order drafts. Nullable and id fields start as null or
    /// Invalid.
    /// </summary>
    internal sealed class NavalOrganizationStandingOrdersDraftState
    {
        public AuroraStandingOrder? SelectedCatalogOrderType { get; set; }

        public string PendingConditionValue { get; set; } = string.Empty;

        public bool CreateFleetWaypoint { get; set; }

        public string PendingTemplateValue { get; set; } = string.Empty;

        public string PendingTemplateName { get; set; } = string.Empty;

        public EntityId SelectedStandingOrderId { get; set; } = EntityId.Invalid;
    }

    /// <summary>
    /// Backing store for the ordnance drafts and the ship overview tab index.
    /// </summary>
    internal sealed class NavalOrganizationShipOverviewState
    {
        public string PendingOrdnanceColonyValue { get; set; } = string.Empty;

        public string PendingOrdnanceDesignValue { get; set; } = string.Empty;

        /// <summary>
        /// Starts as "1", so a quantity is present unless the user edits it.
        /// </summary>
        public string PendingOrdnanceQuantity { get; set; } = "1";

        public int SelectedTabIndex { get; set; }
    }

    /// <summary>
    /// Backing store for the ship combat toggles, the fire control selection, the two combat modals
    /// and their own status message.
    /// </summary>
    internal sealed class NavalOrganizationShipCombatState
    {
        public bool HostileOnly { get; set; }
        public bool AssignAll { get; set; }
        public bool AssignNum { get; set; }
        public bool RangeX2 { get; set; }
        public EntityId SelectedFireControlId { get; set; } = EntityId.Invalid;
        public bool MinAmmRangeModalOpen { get; set; }
        public string PendingMinAmmRange { get; set; } = "0";
        public bool DecoyThresholdModalOpen { get; set; }
        public string PendingDecoyThreshold { get; set; } = "0";
        public string StatusMessage { get; set; } = string.Empty;
    }
}
