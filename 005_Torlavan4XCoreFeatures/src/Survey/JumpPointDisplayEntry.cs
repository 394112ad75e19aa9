/*
 * Readonly value pairing a jump point's ids, index and exploration and stabilization flags with
 * its label, marker and tooltip strings.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Survey;

internal readonly record struct JumpPointDisplayEntry(
    EntityId JumpPointId,
    EntityId SystemId,
    int Index,
    bool IsExplored,
    bool IsStabilized,
    string FullLabel,
    string MarkerText,
    string MarkerVariant,
    string Tooltip);
