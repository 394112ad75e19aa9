using Torlavan.Api;

namespace Torlavan.Engine.Logging;

/// <summary>
/// A feature's logger: tags the category of each line with the feature id and passes it on to the
/// root logger, which filters and writes it.
/// </summary>
public sealed class ContextLogger : IGameLogger
{
    private readonly IGameLogger _root;
    private readonly string _featureId;

    public ContextLogger(IGameLogger root, string featureId)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _featureId = featureId;
    }

    private string Tag(string category) => $"{_featureId}/{category}";

    public void Log(string category, LogLevel level, string message) => _root.Log(Tag(category), level, message);

    public void Verbose(string category, string message) => _root.Verbose(Tag(category), message);

    public void Debug(string category, string message) => _root.Debug(Tag(category), message);

    public void Info(string category, string message) => _root.Info(Tag(category), message);

    public void Warn(string category, string message) => _root.Warn(Tag(category), message);

    public void Error(string category, string message) => _root.Error(Tag(category), message);

    public void LogException(string category, Exception exception) => _root.LogException(Tag(category), exception);
}
