namespace Torlavan.Server.DTOs;

/// <summary>The text of a UI definition file, read or to be saved.</summary>
public sealed class UiFileContent
{
    public string Path { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;
}
