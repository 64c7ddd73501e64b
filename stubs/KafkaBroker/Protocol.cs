// Part of the stand-in for a Kafka broker (one node, in memory, plain TCP) that lets this library
// run here. Big-endian readers and writers for the subset of the Kafka protocol it speaks.
using System.Buffers.Binary;
using System.Text;

namespace KafkaBroker;

/// <summary>
/// Reads the primitive types of a request body in order.
/// </summary>
internal sealed class Reader(byte[] data)
{
    private int _position;

    public sbyte Int8() => (sbyte)data[_position++];

    public short Int16() => BinaryPrimitives.ReadInt16BigEndian(Take(2));

    public int Int32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));

    public long Int64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));

    public bool Bool() => Int8() != 0;

    public string String() => NullableString() ?? "";

    public string? NullableString()
    {
        var length = Int16();
        return length < 0 ? null : Encoding.UTF8.GetString(Take(length));
    }

    public byte[]? Bytes()
    {
        var length = Int32();
        return length < 0 ? null : Take(length).ToArray();
    }

    /// <summary>
    /// Null for a null array (count -1).
    /// </summary>
    public List<T>? Array<T>(Func<Reader, T> item)
    {
        var count = Int32();
        if (count < 0) return null;
        var items = new List<T>(count);
        for (var i = 0; i < count; i++) items.Add(item(this));
        return items;
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        var span = new ReadOnlySpan<byte>(data, _position, count);
        _position += count;
        return span;
    }
}

/// <summary>
/// Writes the primitive types of a response body in order.
/// </summary>
internal sealed class Writer
{
    private readonly MemoryStream _stream = new();

    public Writer Int8(sbyte value)
    {
        _stream.WriteByte((byte)value);
        return this;
    }

    public Writer Int16(short value) => Put(2, b => BinaryPrimitives.WriteInt16BigEndian(b, value));

    public Writer Int32(int value) => Put(4, b => BinaryPrimitives.WriteInt32BigEndian(b, value));

    public Writer Int64(long value) => Put(8, b => BinaryPrimitives.WriteInt64BigEndian(b, value));

    public Writer Bool(bool value) => Int8((sbyte)(value ? 1 : 0));

    public Writer String(string? value)
    {
        if (value == null) return Int16(-1);
        var bytes = Encoding.UTF8.GetBytes(value);
        Int16((short)bytes.Length);
        _stream.Write(bytes);
        return this;
    }

    public Writer Bytes(byte[]? value)
    {
        if (value == null) return Int32(-1);
        Int32(value.Length);
        _stream.Write(value);
        return this;
    }

    public Writer Array<T>(IReadOnlyCollection<T>? items, Action<Writer, T> item)
    {
        if (items == null) return Int32(-1);
        Int32(items.Count);
        foreach (var i in items) item(this, i);
        return this;
    }

    public byte[] ToArray() => _stream.ToArray();

    private Writer Put(int size, SpanAction write)
    {
        Span<byte> buffer = stackalloc byte[8];
        write(buffer);
        _stream.Write(buffer[..size]);
        return this;
    }

    private delegate void SpanAction(Span<byte> buffer);
}
