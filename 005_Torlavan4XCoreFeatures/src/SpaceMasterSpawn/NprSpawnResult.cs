/*
 * Immutable result of a spawn, holding the race entity, its name and philosophy, two counts and
 * messages.
 */
using System.Collections.Generic;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.SpaceMasterSpawn;

/// <summary>
/// Messages is a mutable List, so record equality compares it by reference, not by contents.
/// </summary>
public sealed record NprSpawnResult(
    EntityId RaceEntityId,
    string RaceName,
    string PhilosophyId,
    int ResolvedGroupCount,
    int TechProgressionEntries,
    List<string> Messages);
