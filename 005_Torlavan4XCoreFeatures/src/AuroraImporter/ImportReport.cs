/*
 * Tallies the results of an import. Each Note method bumps its counter and appends its note, while
 * Mapped and Stale are set directly; AuroraToTorlavanId is a string-keyed table of long ids.
 */
namespace Torlavan4X.Core.Features.AuroraImporter;

public sealed class ImportReport
{
    public int Mapped { get; set; }
    public int Approximated { get; set; }
    public int Unmapped { get; set; }
    public int Dropped { get; set; }
    public bool Stale { get; set; }
    public string? StaleReason { get; set; }
    public List<string> Notes { get; } = new();
    public Dictionary<string, long> AuroraToTorlavanId { get; } = new();

    public void NoteApproximated(string note) { Approximated++; Notes.Add(note); }
    public void NoteUnmapped(string note) { Unmapped++; Notes.Add(note); }
    public void NoteDropped(string note) { Dropped++; Notes.Add(note); }
}
