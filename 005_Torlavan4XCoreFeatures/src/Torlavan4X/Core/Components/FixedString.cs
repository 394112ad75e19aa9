using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Torlavan4X.Core.Components;

/// <summary>
/// Text of at most 32 UTF-8 bytes held inline, so a component that carries it stays unmanaged.
/// Made from a string by cast and read back with ToString() or a cast to string; longer text is
/// cut at the last whole character that fits. Saved and mapped as a plain JSON string.
/// </summary>
[JsonConverter(typeof(Converter))]
public struct FixedString32
{
    private ushort _length;
    private Bytes _bytes;

    public FixedString32(string? value)
    {
        _length = FixedStringText.Write(_bytes, value);
    }

    public static implicit operator FixedString32(string? value) => new(value);

    public static implicit operator string(FixedString32 value) => value.ToString();

    public override readonly string ToString() => FixedStringText.Read(_bytes, _length);

    [InlineArray(32)]
    private struct Bytes
    {
        private byte _element;
    }

    private sealed class Converter : JsonConverter<FixedString32>
    {
        public override FixedString32 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(reader.GetString());

        public override void Write(Utf8JsonWriter writer, FixedString32 value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}

/// <summary>
/// Text of at most 128 UTF-8 bytes held inline; see <see cref="FixedString32"/>.
/// </summary>
[JsonConverter(typeof(Converter))]
public struct FixedString128
{
    private ushort _length;
    private Bytes _bytes;

    public FixedString128(string? value)
    {
        _length = FixedStringText.Write(_bytes, value);
    }

    public static implicit operator FixedString128(string? value) => new(value);

    public static implicit operator string(FixedString128 value) => value.ToString();

    public override readonly string ToString() => FixedStringText.Read(_bytes, _length);

    [InlineArray(128)]
    private struct Bytes
    {
        private byte _element;
    }

    private sealed class Converter : JsonConverter<FixedString128>
    {
        public override FixedString128 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(reader.GetString());

        public override void Write(Utf8JsonWriter writer, FixedString128 value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}

/// <summary>
/// Text of at most 512 UTF-8 bytes held inline; see <see cref="FixedString32"/>.
/// </summary>
[JsonConverter(typeof(Converter))]
public struct FixedString512
{
    private ushort _length;
    private Bytes _bytes;

    public FixedString512(string? value)
    {
        _length = FixedStringText.Write(_bytes, value);
    }

    public static implicit operator FixedString512(string? value) => new(value);

    public static implicit operator string(FixedString512 value) => value.ToString();

    public override readonly string ToString() => FixedStringText.Read(_bytes, _length);

    [InlineArray(512)]
    private struct Bytes
    {
        private byte _element;
    }

    private sealed class Converter : JsonConverter<FixedString512>
    {
        public override FixedString512 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(reader.GetString());

        public override void Write(Utf8JsonWriter writer, FixedString512 value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}

/// <summary>
/// Text of at most 4096 UTF-8 bytes held inline; see <see cref="FixedString32"/>.
/// </summary>
[JsonConverter(typeof(Converter))]
public struct FixedString4096
{
    private ushort _length;
    private Bytes _bytes;

    public FixedString4096(string? value)
    {
        _length = FixedStringText.Write(_bytes, value);
    }

    public static implicit operator FixedString4096(string? value) => new(value);

    public static implicit operator string(FixedString4096 value) => value.ToString();

    public override readonly string ToString() => FixedStringText.Read(_bytes, _length);

    [InlineArray(4096)]
    private struct Bytes
    {
        private byte _element;
    }

    private sealed class Converter : JsonConverter<FixedString4096>
    {
        public override FixedString4096 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(reader.GetString());

        public override void Write(Utf8JsonWriter writer, FixedString4096 value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}

/// <summary>
/// The UTF-8 encoding shared by the FixedString types.
/// </summary>
internal static class FixedStringText
{
    /// <summary>
    /// Writes as many whole characters of the value as fit and returns the byte count; null is
    /// stored as empty text.
    /// </summary>
    internal static ushort Write(Span<byte> destination, string? value)
    {
        if (string.IsNullOrEmpty(value))
            return 0;

        Utf8.FromUtf16(value, destination, out _, out var bytesWritten);
        return (ushort)bytesWritten;
    }

    internal static string Read(ReadOnlySpan<byte> source, ushort length)
        => length == 0 ? string.Empty : Encoding.UTF8.GetString(source[..length]);
}
