/*
 * Defines plain structs for event-log storage: an EventBucket groups EventEntry rows under one
 * increment id and game time, and EventCategory labels each entry.
 */
using Torlavan.Api;

using System.Collections.Generic;

namespace Torlavan4X.Core.Features.EventLog.Components;

public struct EventBucket
{
	public int IncrementId;
	public double GameTime;
	/// <summary>
	/// A copy of the struct copies only the reference, so both copies share one list; a default
	/// bucket has this field null.
	/// </summary>
	public List<EventEntry> Entries;
}

public struct EventEntry
{
	public int EventTypeId;
	public string Message;
	public EntityId RaceId;
	public EntityId SystemId;
	public EntityId PopulationId; // or LifepodContainerId
	public EntityId CommanderId;
	public EntityId FleetId;
	public double X;
	public double Y;
	public EventCategory Category;
	public double Timestamp;
	public bool IsSmOnly;
}

public enum EventCategory
{
	All = 0,
	PopProduction = 1,
	Commander = 2,
	PopMining = 3,
	PopEnvironment = 4,
	PopShipbuilding = 5,
	PopGroundUnits = 6,
	PopResearch = 7,
	CombatResults = 8,
	Ship = 9,
	Fleet = 10,
	JumpPoint = 11,
	System = 12,
	PopSummary = 14,
	Intelligence = 15,
	MissileSalvo = 16,
	Combat = 17,
	SYUpgrade = 18,
	Diplomacy = 19
}
