namespace Torlavan.Engine.Logging;

/// <summary>
/// Appends log lines to one file a day, <c>torlavan-yyyyMMdd.log</c>, in the given folder, which
/// is created on the first line.
/// </summary>
public sealed class FileLogSink
{
    private readonly string _logDirectory;
    private readonly object _gate = new();

    public FileLogSink(string logDirectory)
    {
        _logDirectory = logDirectory ?? throw new ArgumentNullException(nameof(logDirectory));
    }

    /// <summary>Appends one line to today's file.</summary>
    public void Write(string line)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_logDirectory);
            string path = Path.Combine(_logDirectory, $"torlavan-{DateTime.Now:yyyyMMdd}.log");
            File.AppendAllText(path, line + Environment.NewLine);
        }
    }
}
