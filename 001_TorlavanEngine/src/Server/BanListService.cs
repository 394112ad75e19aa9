/*
 * Keeps the server's ban list in memory as an immutable dictionary keyed by player id and mirrors
 * it to a banlist.json file in the save directory. The constructor resolves the path and loads the
 * file once; after that this class only writes the file and never reads it again. Ban, unban and
 * clear each take a one-slot semaphore, swap in a new dictionary, then rewrite the whole file
 * while still holding it, so changes are applied one at a time. Lookup and listing read the
 * current dictionary reference without the semaphore, so they see either the old map or the new
 * one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Server;

namespace Torlavan.Engine.Server;

/// <summary>
/// File-backed implementation of IBanListService.
/// Persists ban list to Saves/banlist.json in JSON format.
/// Uses ImmutableDictionary for thread-safe concurrent reads.
/// </summary>
public class BanListService : IBanListService
{
    /// <summary>
    /// Full path of the JSON file, fixed at construction; changing the save directory setting later
    /// does not move this instance's file.
    /// </summary>
    private readonly string _banListFilePath;
    private readonly IGameLogger _logger;
    /// <summary>
    /// Serializes ban, unban and clear so their check, dictionary swap and file rewrite cannot
    /// interleave; an initial and maximum count of 1 makes it an awaitable mutex.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    /// <summary>
    /// Replaced as a whole on each change, never mutated; keys use the default ordinal string
    /// comparison, so "Abc" and "abc" are separate bans.
    /// </summary>
    private ImmutableDictionary<string, BanEntry> _bans = ImmutableDictionary<string, BanEntry>.Empty;

    public BanListService(IConfiguration config, IGameLogger logger)
    {
        _logger = logger;

        // Determine file path from config
        string saveDir = config.Get<string>("Core", "core.save_directory") 
                        ?? Path.Combine(Directory.GetCurrentDirectory(), "Saves");
        _banListFilePath = Path.Combine(saveDir, "banlist.json");

        // Load existing bans
        LoadData();
    }

    /// <summary>Bans a player by player ID.</summary>
    public async Task<bool> BanPlayerAsync(string playerId, string reason, string bannedBy)
    {
        // A blank or whitespace id throws here, while unban returns false and lookup returns null
        // for the same input.
        if (string.IsNullOrWhiteSpace(playerId))
            throw new ArgumentException("Player ID cannot be empty.", nameof(playerId));

        await _fileLock.WaitAsync();
        try
        {
            // Checked under the lock, so two concurrent bans of one id give one true and one
            // false, and the first entry's reason and time are kept.
            if (_bans.ContainsKey(playerId))
            {
                _logger.Log("BanList", LogLevel.Warn, $"Player {playerId} is already banned");
                return false;
            }

            var banEntry = new BanEntry
            {
                PlayerId = playerId,
                Reason = reason ?? "No reason provided",
                BannedAt = DateTime.UtcNow,
                BannedBy = bannedBy
            };

            // The dictionary is swapped before saving, so if SaveDataAsync throws, the new entry
            // stays in memory and the exception reaches the caller after the finally releases the
            // lock.
            _bans = _bans.Add(playerId, banEntry);
            await SaveDataAsync();

            _logger.Log("BanList", LogLevel.Info, $"Player {playerId} banned by {bannedBy}. Reason: {banEntry.Reason}");
            return true;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>Removes a ban for a player.</summary>
    public async Task<bool> UnbanPlayerAsync(string playerId)
    {
        if (string.IsNullOrWhiteSpace(playerId))
            return false;

        await _fileLock.WaitAsync();
        try
        {
            if (!_bans.ContainsKey(playerId))
                return false;

            _bans = _bans.Remove(playerId);
            await SaveDataAsync();

            _logger.Log("BanList", LogLevel.Info, $"Player {playerId} has been unbanned");
            return true;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>Checks if a player is currently banned.</summary>
    public Task<BanEntry?> IsPlayerBannedAsync(string playerId)
    {
        // Reads the current reference without the semaphore, so a ban that is still being saved
        // may or may not be visible yet.
        if (string.IsNullOrWhiteSpace(playerId))
            return Task.FromResult<BanEntry?>(null);

        _bans.TryGetValue(playerId, out var entry);
        return Task.FromResult(entry);
    }

    /// <summary>Gets all currently banned players.</summary>
    public Task<IReadOnlyList<BanEntry>> GetAllBansAsync()
    {
        // Copies the values into a new list, so later bans do not change what the caller holds;
        // the order does not follow ban time.
        return Task.FromResult<IReadOnlyList<BanEntry>>(_bans.Values.ToList());
    }

    /// <summary>Clears all bans.</summary>
    public async Task ClearAllBansAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            // The file is rewritten with an empty bans array, not deleted.
            _bans = ImmutableDictionary<string, BanEntry>.Empty;
            await SaveDataAsync();
            _logger.Log("BanList", LogLevel.Info, "All bans have been cleared");
        }
        finally
        {
            _fileLock.Release();
        }
    }

    // =========================================================================
    // Private implementation
    // =========================================================================

    private void LoadData()
    {
        if (!File.Exists(_banListFilePath))
        {
            _logger.Log("BanList", LogLevel.Debug, $"Ban list file not found at {_banListFilePath}. Starting with empty ban list.");
            return;
        }

        try
        {
            string json = File.ReadAllText(_banListFilePath);
            var fileData = JsonSerializer.Deserialize<BanListFileData>(json);

            // A missing "bans" property keeps the initializer's empty list, and an explicit null
            // or a JSON null document skips the loop; either way the list starts empty.
            if (fileData?.Bans != null)
            {
                var builder = ImmutableDictionary.CreateBuilder<string, BanEntry>();
                foreach (var ban in fileData.Bans)
                {
                    // The indexer is used instead of Add, so a duplicate id in the file does not
                    // throw and the later entry wins: entries for p1 with reasons A and then B
                    // load as B.
                    builder[ban.PlayerId] = ban;
                }
                _bans = builder.ToImmutable();
            }

            _logger.Log("BanList", LogLevel.Info, $"Loaded {_bans.Count} banned players from {_banListFilePath}");
        }
        catch (Exception ex)
        {
            _logger.Log("BanList", LogLevel.Error, $"Failed to load ban list file: {ex.Message}");
            // Any read or parse failure starts the server with no bans instead of failing
            // construction; the file stays as it is until the next change overwrites it.
            _bans = ImmutableDictionary<string, BanEntry>.Empty;
        }
    }

    private async Task SaveDataAsync()
    {
        try
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            // Ensure directory exists
            string? directory = Path.GetDirectoryName(_banListFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // Always writes the full current set, not just the change.
            var fileData = new BanListFileData { Bans = _bans.Values.ToList() };
            string json = JsonSerializer.Serialize(fileData, options);

            await File.WriteAllTextAsync(_banListFilePath, json);
        }
        catch (Exception ex)
        {
            _logger.Log("BanList", LogLevel.Error, $"Failed to save ban list file: {ex.Message}");
            // Rethrown so the calling ban, unban or clear reports the failure to its own caller.
            throw;
        }
    }

    /// <summary>Internal structure for JSON file serialization.</summary>
    private class BanListFileData
    {
        [JsonPropertyName("bans")]
        public List<BanEntry> Bans { get; set; } = new();
    }
}
