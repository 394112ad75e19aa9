/*
 * Parses text command lines, resolves aliases, checks that the caller has a player id and the role
 * the command requires, and then runs the matching handler. Commands live in one case-insensitive
 * table filled by Register, which the constructor uses for the built-in help, clear and safe-mode
 * commands. Each session has its own bounded output history: Execute appends the echoed input and
 * any error or result message, GetBuffer returns a copy, and the clear command empties it. The
 * safe-mode reset rewrites the JSON config file from a factory copy found by walking up from the
 * working directory, or from embedded default text, and then reloads it.
 */
using System.Collections.Concurrent;
using Torlavan.Api.Console;
using Torlavan.Api.Configuration;
using Torlavan.Api.Network;
using Torlavan.Engine.Configuration;

namespace Torlavan.Engine.DevConsole;

public sealed class ConsoleService : IConsoleService
{
    /// <summary>
    /// If a buffer holds 251 lines after an append, the oldest line is dropped so that 250 remain.
    /// </summary>
    private const int MaxBufferLines = 250;

    /// <summary>
    /// Keys are trimmed command names, and lookups in Execute and help ignore case.
    /// </summary>
    private readonly Dictionary<string, ConsoleCommand> _commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by session id; each list is locked on its own while it is read or changed.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<string>> _buffers = new ConcurrentDictionary<string, List<string>>();

    /// <summary>
    /// Alias targets are only looked up in the command table, so an alias whose target was never
    /// registered ends in "Command not found" with the target name.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "/inspect", "debug.inspect" },
        { "/perf", "debug.perf" },
        { "/registry", "debug.registry" },
        { "/reload", "sys.reload" }
    };

    public ConsoleService()
    {
        Register(new ConsoleCommand
        {
            Name = "/help",
            Description = "Lists available console commands.",
            Usage = "/help [command]",
            Handler = ExecuteHelp
        });

        Register(new ConsoleCommand
        {
            Name = "/clear",
            Description = "Clears the console output history for this session.",
            Usage = "/clear",
            Handler = ExecuteClear
        });

        Register(new ConsoleCommand
        {
            Name = "/safe-mode",
            Description = "Safe mode controls.",
            Usage = "/safe-mode reset",
            Handler = ExecuteSafeMode
        });
    }

    public void Register(ConsoleCommand command)
    {
        if (command == null) throw new ArgumentNullException(nameof(command));
        if (string.IsNullOrWhiteSpace(command.Name))
        {
            throw new ArgumentException("Command name is required.", nameof(command));
        }

        // Registering a name that already exists, in any letter case, replaces the earlier
        // command.
        _commands[command.Name.Trim()] = command;
    }

    public bool Unregister(string commandName)
    {
        if (string.IsNullOrWhiteSpace(commandName)) return false;
        // Returns false when nothing was registered under the trimmed name.
        return _commands.Remove(commandName.Trim());
    }

    /// <summary>
    /// Steps run in a fixed order: echo, parse, alias, lookup, player check, permission check,
    /// handler. Each failure is appended to the session buffer and returned without running the
    /// later steps.
    /// </summary>
    public ConsoleExecuteResult Execute(ConsoleCommandContext context, string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            // Blank input is rejected before anything is written to a buffer.
            return ConsoleExecuteResult.Error("No command provided.");
        }

        // Sessions without an id all share the "unknown" buffer.
        var sessionId = string.IsNullOrWhiteSpace(context.SessionId) ? "unknown" : context.SessionId;
        // The input is echoed before parsing, so even rejected lines appear in the history.
        AppendLine(sessionId, "> " + commandLine.Trim());

        if (!TryParseCommandLine(commandLine, out var nameToken, out var args, out var parseError))
        {
            var errorResult = ConsoleExecuteResult.Error(parseError);
            AppendLine(sessionId, errorResult.Message);
            return errorResult;
        }

        // Aliases match the raw first token ignoring case, so "/PERF" becomes debug.perf.
        if (Aliases.TryGetValue(nameToken, out var alias))
        {
            nameToken = alias;
        }

        if (!_commands.TryGetValue(nameToken, out var cmd))
        {
            var notFound = ConsoleExecuteResult.Error("Command not found: " + nameToken);
            AppendLine(sessionId, notFound.Message);
            return notFound;
        }

        // Check for authentication
        if (string.IsNullOrWhiteSpace(context.PlayerId))
        {
            // This check runs for every command that was found, so even /help needs a player id.
            var authError = ConsoleExecuteResult.Error("Authentication required: no player ID in context.");
            AppendLine(sessionId, authError.Message);
            return authError;
        }

        // Check permissions
        var permService = context.Services.GetService(typeof(IPermissionService)) as IPermissionService;
        // A missing permission service denies the command rather than allowing it.
        if (permService == null)
        {
            var permUnavailable = ConsoleExecuteResult.Error("Permission denied: permission service not available.");
            AppendLine(sessionId, permUnavailable.Message);
            return permUnavailable;
        }

        // The asynchronous permission check is waited on synchronously, so Execute blocks until it
        // completes.
        var hasPermission = permService.HasPermissionAsync(context.PlayerId, cmd.RequiredRole).GetAwaiter().GetResult();
        if (!hasPermission)
        {
            var permError = ConsoleExecuteResult.Error($"Permission denied: command requires {cmd.RequiredRole.Names()} role.");
            AppendLine(sessionId, permError.Message);
            return permError;
        }

        ConsoleExecuteResult result;
        try
        {
            result = cmd.Handler(context, args);
        }
        catch (Exception ex)
        {
            // A handler exception becomes an error result and is logged, so it does not escape
            // Execute.
            result = ConsoleExecuteResult.Error("Command failed: " + ex.Message);
            context.Logger.LogException("Console", ex);
        }

        // An empty message, such as the one /clear returns, adds nothing to the buffer.
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            AppendLine(sessionId, result.Message);
        }

        return result;
    }

    /// <summary>
    /// A null or empty prefix matches every name, returning all commands and aliases sorted; a name
    /// that is both a command and an alias is listed once.
    /// </summary>
    public IReadOnlyList<string> GetSuggestions(string prefix)
    {
        prefix = (prefix ?? string.Empty).Trim();

        // Suggest commands + aliases matching prefix.
        var commandSuggestions = _commands.Keys
            .Concat(Aliases.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return commandSuggestions;
    }

    public IReadOnlyList<string> GetBuffer(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return Array.Empty<string>();
        if (!_buffers.TryGetValue(sessionId, out var buffer)) return Array.Empty<string>();

        lock (buffer)
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // append.
            return buffer.ToList();
        }
    }

    private void ClearBuffer(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        if (!_buffers.TryGetValue(sessionId, out var buffer)) return;

        lock (buffer)
        {
            buffer.Clear();
        }
    }

    private void AppendLine(string sessionId, string line)
    {
        // Creates the session's list on first use; the add and the trim happen under the same
        // lock, so the cap holds.
        var buffer = _buffers.GetOrAdd(sessionId, _ => new List<string>());
        lock (buffer)
        {
            buffer.Add(line);
            if (buffer.Count > MaxBufferLines)
            {
                buffer.RemoveRange(0, buffer.Count - MaxBufferLines);
            }
        }
    }

    /// <summary>
    /// With no arguments, lists each registered command with its description, one per line and
    /// sorted, without aliases. With an argument, args[0] is looked up directly without alias
    /// resolution, so "/help /perf" finds nothing unless "/perf" itself is registered.
    /// </summary>
    private ConsoleExecuteResult ExecuteHelp(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (args.Count == 0)
        {
            var lines = _commands.Values
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(c =>
                {
                    var desc = string.IsNullOrWhiteSpace(c.Description) ? string.Empty : " - " + c.Description;
                    return c.Name + desc;
                });

            return ConsoleExecuteResult.Ok(string.Join("\n", lines));
        }

        var head = args[0];
        if (!_commands.TryGetValue(head, out var cmd))
        {
            return ConsoleExecuteResult.Error("Command not found: " + head);
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(cmd.Name);
        if (!string.IsNullOrWhiteSpace(cmd.Description)) sb.AppendLine(cmd.Description);
        if (!string.IsNullOrWhiteSpace(cmd.Usage)) sb.AppendLine($"Usage: {cmd.Usage}");
        // TrimEnd removes the final newline added by AppendLine.
        return ConsoleExecuteResult.Ok(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Execute has already echoed the /clear line before this runs, so that line is removed too,
    /// and the empty result message keeps the buffer empty afterwards.
    /// </summary>
    private ConsoleExecuteResult ExecuteClear(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Uses the same "unknown" fallback as Execute, so it clears the buffer that Execute wrote
        // to.
        var sessionId = string.IsNullOrWhiteSpace(ctx.SessionId) ? "unknown" : ctx.SessionId;
        ClearBuffer(sessionId);
        return ConsoleExecuteResult.Ok(string.Empty); // clear output only
    }

    private ConsoleExecuteResult ExecuteSafeMode(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Only the exact form "/safe-mode reset" acts; any other arguments get the usage text back
        // as a successful result.
        if (args.Count == 1 && string.Equals(args[0], "reset", StringComparison.OrdinalIgnoreCase))
        {
            var cfgMgr = ctx.Services.GetService(typeof(IConfigManager)) as IConfigManager;
            if (cfgMgr == null)
            {
                return ConsoleExecuteResult.Error("Config manager not available.");
            }

            // The target file path is needed, and only JsonConfigManager exposes it.
            var json = cfgMgr as JsonConfigManager;
            if (json == null)
            {
                return ConsoleExecuteResult.Error("Unsupported config manager (expected JsonConfigManager).");
            }

            // We can safely rewrite config.json in-place from the factory defaults, since this is a
            // maintenance utility. The running engine may not auto-apply changes, but the file will be
            // corrected and the server can be restarted.
            var factoryJson = TryLoadFactoryConfigJson(out var factoryPath);
            if (factoryJson == null)
            {
                return ConsoleExecuteResult.Error("Could not locate factory config.json.");
            }

            var targetPath = json.FilePath;
            try
            {
                // Overwrites the file with the factory text plus a trailing newline, then reloads
                // it; Load replaces the in-memory tree only if that text parses as a JSON object.
                File.WriteAllText(targetPath, factoryJson + Environment.NewLine);
                cfgMgr.Load();
            }
            catch (Exception ex)
            {
                ctx.Logger.LogException("SafeMode", ex);
                return ConsoleExecuteResult.Error("Failed to reset config: " + ex.Message);
            }

            // A null path means the embedded default text was written.
            var sourceText = factoryPath ?? "(embedded defaults)";
            return ConsoleExecuteResult.Ok($"Safe mode reset complete. Wrote {targetPath} from {sourceText}. Restart recommended.");
        }

        return ConsoleExecuteResult.Ok("Usage: /safe-mode reset");
    }

    /// <summary>
    /// The first token becomes the command name and the rest become arguments; whitespace-only
    /// input gives "No command provided", and an unclosed quote gives the tokenizer's error.
    /// </summary>
    private static bool TryParseCommandLine(string commandLine, out string commandName, out IReadOnlyList<string> args, out string error)
    {
        commandName = string.Empty;
        args = Array.Empty<string>();
        error = string.Empty;

        var tokens = Tokenize(commandLine, out error);
        if (tokens == null || tokens.Count == 0)
        {
            if (string.IsNullOrWhiteSpace(error)) error = "No command provided.";
            return false;
        }

        commandName = tokens[0];
        args = tokens.Count > 1 ? tokens.Skip(1).ToList() : Array.Empty<string>();
        return true;
    }

    /// <summary>
    /// Splits on whitespace outside quotes; single or double quotes group text, and a quote closes
    /// only on the same character that opened it, so the other kind is kept literally inside.
    /// </summary>
    private static List<string>? Tokenize(string input, out string error)
    {
        error = string.Empty;

        var tokens = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuotes = false;
        char quoteChar = '\0';

        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];

            if (inQuotes)
            {
                if (c == quoteChar)
                {
                    inQuotes = false;
                }
                else
                {
                    sb.Append(c);
                }
                continue;
            }

            // Quote marks are removed and joined to the text around them: /help "safe mode" gives
            // /help and safe mode, and a"b c"d gives the single token ab cd. An empty pair such as
            // "" produces no token.
            if (c == '"' || c == '\'')
            {
                inQuotes = true;
                quoteChar = c;
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                // Runs of whitespace produce no empty tokens.
                if (sb.Length > 0)
                {
                    tokens.Add(sb.ToString());
                    sb.Clear();
                }
                continue;
            }

            sb.Append(c);
        }

        // An unclosed quote fails the whole line rather than returning partial tokens.
        if (inQuotes)
        {
            error = "Unterminated quoted string.";
            return null;
        }

        if (sb.Length > 0)
        {
            tokens.Add(sb.ToString());
        }

        return tokens;
    }

    private static string? TryLoadFactoryConfigJson(out string? factoryPath)
    {
        factoryPath = null;

        // Attempt to locate the server's own repo-relative 004_TorlavanServer/config.json from cwd.
        // This keeps the safe-mode reset mechanism simple for mod developers.
        var found = TryFindRepoFile("004_TorlavanServer/config.json");
        // A config file found on disk is preferred over the embedded text, and its path is
        // reported back to the caller.
        if (found != null)
        {
            factoryPath = found;
            return File.ReadAllText(found);
        }

        // Used when no file was found, leaving factoryPath null; it holds Core, Hub and Server
        // sections.
        return
            "{\n" +
            "  \"Core\": {\n" +
            "    \"core.features.active\": [\"torlavan4x.core\", \"core.scenarios\", \"core.time_controls\"],\n" +
            "    \"AutoNavigateOnConnect\": true,\n" +
            "    \"DefaultViewId\": \"system_view\",\n" +
            "    \"Scenarios\": [\"Torlavan4X.Core.Scenarios.SolSystemScenario\"]\n" +
            "  },\n" +
            "  \"Hub\": {\n" +
            "    \"BaseUrl\": \"http://localhost\",\n" +
            "    \"Port\": 80,\n" +
            "    \"ApiPath\": \"/api/v1\",\n" +
            "    \"EnableModDownloads\": true\n" +
            "  },\n" +
            "  \"Server\": {\n" +
            "    \"ServerName\": \"Torlavan Prime\",\n" +
            "    \"Mode\": \"SinglePlayer\",\n" +
            "    \"MaxPlayers\": 16,\n" +
            "    \"AllowSpectators\": true,\n" +
            "    \"ServerPassword\": null,\n" +
            "    \"InitialAdmin\": null\n" +
            "  }\n" +
            "}";
    }

    /// <summary>
    /// Checks the current directory, then each parent up to the filesystem root, and returns the
    /// first existing match or null.
    /// </summary>
    private static string? TryFindRepoFile(string relativePath)
    {
        var dir = new DirectoryInfo(Directory.GetCurrentDirectory());
        while (dir != null)
        {
            var candidate = Path.Combine(dir.FullName, relativePath);
            if (File.Exists(candidate)) return candidate;
            dir = dir.Parent;
        }

        return null;
    }
}
