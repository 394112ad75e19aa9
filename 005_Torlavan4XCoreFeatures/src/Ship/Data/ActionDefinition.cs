using System;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Ship.Data;

/// <summary>
/// Registry for fleet orders: default and valid actions per destination
/// type, display names, categories and parameter flags.
/// </summary>
public static class ActionDefinition
{
    /// <summary>
    /// Default action to attach when a destination of the given type becomes
    /// the first waypoint on a fleet with no pre-existing orders.
    /// </summary>
    private static readonly Dictionary<DestinationType, int> DefaultActions = new()
    {
        [DestinationType.JumpPoint] = 70,        // ACTION_STANDARD_TRANSIT
        [DestinationType.SystemBody] = 80,       // ACTION_GEOLOGICAL_SURVEY
        [DestinationType.SurveyLocation] = 81,   // ACTION_GRAVITATIONAL_SURVEY
        [DestinationType.Waypoint] = 62,         // ACTION_MOVE_TO
        [DestinationType.Contact] = 122,         // ACTION_FOLLOW
        [DestinationType.Lifepod] = 62,          // ACTION_MOVE_TO
        [DestinationType.Wreck] = 65,            // ACTION_SALVAGE
        [DestinationType.Fleet] = 120,           // ACTION_JOIN_FLEET
        [DestinationType.LagrangePoint] = 72,    // ACTION_INTRA_SYSTEM_JUMP
        [DestinationType.MineralSite] = 66,      // ACTION_MOVE_TO_MINERAL_SITE
        [DestinationType.Population] = 62,       // ACTION_MOVE_TO
    };

    /// <summary>
    /// Full action catalog per destination type.
    /// </summary>
    private static readonly Dictionary<DestinationType, int[]> ValidActions = new()
    {
        [DestinationType.JumpPoint] = new[]
        {
            62,  // Move to Location
            70,  // Standard Transit
            71,  // Squadron Transit
            64,  // Transit and Divide Fleet
            4,   // Stabilize Jump Point
            72,  // Intra-System Jump
        },
        [DestinationType.SystemBody] = new[]
        {
            62,  // Move to Location
            122, // Follow
            100, // Refuel from Colony
            102, // Resupply from Colony
            104, // Refuel and Resupply from Colony
            121, // Divide Fleet into Single Ships
            128, // Detach Non-Survey Ships
            80,  // Geological Survey
            63,  // Extended Orbit
            6,   // Load Colonists
            7,   // Unload Colonists
            101, // Refuel from own Tankers
            103, // Resupply from own Supply Ships
            105, // Transfer Fuel to Colony
            106, // Transfer Maint Supplies to Colony
            141, // Refuel, Resupply, Load Ordnance
            145, // Add Replacement Crew
            146, // Load/Unload Minerals to Reserve Level
            90,  // Load All Minerals
            91,  // Unload All Minerals
            92,  // Load Mineral Type
            93,  // Unload Mineral Type
            150, // Load Mineral When X Available
            151, // Load All Minerals Until Full
            54,  // Unload All Installations
            94,  // Load Installation
            95,  // Unload Installation
            96,  // Load Trade Goods
            97,  // Unload Trade Goods
            155, // Load Ship Component
            156, // Unload Ship Component
            110, // Load Ordnance from Colony
            111, // Unload Ordnance to Colony
            112, // Replace Ordnance at Colony
            160, // Activate Shields
            161, // Deactivate Shields
            162, // Active Sensors On
            163, // Active Sensors Off
            164, // Activate Transponder - Friendly
            166, // Activate Transponder - All
            165, // Deactivate Transponder
        },
        [DestinationType.Population] = new[]
        {
            62,  // Move to Location
            122, // Follow
            100, // Refuel from Colony
            102, // Resupply from Colony
            104, // Refuel and Resupply from Colony
            133, // Send Message
            129, // Deploy Escorts
            101, // Refuel from own Tankers
            103, // Resupply from own Supply Ships
            121, // Divide Fleet into Single Ships
            128, // Detach Non-Survey Ships
            131, // Detach Tankers
            132, // Detach Colliers
            90,  // Load All Minerals
            92,  // Load Mineral Type
            151, // Load All Minerals Until Full
            150, // Load Mineral When X Available
            146, // Load/Unload Minerals to Reserve Level
            91,  // Unload All Minerals
            93,  // Unload Mineral Type
            160, // Activate Shields
            161, // Deactivate Shields
            162, // Active Sensors On
            163, // Active Sensors Off
            164, // Activate Transponder - Friendly
            166, // Activate Transponder - All
            165, // Deactivate Transponder
            130, // Create Fleet Waypoint
        },
        [DestinationType.SurveyLocation] = new[]
        {
            62,  // Move to Location
            81,  // Gravitational Survey
        },
        [DestinationType.Waypoint] = new[]
        {
            62,  // Move to Location
            101, // Refuel from own Tankers
            103, // Resupply from own Supply Ships
        },
        [DestinationType.Contact] = new[]
        {
            62,  // Move to Location
            122, // Follow
            167, // Intercept
            133, // Send Message
            129, // Deploy Escorts
            160, // Activate Shields
            161, // Deactivate Shields
            162, // Active Sensors On
            163, // Active Sensors Off
            164, // Activate Transponder - Friendly
            166, // Activate Transponder - All
            165, // Deactivate Transponder
            130, // Create Fleet Waypoint
        },
        [DestinationType.Lifepod] = new[]
        {
            62,  // Move to Location
        },
        [DestinationType.Wreck] = new[]
        {
            65,  // Salvage
        },
        [DestinationType.Fleet] = new[]
        {
            62,  // Move to Location
            120, // Join Fleet
            121, // Divide Fleet into Single Ships
            122, // Follow
            167, // Intercept
            125, // Join & Refuel Target Fleet
            126, // Join Fleet and Begin Overhaul
            123, // Absorb Fleet
            127, // Equalise Maintenance Supplies
            128, // Detach Non-Survey Ships
            129, // Deploy Escorts
            131, // Detach Tankers
            132, // Detach Colliers
            101, // Refuel from own Tankers
            103, // Resupply from own Supply Ships
            140, // Join & Resupply Target Fleet
            142, // Join, Refuel and Resupply Target Fleet
            143, // Refuel from Stationary Tankers
            144, // Resupply from Stationary Supply Ship
            156, // Unload Ship Component
            152, // Transfer All Installations
            153, // Transfer All Minerals
            154, // Transfer Installation
            170, // Tractor Specified Ship
            174, // Tractor Any Ship in Fleet
            172, // Release Tractored Ships
            171, // Tractor Specified Shipyard
            173, // Release Tractored Shipyards
        },
        [DestinationType.LagrangePoint] = new[]
        {
            72,  // Intra-System Jump
            62,  // Move to Location
            101, // Refuel from own Tankers
            103, // Resupply from own Supply Ships
        },
        [DestinationType.MineralSite] = new[]
        {
            66,  // Move to Mineral Site
        },
    };

    /// <summary>
    /// Display names per action type. Action types not listed here get an
    /// "Unknown Action" name.
    /// </summary>
    private static readonly Dictionary<int, string> DisplayNames = new()
    {
        [0] = "None",
        [4] = "Stabilize Jump Point",
        [6] = "Load Colonists",
        [7] = "Unload Colonists",
        [62] = "Move to Location",
        [63] = "Extended Orbit",
        [64] = "Transit and Divide Fleet",
        [65] = "Salvage",
        [66] = "Move to Mineral Site",
        [70] = "Standard Transit",
        [71] = "Squadron Transit",
        [72] = "Intra-System Jump",
        [80] = "Geological Survey",
        [81] = "Gravitational Survey",
        [54] = "Unload All Installations",
        [90] = "Load All Minerals",
        [91] = "Unload All Minerals",
        [92] = "Load Mineral Type",
        [93] = "Unload Mineral Type",
        [94] = "Load Installation",
        [95] = "Unload Installation",
        [96] = "Load Trade Goods",
        [97] = "Unload Trade Goods",
        [150] = "Load Mineral When X Available",
        [151] = "Load All Minerals Until Full",
        [152] = "Transfer All Installations",
        [153] = "Transfer All Minerals",
        [154] = "Transfer Installation",
        [155] = "Load Ship Component",
        [156] = "Unload Ship Component",
        [100] = "Refuel from Colony",
        [101] = "Refuel from own Tankers",
        [102] = "Resupply from Colony",
        [103] = "Resupply from own Supply Ships",
        [104] = "Refuel and Resupply from Colony",
        [105] = "Transfer Fuel to Colony",
        [106] = "Transfer Maint Supplies to Colony",
        [141] = "Refuel, Resupply, Load Ordnance",
        [143] = "Refuel from Stationary Tankers",
        [144] = "Resupply from Stationary Supply Ship",
        [145] = "Add Replacement Crew",
        [146] = "Load/Unload Minerals to Reserve Level",
        [110] = "Load Ordnance from Colony",
        [111] = "Unload Ordnance to Colony",
        [112] = "Replace Ordnance at Colony",
        [120] = "Join Fleet",
        [121] = "Divide Fleet into Single Ships",
        [122] = "Follow",
        [167] = "Intercept",
        [123] = "Absorb Fleet",
        [124] = "Begin Overhaul",
        [125] = "Join & Refuel Target Fleet",
        [126] = "Join Fleet and Begin Overhaul",
        [127] = "Equalise Maintenance Supplies",
        [128] = "Detach Non-Survey Ships",
        [129] = "Deploy Escorts",
        [131] = "Detach Tankers",
        [132] = "Detach Colliers",
        [140] = "Join & Resupply Target Fleet",
        [142] = "Join, Refuel and Resupply Target Fleet",
        [130] = "Create Fleet Waypoint",
        [133] = "Send Message",
        [160] = "Activate Shields",
        [161] = "Deactivate Shields",
        [162] = "Active Sensors On",
        [163] = "Active Sensors Off",
        [164] = "Activate Transponder - Friendly",
        [165] = "Deactivate Transponder",
        [166] = "Activate Transponder - All",
        [170] = "Tractor Specified Ship",
        [171] = "Tractor Specified Shipyard",
        [172] = "Release Tractored Ships",
        [173] = "Release Tractored Shipyards",
        [174] = "Tractor Any Ship in Fleet",
    };

    /// <summary>
    /// Category per action type.
    /// </summary>
    private static readonly Dictionary<int, ActionCategory> Categories = new()
    {
        [6] = ActionCategory.Colony,
        [7] = ActionCategory.Colony,
        [62] = ActionCategory.Movement,
        [63] = ActionCategory.Movement,
        [64] = ActionCategory.Transit,
        [65] = ActionCategory.Movement,
        [66] = ActionCategory.Movement,
        [70] = ActionCategory.Transit,
        [71] = ActionCategory.Transit,
        [72] = ActionCategory.Transit,
        [4] = ActionCategory.Transit,
        [80] = ActionCategory.Survey,
        [81] = ActionCategory.Survey,
        [54] = ActionCategory.Cargo,
        [90] = ActionCategory.Cargo,
        [91] = ActionCategory.Cargo,
        [92] = ActionCategory.Cargo,
        [93] = ActionCategory.Cargo,
        [94] = ActionCategory.Cargo,
        [95] = ActionCategory.Cargo,
        [96] = ActionCategory.Cargo,
        [97] = ActionCategory.Cargo,
        [150] = ActionCategory.Cargo,
        [151] = ActionCategory.Cargo,
        [152] = ActionCategory.Cargo,
        [153] = ActionCategory.Cargo,
        [154] = ActionCategory.Cargo,
        [155] = ActionCategory.Cargo,
        [156] = ActionCategory.Cargo,
        [146] = ActionCategory.Cargo,
        [100] = ActionCategory.Fuel,
        [101] = ActionCategory.Fuel,
        [102] = ActionCategory.Fuel,
        [103] = ActionCategory.Fuel,
        [104] = ActionCategory.Fuel,
        [105] = ActionCategory.Fuel,
        [106] = ActionCategory.Fuel,
        [141] = ActionCategory.Fuel,
        [143] = ActionCategory.Fuel,
        [144] = ActionCategory.Fuel,
        [145] = ActionCategory.Fuel,
        [125] = ActionCategory.Fuel,
        [140] = ActionCategory.Fuel,
        [142] = ActionCategory.Fuel,
        [110] = ActionCategory.Ordnance,
        [111] = ActionCategory.Ordnance,
        [112] = ActionCategory.Ordnance,
        [120] = ActionCategory.FleetManagement,
        [121] = ActionCategory.FleetManagement,
        [122] = ActionCategory.FleetManagement,
        [167] = ActionCategory.FleetManagement,
        [123] = ActionCategory.FleetManagement,
        [124] = ActionCategory.FleetManagement,
        [126] = ActionCategory.FleetManagement,
        [127] = ActionCategory.FleetManagement,
        [128] = ActionCategory.FleetManagement,
        [129] = ActionCategory.FleetManagement,
        [131] = ActionCategory.FleetManagement,
        [132] = ActionCategory.FleetManagement,
        [130] = ActionCategory.Special,
        [133] = ActionCategory.Special,
        [160] = ActionCategory.CombatSensors,
        [161] = ActionCategory.CombatSensors,
        [162] = ActionCategory.CombatSensors,
        [163] = ActionCategory.CombatSensors,
        [164] = ActionCategory.CombatSensors,
        [165] = ActionCategory.CombatSensors,
        [166] = ActionCategory.CombatSensors,
        [170] = ActionCategory.Special,
        [171] = ActionCategory.Special,
        [172] = ActionCategory.Special,
        [173] = ActionCategory.Special,
        [174] = ActionCategory.Special,
    };

    /// <summary>
    /// Gets the default action type for a given destination type.
    /// </summary>
    public static int GetDefaultAction(DestinationType destinationType)
    {
        // Destination types without an entry return 0, which is the "None" action in DisplayNames.
        return DefaultActions.TryGetValue(destinationType, out int action) ? action : 0;
    }

    /// <summary>
    /// Gets the default action for a destination, considering whether a system body
    /// destination already has a colony. Bodies with a colony default to REFUEL AND
    /// RESUPPLY FROM COLONY; all others use the per-type default.
    /// </summary>
    public static int GetDefaultAction(DestinationType destinationType, bool destinationHasColony)
    {
        // The colony flag only changes the result for SystemBody. For other types, such as
        // Population, the flag is ignored.
        if (destinationType == DestinationType.SystemBody && destinationHasColony)
        {
            // This is 104, Refuel and Resupply from Colony. That action is listed in ValidActions
            // for SystemBody, so the default stays selectable.
            return 104;
        }
        return GetDefaultAction(destinationType);
    }

    /// <summary>
    /// Returns the shared array stored in the dictionary, not a copy, so a caller that writes to it
    /// changes the catalogue for everyone. Unknown destination types return an empty array.
    /// </summary>
    public static int[] GetValidActions(DestinationType destinationType)
    {
        return ValidActions.TryGetValue(destinationType, out int[]? actions) ? actions : Array.Empty<int>();
    }

    public static string GetActionDisplayName(int actionType)
    {
        // Unlisted types get a name such as "Unknown Action (999)" rather than failing.
        return DisplayNames.TryGetValue(actionType, out string? displayName)
            ? displayName
            : $"Unknown Action ({actionType})";
    }

    /// <summary>
    /// Action types without a category return ActionCategory.Movement as a
    /// safe default for validation.
    /// </summary>
    public static ActionCategory GetCategory(int actionType)
    {
        // Because of the Movement fallback, uncategorised types such as 0 are never treated as
        // Cargo, Fuel or the other special categories.
        return Categories.TryGetValue(actionType, out ActionCategory category) ? category : ActionCategory.Movement;
    }

    public static bool RequiresQuantity(int actionType)
    {
        // Mineral, installation, trade goods, ordnance and component transfers, plus types 146 and
        // 150, take a quantity. Every type in NeedsItemSelection is also in this set.
        return actionType is 92
            or 93
            or 94
            or 95
            or 96
            or 97
            or 110
            or 111
            or 112
            or 146
            or 150
            or 154
            or 155
            or 156;
    }

    public static bool NeedsItemSelection(int actionType)
    {
        // These types need a specific item chosen, and TryGetActionItemId reads that choice back.
        // Types 96, 97 and 150 take a quantity but no item.
        return actionType is 92
            or 93
            or 94
            or 95
            or 110
            or 111
            or 155
            or 156;
    }

    /// <summary>
    /// No action type currently requires a delay.
    /// </summary>
    public static bool RequiresDelay(int actionType)
    {
        return false;
    }

    /// <summary>
    /// Per-action parameter visibility flags backing the client wizard UX. Actions
    /// not listed here have every flag set to false.
    /// </summary>
    public static ActionParameterVisibility GetParameterVisibility(int actionType)
    {
        // Shows the minimum-distance control for move, follow, intercept, fleet detach or escort,
        // message, and shield, sensor and transponder toggles.
        bool showMinDistance = actionType is 62
            or 122
            or 128
            or 129
            or 133
            or 160
            or 161
            or 162
            or 163
            or 164
            or 165
            or 166
            or 167;

        // Shows the max-items control for colonists, item transfers, 100, 143 and 150. Types 96,
        // 97, 110 to 112 and 146 need a quantity but do not show this control.
        bool showMaxItems = actionType is 6
            or 7
            or 92
            or 93
            or 94
            or 95
            or 100
            or 143
            or 150
            or 154
            or 155
            or 156;

        // The orbit-distance control applies only to 63, Extended Orbit.
        bool showOrbDistance = actionType == 63;

        // No action type shows the load-sub-units control.
        bool showLoadSubUnits = false;

        return new ActionParameterVisibility(
            showMinDistance,
            showMaxItems,
            showOrbDistance,
            showLoadSubUnits);
    }

    /// <summary>
    /// Per-category special-handling bucket used by command validation when
    /// a destination/action pair needs named tuning channels.
    /// </summary>
    public static bool NeedsSpecialHandling(int actionType)
    {
        // FleetManagement, Special, CombatSensors, Movement and uncategorised types never need
        // special handling. An unknown type therefore gets false through the Movement fallback.
        var cat = GetCategory(actionType);
        return cat is ActionCategory.Transit
            or ActionCategory.Survey
            or ActionCategory.Cargo
            or ActionCategory.Fuel
            or ActionCategory.Ordnance
            or ActionCategory.Colony;
    }

    /// <summary>
    /// All action types defined across the registry, sorted ascending. Useful
    /// for serializers and tests that need to enumerate the catalog.
    /// </summary>
    public static int[] GetAllActionTypes()
    {
        // The set removes duplicates across destination lists. Types that appear only in
        // DisplayNames or Categories, such as 0 and 124, are not included.
        var set = new HashSet<int>();
        var ordered = new List<int>();
        foreach (var arr in ValidActions.Values)
        {
            foreach (var t in arr)
            {
                if (set.Add(t)) ordered.Add(t);
            }
        }

        // Sorting makes the result independent of the order in which the dictionary is enumerated.
        ordered.Sort();
        return ordered.ToArray();
    }
}

/// <summary>
/// Per-action set of UI flags indicating which extra parameter controls a
/// wizard should expose alongside quantity. Defaults are set by the static
/// per-action lookup.
/// </summary>
public readonly struct ActionParameterVisibility
{
    /// <summary>
    /// Each flag only controls whether the UI shows that control; it does not validate the value
    /// entered.
    /// </summary>
    public bool ShowMinDistance { get; }
    public bool ShowMaxItems { get; }
    public bool ShowOrbDistance { get; }
    public bool ShowLoadSubUnits { get; }

    public ActionParameterVisibility(bool minDistance, bool maxItems, bool orbDistance, bool loadSubUnits)
    {
        ShowMinDistance = minDistance;
        ShowMaxItems = maxItems;
        ShowOrbDistance = orbDistance;
        ShowLoadSubUnits = loadSubUnits;
    }
}
