/*
 * Caches assets in one dictionary keyed by string, shared by the paths given to Load and the ids
 * given to Register. Load returns a cached asset or creates one. Get and TryGet only read the
 * cache, and Unload removes an entry. Load and Get treat a key that holds an asset of another type
 * as an error, while TryGet just reports false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Torlavan.Api;          // Für IGameLogger
using Torlavan.Api.Assets;   // Für Texture2D

namespace Torlavan.Engine.Assets;

public class AssetManager : IAssetManager
{
    private readonly IGameLogger _logger;
    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparer, so "a.png" and "A.png" are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, IAsset> _assets = new();

    // WICHTIG: Der IGameLogger MUSS im Konstruktor stehen
    public AssetManager(IGameLogger logger)
    {
        _logger = logger;
    }

    public T Load<T>(string path) where T : class, IAsset
    {
        // A cached asset of a different type is never replaced here. For example, if a
        // non-Texture2D asset is registered under "ui/icon", then Load<Texture2D>("ui/icon") logs
        // an error and throws InvalidCastException.
        if (_assets.TryGetValue(path, out var existingAsset))
        {
            if (existingAsset is T typedAsset) return typedAsset;

            _logger.Error("Assets", $"Asset at {path} exists but is type {existingAsset.GetType().Name}, expected {typeof(T).Name}");
            throw new InvalidCastException($"Asset mismatch: {path}");
        }

        IAsset newAsset = null;
        // Only Texture2D can be created, from the path and the fixed arguments 64 and 64. Any
        // other T throws NotSupportedException before anything is cached.
        if (typeof(T) == typeof(Texture2D))
        {
            newAsset = new Texture2D(path, 64, 64);
            _logger.Info("Assets", $"Loaded Texture: {path}");
        }
        else
        {
            _logger.Error("Assets", $"Unsupported asset type: {typeof(T).Name}");
            throw new NotSupportedException($"Unknown asset type: {typeof(T).Name}");
        }

        if (newAsset != null)
        {
            _assets[path] = newAsset;
            return (T)newAsset;
        }

        throw new FileNotFoundException($"Could not load asset: {path}");
    }
    public T? Get<T>(string path) where T : class, IAsset
    {
        if (_assets.TryGetValue(path, out var asset))
        {
            if (asset is T typed) return typed;
            _logger.Error("Assets", $"Asset mismatch for {path}. Found {asset.GetType().Name}, expected {typeof(T).Name}");
            return null;
        }

        // A miss logs every cached key, so the requested path can be compared against what is
        // actually loaded.
        _logger.Warn("Assets", $"Asset not found: {path}. Available: {string.Join(", ", _assets.Keys)}");
        return null;
    }

    public bool TryGet<T>(string path, out T asset) where T : class, IAsset
    {
        // Direkter Versuch, ohne hässliches out default(T)
        if (_assets.TryGetValue(path, out var found))
        {
            if (found is T typed)
            {
                asset = typed;
                return true;
            }
        }

        // The null-forgiving value only satisfies the non-nullable out parameter, so callers must
        // check the return value before using asset.
        asset = null!;
        return false;
    }

    public void Register(IAsset asset)
    {
        // Assets without an Id are ignored silently. An existing entry with the same id is
        // overwritten, even if it holds another asset type.
        if (string.IsNullOrEmpty(asset.Id)) return;

        _assets[asset.Id] = asset;
        _logger.Debug("Assets", $"Registered {asset.GetType().Name}: {asset.Id}");
    }

    public void Unload(string path)
    {
        // Unloading an unknown path does nothing and logs nothing.
        if (_assets.Remove(path))
        {
            _logger.Info("Assets", $"Unloaded {path}");
        }
    }
}
