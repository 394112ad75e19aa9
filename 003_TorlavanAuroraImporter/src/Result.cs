namespace Torlavan.AuroraImporter;

/// <summary>Outcome of a read: the value on success, the reason on failure (readers return it instead of throwing).</summary>
public sealed class Result<T>
{
    private Result(bool isSuccess, T? value, string? error)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
    }

    public bool IsSuccess { get; }

    /// <summary>The value read; default when <see cref="IsSuccess"/> is false.</summary>
    public T? Value { get; }

    /// <summary>Why the read failed; null on success.</summary>
    public string? Error { get; }

    public static Result<T> Success(T value) => new(true, value, null);

    public static Result<T> Failure(string error) => new(false, default, error);
}
