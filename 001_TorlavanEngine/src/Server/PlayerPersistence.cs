/*
 * Stores one JSON file per player profile in a directory chosen at construction: the
 * TORLAVAN_PROFILE_DIR environment variable when set, otherwise the dataRoot argument, otherwise
 * Torlavan/Profiles under the user's application-data folder. Every operation maps the player id
 * to a file name through GetPath and reads or writes the whole file at once.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Torlavan.Api.Server;

namespace Torlavan.Engine.Server;

/// <summary>
/// Handles player data persistence using JSON files in the user's AppData directory.
/// </summary>
public class PlayerPersistence : IPlayerPersistence
{
    private readonly string _profileDir;

    public PlayerPersistence(string? dataRoot = null)
    {
        var envProfileDir = Environment.GetEnvironmentVariable("TORLAVAN_PROFILE_DIR");
        _profileDir = string.IsNullOrWhiteSpace(envProfileDir)
            ? dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlavan", "Profiles")
            : envProfileDir;

        // Created up front so that SaveProfile can create files without checking for the folder.
        if (!Directory.Exists(_profileDir))
        {
            Directory.CreateDirectory(_profileDir);
        }
    }

    public Task<bool> HasProfile(string playerId)
    {
        var path = GetPath(playerId);
        return Task.FromResult(File.Exists(path));
    }

    public async Task<T> GetProfile<T>(string playerId) where T : class, new()
    {
        var path = GetPath(playerId);
        // A missing file gives a new default profile instead of an error, and so does a file whose
        // JSON is the literal null.
        if (!File.Exists(path)) return new T();

        using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream) ?? new T();
    }

    public async Task SaveProfile<T>(string playerId, T profile) where T : class
    {
        var path = GetPath(playerId);
        // File.Create truncates any existing file, so each save replaces the whole profile.
        using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, profile);
    }

    private string GetPath(string playerId)
    {
        // Sanitize playerId for filename
        var safeId = string.Join("_", playerId.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(_profileDir, $"{safeId}.json");
    }
}
