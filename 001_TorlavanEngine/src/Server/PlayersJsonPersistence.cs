using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Network;
using Torlavan.Api.Server;

namespace Torlavan.Engine.Server;

/// <summary>
/// The server's player accounts (id, name, roles) and the session tokens issued to them, kept in
/// <c>players.json</c> in the save directory (<c>Core:core.save_directory</c>, else <c>Saves</c>
/// in the working directory), beside the ban list. Every change is written at once.
/// </summary>
public sealed class PlayersJsonPersistence : IPlayerAuthentication, ISessionTokenService
{
    private readonly string _filePath;
    private readonly IGameLogger _logger;
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly Dictionary<string, PlayerProfile> _players = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _tokenToPlayer = new(StringComparer.Ordinal);

    public PlayersJsonPersistence(IConfiguration config, IGameLogger logger)
    {
        _logger = logger;
        string saveDir = config.Get<string>("Core", "core.save_directory")
                         ?? Path.Combine(Directory.GetCurrentDirectory(), "Saves");
        _filePath = Path.Combine(saveDir, "players.json");
        LoadData();
    }

    /// <summary>A copy of the player's account, or null when unknown.</summary>
    public async Task<PlayerProfile?> GetPlayerAsync(string playerId)
    {
        await _fileLock.WaitAsync();
        try
        {
            return _players.TryGetValue(playerId, out var player) ? Copy(player) : null;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>The player's account; a missing one is created with the given name and roles.</summary>
    public async Task<PlayerProfile> GetOrCreatePlayerAsync(string playerId, string displayName, PlayerRole roles)
    {
        await _fileLock.WaitAsync();
        try
        {
            if (!_players.TryGetValue(playerId, out var player))
            {
                player = new PlayerProfile { PlayerId = playerId, DisplayName = displayName, Roles = roles, UpdatedAt = DateTime.UtcNow };
                _players[playerId] = player;
                await SaveDataAsync();
                _logger.Info("Players", $"Created account {playerId} ({roles})");
            }

            return Copy(player);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <exception cref="KeyNotFoundException">No account has the id.</exception>
    public async Task UpdatePlayerRolesAsync(string playerId, PlayerRole roles)
    {
        await _fileLock.WaitAsync();
        try
        {
            if (!_players.TryGetValue(playerId, out var player))
                throw new KeyNotFoundException($"Unknown player '{playerId}'.");

            player.Roles = roles;
            player.UpdatedAt = DateTime.UtcNow;
            await SaveDataAsync();
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>Issues a new random session token for the player.</summary>
    public async Task<string> IssueSessionTokenAsync(string playerId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        await _fileLock.WaitAsync();
        try
        {
            _tokenToPlayer[token] = playerId;
            await SaveDataAsync();
            return token;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>The player the token was issued to, or null for an unknown or revoked token.</summary>
    public async Task<string?> ValidateSessionTokenAsync(string token)
    {
        await _fileLock.WaitAsync();
        try
        {
            return _tokenToPlayer.TryGetValue(token, out var playerId) ? playerId : null;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>True while the player holds a session token, i.e. has not logged out.</summary>
    public async Task<bool> HasSessionTokenAsync(string playerId)
    {
        await _fileLock.WaitAsync();
        try
        {
            return _tokenToPlayer.ContainsValue(playerId);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task RevokeSessionTokensForPlayerAsync(string playerId)
    {
        await _fileLock.WaitAsync();
        try
        {
            var revoked = _tokenToPlayer.Where(kv => kv.Value == playerId).Select(kv => kv.Key).ToList();
            if (revoked.Count == 0) return;

            foreach (var token in revoked)
                _tokenToPlayer.Remove(token);
            await SaveDataAsync();
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private static PlayerProfile Copy(PlayerProfile p) => new()
    {
        PlayerId = p.PlayerId,
        DisplayName = p.DisplayName,
        Roles = p.Roles,
        UpdatedAt = p.UpdatedAt,
    };

    private void LoadData()
    {
        if (!File.Exists(_filePath)) return;

        try
        {
            var data = JsonSerializer.Deserialize<PlayersFileData>(File.ReadAllText(_filePath));
            foreach (var player in data?.Players ?? new())
                _players[player.PlayerId] = player;
            foreach (var session in data?.Sessions ?? new())
                _tokenToPlayer[session.Token] = session.PlayerId;
            _logger.Info("Players", $"Loaded {_players.Count} player account(s) from {_filePath}");
        }
        catch (Exception ex)
        {
            // An unreadable file starts empty; the next change overwrites it.
            _logger.Error("Players", $"Failed to load {_filePath}: {ex.Message}");
        }
    }

    /// <summary>Callers hold the file lock.</summary>
    private async Task SaveDataAsync()
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var data = new PlayersFileData
        {
            Players = _players.Values.Select(Copy).ToList(),
            Sessions = _tokenToPlayer.Select(kv => new SessionEntry { Token = kv.Key, PlayerId = kv.Value }).ToList(),
        };
        await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    private sealed class PlayersFileData
    {
        [JsonPropertyName("players")]
        public List<PlayerProfile> Players { get; set; } = new();

        [JsonPropertyName("sessions")]
        public List<SessionEntry> Sessions { get; set; } = new();
    }

    private sealed class SessionEntry
    {
        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        [JsonPropertyName("playerId")]
        public string PlayerId { get; set; } = string.Empty;
    }
}
