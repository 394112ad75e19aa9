namespace Torlavan.Server.DTOs;

/// <summary>A UI definition file as LVT Studio lists it.</summary>
public sealed class UiFileInfo
{
    /// <summary>Path relative to the folder of its source, with '/' separators.</summary>
    public string Path { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>"core", or the folder name of the module the file comes from.</summary>
    public string Source { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    /// <summary>Last write time, UTC.</summary>
    public DateTime LastModified { get; set; }
}
