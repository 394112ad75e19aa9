namespace Torlavan.Server.DTOs;

/// <summary>Body of a request that creates a UI definition file.</summary>
public sealed class CreateFileRequest
{
    public string Path { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;
}
