/*
 * Event value reporting which content changed in a hot reload, the files involved, the time, and
 * an optional error.
 */
using System;
using System.Collections.Generic;

namespace Torlavan.Api.Events
{
    public readonly record struct HotReloadEvent(
        bool DataChanged,
        bool UiChanged,
        IReadOnlyList<string> ChangedFiles,
        DateTimeOffset OccurredAtUtc,
        string? Error = null
    );
}
