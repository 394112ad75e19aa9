/*
 * Holds server settings with defaults; the embedded factory config's Server section uses the same
 * property names.
 */
namespace Torlavan.Api.Configuration;

public class ServerConfig
{
    public string ServerName { get; set; } = "Torlavan Prime";
    public GameMode Mode { get; set; }
    public int MaxPlayers { get; set; } = 16;
    public bool AllowSpectators { get; set; } = true;
    public string? ServerPassword { get; set; } = null;
    public string? InitialAdmin { get; set; } = null; // Player ID
}
