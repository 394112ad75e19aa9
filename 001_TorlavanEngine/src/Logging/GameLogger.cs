using Torlavan.Api;

namespace Torlavan.Engine.Logging;

/// <summary>
/// The root logger: drops lines below <see cref="MinimumLevel"/>, writes the rest to the console
/// when asked to, and hands each formatted line to every added sink.
/// </summary>
public sealed class GameLogger : IGameLogger
{
    private readonly bool _writeToConsole;
    private readonly object _gate = new();
    private readonly List<Action<string>> _sinks = new();

    public GameLogger(bool writeToConsole = true)
    {
        _writeToConsole = writeToConsole;
    }

    /// <summary>Lines below this level are dropped.</summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    /// <summary>Adds a receiver of every formatted line that passes <see cref="MinimumLevel"/>.</summary>
    public void AddSink(Action<string> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate)
            _sinks.Add(sink);
    }

    public void Log(string category, LogLevel level, string message)
    {
        if (level < MinimumLevel)
            return;

        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}";
        lock (_gate)
        {
            if (_writeToConsole)
            {
                if (level >= LogLevel.Error)
                    Console.Error.WriteLine(line);
                else
                    Console.WriteLine(line);
            }

            foreach (var sink in _sinks)
                sink(line);
        }
    }

    public void Verbose(string category, string message) => Log(category, LogLevel.Debug, message);

    public void Debug(string category, string message) => Log(category, LogLevel.Debug, message);

    public void Info(string category, string message) => Log(category, LogLevel.Info, message);

    public void Warn(string category, string message) => Log(category, LogLevel.Warn, message);

    public void Error(string category, string message) => Log(category, LogLevel.Error, message);

    public void LogException(string category, Exception exception) => Log(category, LogLevel.Error, exception.ToString());
}
