/*
 * Exposes console commands that save and load the world through the save-game manager service,
 * plus commands that list saves and print help. Each save or load command joins its arguments into
 * a save name and hands it to a private helper. The helper resolves ISaveGameManager and IWorld
 * from the context's services and reports missing services, failures and caught exceptions as
 * returned text. Loading subscribes to the manager's LoadCompleted event around the LoadGame call
 * to capture the outcome, then restores the simulation clock through the driver feature. The
 * feature keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.Serialization;

namespace Torlavan4X.Core.Features.PersistenceConsole;

/// <summary>
/// Console command feature providing save/load commands.
/// Enables save and load functionality via console commands.
/// </summary>
[Feature("torlavan4x.core.persistence.console")]
[FeatureDependency(typeof(Torlavan4X.Core.Features.Driver.CoreDriverFeature))]
public sealed class PersistenceConsoleCommandsFeature : IFeature
{
    /// <summary>
    /// Nothing is set up here; every command resolves its services per call from the command
    /// context.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
    }

    public void OnDisable()
    {
    }

    #region Save/Load Commands

    [ConsoleCommand("save", "Save the current game state to a file", "save [name]", PlayerRole.Admin)]
    public string SaveGame(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // An empty argument list is rejected before any service lookup, so nothing is logged or
        // touched.
        if (args.Count == 0)
        {
            return "Error: Save name is required. Usage: save [name]";
        }

        // Tokens are rejoined with single spaces, so "save My Game" produces the save name "My
        // Game".
        var saveName = string.Join(" ", args);
        return SaveGameInternal(ctx, saveName);
    }

    [ConsoleCommand("load", "Load a game state from a file", "load [name]", PlayerRole.Admin)]
    public string LoadGame(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (args.Count == 0)
        {
            return "Error: Save name is required. Usage: load [name]";
        }

        var saveName = string.Join(" ", args);
        // The Error policy makes a mod mismatch refuse the load rather than strip anything.
        return LoadGameInternal(ctx, saveName, ModMismatchAction.Error);
    }

    [ConsoleCommand("load-safe", "Load a game state while stripping non-core components (for recovery)", "load-safe [name]", PlayerRole.Admin)]
    public string LoadGameSafe(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (args.Count == 0)
        {
            return "Error: Save name is required. Usage: load-safe [name]";
        }

        var saveName = string.Join(" ", args);
        // Same path as load, but with SafeMode so components from missing mods are stripped
        // instead of failing.
        return LoadGameInternal(ctx, saveName, ModMismatchAction.SafeMode);
    }

    [ConsoleCommand("list-saves", "List all available save files", "list-saves", PlayerRole.Observer)]
    public string ListSaves(ConsoleCommandContext ctx)
    {
        var saveManager = ctx.Services.GetService(typeof(ISaveGameManager)) as ISaveGameManager;
        if (saveManager is null)
        {
            return "Error: SaveGameManager service not available.";
        }

        var saves = saveManager.ListSaves();
        // Materialised once so the count check and the sort below enumerate the manager's result
        // only one time.
        var saveList = saves.ToList();

        if (saveList.Count == 0)
        {
            return "No saves found.";
        }

        var output = $"Found {saveList.Count} save(s):\n";
        // Entries are sorted newest first and numbered from 1 after sorting, with timestamps shown
        // in local time; three saves give a "Found 3 save(s):" header followed by lines "  1." to
        // "  3.".
        output += string.Join("\n", 
            saveList.OrderByDescending(s => s.Timestamp)
                .Select((s, i) => $"  {i + 1}. {s.SaveName} - {s.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm:ss} - {s.Mods.Length} mod(s)"));

        return output;
    }

    [ConsoleCommand("help-save", "Show help for persistence commands", "help-save", PlayerRole.Observer)]
    public string HelpSave()
    {
        // Static text that documents four commands; it does not list help-save itself.
        return "Persistence Commands:\n" +
               "  save [name]        - Save the current game with the specified name\n" +
               "  load [name]        - Load a saved game (validates mod compatibility)\n" +
               "  load-safe [name]   - Load a saved game in safe mode (ignores mod validation)\n" +
               "  list-saves         - List all available save files\n" +
               "\n" +
               "Examples:\n" +
               "  save MyGame            - Save game as 'MyGame'\n" +
               "  load MyGame            - Load 'MyGame' save\n" +
               "  load-safe MyGame       - Load 'MyGame' in safe mode (for recovery)\n" +
               "  list-saves             - Show all saves";
    }

    private string SaveGameInternal(ConsoleCommandContext ctx, string saveName)
    {
        // The manager is checked before the world, so when both are missing only the manager error
        // is returned.
        var saveManager = ctx.Services.GetService(typeof(ISaveGameManager)) as ISaveGameManager;
        if (saveManager is null)
        {
            return "Error: SaveGameManager service not available.";
        }

        var world = ctx.Services.GetService(typeof(IWorld)) as IWorld;
        if (world is null)
        {
            return "Error: World service not available.";
        }

        try
        {
            ctx.Logger.Info("Persistence", $"Console: Saving game to '{saveName}'...");
            // Any exception from SaveGame is caught below, logged, and turned into an error string
            // instead of propagating to the console.
            saveManager.SaveGame(world, saveName);
            return $"Saved successfully to '{saveName}'.";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("Persistence", $"Console: Save failed: {ex.Message}");
            return $"Error: Save failed - {ex.Message}";
        }
    }

    private string LoadGameInternal(ConsoleCommandContext ctx, string saveName, ModMismatchAction policy)
    {
        var saveManager = ctx.Services.GetService(typeof(ISaveGameManager)) as ISaveGameManager;
        if (saveManager is null)
        {
            return "Error: SaveGameManager service not available.";
        }

        var world = ctx.Services.GetService(typeof(IWorld)) as IWorld;
        if (world is null)
        {
            return "Error: World service not available.";
        }

        try
        {
            ctx.Logger.Info("Persistence", $"Console: Loading game from '{saveName}'...");
            
            // Subscribe to LoadCompleted event to capture the PartialLoadManifest
            LoadCompletedEventArgs? loadArgs = null;
            // The handler keeps the most recent event arguments. If the event is never raised,
            // loadArgs stays null and the load is treated as a success below.
            EventHandler<LoadCompletedEventArgs> handler = (s, e) => loadArgs = e;
            saveManager.LoadCompleted += handler;
            
            try
            {
                if (policy == ModMismatchAction.SafeMode)
                {
                    ctx.Logger.Info("Persistence", "Console: Safe mode - orphan components from missing mods will be stripped.");
                }
                
                // Under the SafeMode policy, components from missing mods are stripped instead of
                // failing the load. Under Error, a mod mismatch refuses the load, which the
                // completion reports as a failure.
                saveManager.LoadGame(world, saveName, policy);
            }
            finally
            {
                // Unsubscribe to avoid memory leaks
                saveManager.LoadCompleted -= handler;
            }
            
            // Only an explicit Success of false counts as failure; a null loadArgs falls through
            // to the success path.
            if (loadArgs is { Success: false })
            {
                ctx.Logger.Error("Persistence", $"Console: Load failed: {loadArgs.ErrorMessage}");
                return $"Error: Load failed - {loadArgs.ErrorMessage}";
            }

            // The running game continues from the saved date.
            Torlavan4X.Core.Features.Driver.CoreDriverFeature.TryRestoreSimulationClock(ctx.Services, world);

            var message = $"Loaded '{saveName}' successfully.";
            // The suffix tells the operator that stripping may have happened even when the
            // manifest reports none.
            if (policy == ModMismatchAction.SafeMode)
            {
                message += " (Safe mode)";
            }

            // Display orphan metadata warnings if available
            if (loadArgs?.PartialLoadManifest != null && loadArgs.PartialLoadManifest.HasStrippedComponents)
            {
                // The manifest summary follows a blank line after the success text, and the
                // stripped count is logged separately as a warning.
                message += "\n\n" + loadArgs.PartialLoadManifest.GetSummary();
                ctx.Logger.Warn("Persistence", $"Partial load: {loadArgs.PartialLoadManifest.TotalStrippedComponents} component(s) stripped");
            }

            ctx.Logger.Info("Persistence", $"Console: {message}");
            return message;
        }
        catch (Exception ex)
        {
            // Exceptions from LoadGame reach here after the finally block has already removed the
            // handler.
            ctx.Logger.Error("Persistence", $"Console: Load failed: {ex.Message}");
            return $"Error: Load failed - {ex.Message}";
        }
    }

    #endregion
}
