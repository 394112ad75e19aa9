/*
 * Records that describe registered shell entries and one session's shell layout.
 */
using System.Collections.Generic;

namespace Torlavan.Api.UI;

/// <summary>
/// Optional fields default to none, so an entry needs only an id, a surface and a title.
/// </summary>
public sealed record ShellEntry(
    string Id,
    ShellSurface Surface,
    string Title,
    Icon? Icon = null,
    string? OpenCommandId = null,
    IReadOnlyList<string>? RequiredRoles = null,
    bool IsToggle = false,
    int SortOrder = 0);

public sealed record SessionShellEntry(
    string Id,
    string Title,
    Icon? Icon,
    ViewType Type,
    NavMode Mode,
    bool HadCustomParameters);

/// <summary>
/// Holds at most one active static screen, alongside lists of floating windows and overlays. Both
/// flags default to false.
/// </summary>
public sealed record SessionShellState(
    SessionShellEntry? ActiveStaticScreen,
    IReadOnlyList<WindowEntry> FloatingWindows,
    IReadOnlyList<SessionShellEntry> Overlays,
    bool IsSmModeActive = false,
    bool IsDockReady = false);
