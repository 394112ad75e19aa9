namespace Torlavan.Api;

/// <summary>
/// Severity of a log line, lowest first. <see cref="Warn"/> and <see cref="Fatal"/> are synonyms of
/// <see cref="Warning"/> and <see cref="Critical"/>.
/// </summary>
public enum LogLevel
{
    Debug = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
    Critical = 4,

    Warn = Warning,
    Fatal = Critical,
}

/// <summary>
/// Writes log lines tagged with a category (the subsystem or source).
/// </summary>
public interface IGameLogger
{
    void Log(string category, LogLevel level, string message);

    void Verbose(string category, string message);

    void Debug(string category, string message);

    void Info(string category, string message);

    void Warn(string category, string message);

    void Error(string category, string message);

    void LogException(string category, Exception exception);
}
