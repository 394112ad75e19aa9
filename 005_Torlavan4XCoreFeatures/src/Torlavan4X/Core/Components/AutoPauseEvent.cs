/*
 * Names eight auto-pause events twice: once as string ids and once as bit flags that can be
 * combined, one flag for each id name.
 */
using System;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Components;

public static class AutoPauseEventIds
{
    public const string PlanetColonized = "planet_colonized";
    public const string ResearchCompleted = "research_completed";
    public const string FleetCombatStarted = "fleet_combat_started";
    public const string FleetArrived = "fleet_arrived";
    public const string ConstructionCompleted = "construction_completed";
    public const string LeaderRecruited = "leader_recruited";
    public const string LeaderDied = "leader_died";
    public const string SensorContact = "sensor_contact";
}

/// <summary>
/// Each flag is a distinct bit from 1 to 128, so All is 255, and a set like PlanetColonized with
/// FleetArrived is 1 | 8 = 9.
/// </summary>
[Flags]
public enum AutoPauseEventType
{
	None = 0,
	PlanetColonized = 1 << 0,
	ResearchCompleted = 1 << 1,
	FleetCombatStarted = 1 << 2,
	FleetArrived = 1 << 3,
	ConstructionCompleted = 1 << 4,
	LeaderRecruited = 1 << 5,
	LeaderDied = 1 << 6,
	SensorContact = 1 << 7,
	All = PlanetColonized | ResearchCompleted | FleetCombatStarted | FleetArrived | ConstructionCompleted | LeaderRecruited | LeaderDied | SensorContact
}
