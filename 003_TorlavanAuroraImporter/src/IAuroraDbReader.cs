using Torlavan.AuroraImporter.IR;

namespace Torlavan.AuroraImporter;

/// <summary>Reads an Aurora 4x <c>.db</c> file into the IR shape (read-only).</summary>
public interface IAuroraDbReader
{
    /// <summary>Parse a player <c>.db</c> (optional <paramref name="gameId"/> must match the <c>Game</c> row when provided).</summary>
    Result<AuroraGameModel> Read(string dbPath, int? gameId = null);
}
