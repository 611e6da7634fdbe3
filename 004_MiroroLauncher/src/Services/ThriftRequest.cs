/*
 * Reads one Thrift binary-protocol call from a stream and writes single-field replies back. Read
 * accepts both the strict header and the older unversioned one, then collects the top-level
 * argument fields into Fields by id. Scalars and strings are kept, while structs, maps, sets and
 * lists are read and stored as null. The Write methods reuse the request's method name and
 * sequence id, build the whole message in memory and send it with one write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Miroro.Launcher.Services;

internal sealed class ThriftRequest
{
    /// <summary>
    /// Strict-protocol marker. The high 16 bits of the first word must equal it, and the low byte
    /// carries the message type.
    /// </summary>
    private const int Version1 = unchecked((int)0x80010000);
    /// <summary>
    /// Field type ids of the Thrift binary protocol. Stop ends a struct's field list.
    /// </summary>
    private const byte Stop = 0;
    private const byte Bool = 2;
    private const byte Byte = 3;
    private const byte Double = 4;
    private const byte I16 = 6;
    private const byte I32 = 8;
    private const byte I64 = 10;
    private const byte String = 11;
    private const byte Struct = 12;
    private const byte Map = 13;
    private const byte Set = 14;
    private const byte List = 15;

    public int SequenceId;
    public string Method = "";
    /// <summary>
    /// Keyed by field id, so a repeated id keeps the last value read.
    /// </summary>
    public readonly Dictionary<short, object> Fields = new();

    public string? Text(short id)
    {
        // Gives null when the field is absent or is not a string.
        return Fields.TryGetValue(id, out var value) ? value as string : null;
    }

    public int Int32(short id)
    {
        // Gives 0 when the field is absent or not a 32-bit integer, so a missing field and a real
        // zero look the same.
        return Fields.TryGetValue(id, out var value) && value is int number ? number : 0;
    }

    public static ThriftRequest Read(Stream stream)
    {
        var first = ReadInt32(stream);
        string method;
        int sequenceId;
        // Only the strict header has the top bit set, so a negative first word marks it, and a
        // legacy name length is never negative.
        if (first < 0)
        {
            // Strict: 0x80010000|type, then name, then seqid.
            if ((first & unchecked((int)0xFFFF0000)) != Version1)
            {
                throw new InvalidDataException("Unsupported Thrift version.");
            }

            method = ReadString(stream);
            sequenceId = ReadInt32(stream);
        }
        else
        {
            // Legacy: the 32-bit word we just read is the name length, then the body:
            // name, type, seqid.
            method = ReadStringBody(stream, first);
            // The legacy name length skipped CheckedCount, but ReadStringBody still caps it. Only
            // call (1) and oneway (4) message types are accepted.
            var type = ReadByte(stream);
            if (type != 1 && type != 4)
            {
                throw new InvalidDataException("Unsupported Thrift message type.");
            }

            sequenceId = ReadInt32(stream);
        }

        var message = new ThriftRequest { Method = method, SequenceId = sequenceId };
        // Each field is a type byte, a 16-bit id and a value. A Stop byte ends the list and has no
        // id after it.
        while (true)
        {
            var type = ReadByte(stream);
            if (type == Stop)
            {
                break;
            }

            var id = ReadInt16(stream);
            message.Fields[id] = ReadValue(stream, type, 0);
        }

        return message;
    }

    /// <summary>
    /// Sends a reply (type 2) whose result struct holds one string in field 0, the success slot. A
    /// null value is sent as an empty string.
    /// </summary>
    public static void WriteString(Stream stream, ThriftRequest request, string value)
    {
        using var memory = new MemoryStream();
        WriteMessageBegin(memory, request.Method, 2, request.SequenceId);
        WriteField(memory, String, 0);
        WriteStringValue(memory, value ?? string.Empty);
        memory.WriteByte(Stop);
        Send(stream, memory);
    }

    public static void WriteBool(Stream stream, ThriftRequest request, bool value)
    {
        using var memory = new MemoryStream();
        WriteMessageBegin(memory, request.Method, 2, request.SequenceId);
        WriteField(memory, Bool, 0);
        memory.WriteByte((byte)(value ? 1 : 0));
        memory.WriteByte(Stop);
        Send(stream, memory);
    }

    /// <summary>
    /// Reply with an empty result struct, for methods that return nothing.
    /// </summary>
    public static void WriteVoid(Stream stream, ThriftRequest request)
    {
        using var memory = new MemoryStream();
        WriteMessageBegin(memory, request.Method, 2, request.SequenceId);
        memory.WriteByte(Stop);
        Send(stream, memory);
    }

    /// <summary>
    /// Sends an exception message (type 3) holding the text in field 1 and the integer exception
    /// type in field 2.
    /// </summary>
    public static void WriteException(Stream stream, ThriftRequest request, string message, int type)
    {
        using var memory = new MemoryStream();
        WriteMessageBegin(memory, request.Method, 3, request.SequenceId);
        WriteField(memory, String, 1);
        WriteStringValue(memory, message);
        WriteField(memory, I32, 2);
        WriteInt32(memory, type);
        memory.WriteByte(Stop);
        Send(stream, memory);
    }

    private static void Send(Stream stream, MemoryStream buffer)
    {
        // GetBuffer can be longer than the data, so only Length bytes are written.
        stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
        stream.Flush();
    }

    /// <summary>
    /// Returns the value for scalars and null for containers, which are consumed only so the stream
    /// stays aligned on the next field. More than 32 nesting levels are rejected, which bounds the
    /// recursion.
    /// </summary>
    private static object? ReadValue(Stream stream, byte type, int depth)
    {
        if (depth > 32)
        {
            throw new InvalidDataException("Thrift nesting is too deep.");
        }

        switch (type)
        {
            case Bool:
                return ReadByte(stream) != 0;
            case Byte:
                return ReadByte(stream);
            case I16:
                return ReadInt16(stream);
            case I32:
                return ReadInt32(stream);
            case I64:
                return ReadInt64(stream);
            case Double:
                // Doubles travel as their 64-bit IEEE bit pattern, most significant byte first.
                return BitConverter.Int64BitsToDouble(ReadInt64(stream));
            case String:
                return ReadString(stream);
            case Struct:
                while (true)
                {
                    var nested = ReadByte(stream);
                    if (nested == Stop)
                    {
                        break;
                    }

                    // The nested field id is discarded; only its value has to be consumed.
                    ReadInt16(stream);
                    ReadValue(stream, nested, depth + 1);
                }

                return null;
            case Map:
            {
                var keyType = ReadByte(stream);
                var valueType = ReadByte(stream);
                var count = CheckedCount(ReadInt32(stream));
                for (var index = 0; index < count; index++)
                {
                    ReadValue(stream, keyType, depth + 1);
                    ReadValue(stream, valueType, depth + 1);
                }

                return null;
            }
            case Set:
            case List:
            {
                var valueType = ReadByte(stream);
                var count = CheckedCount(ReadInt32(stream));
                for (var index = 0; index < count; index++)
                {
                    ReadValue(stream, valueType, depth + 1);
                }

                return null;
            }
            default:
                throw new InvalidDataException($"Unsupported Thrift field type {type}.");
        }
    }

    private static int CheckedCount(int count)
    {
        // Accepts 0 to 1,048,576. ReadString routes lengths through here too, so strict-path
        // strings get this limit, which is tighter than ReadStringBody's 4,194,304.
        if (count < 0 || count > 1_048_576)
        {
            throw new InvalidDataException("Invalid Thrift collection size.");
        }

        return count;
    }

    private static void WriteMessageBegin(Stream s, string method, byte type, int seq)
    {
        // A reply (type 2), for example, starts with the bytes 80 01 00 02.
        WriteInt32(s, unchecked(Version1 | type));
        WriteStringValue(s, method);
        WriteInt32(s, seq);
    }

    private static void WriteField(Stream s, byte type, short id)
    {
        s.WriteByte(type);
        WriteInt16(s, id);
    }

    private static byte ReadByte(Stream s)
    {
        var value = s.ReadByte();
        if (value < 0)
        {
            throw new EndOfStreamException();
        }

        return (byte)value;
    }

    private static short ReadInt16(Stream s)
    {
        // Big-endian: the first byte is the high one, so 01 02 reads as 258.
        return (short)((ReadByte(s) << 8) | ReadByte(s));
    }

    private static int ReadInt32(Stream s)
    {
        return (ReadByte(s) << 24) | (ReadByte(s) << 16) | (ReadByte(s) << 8) | ReadByte(s);
    }

    private static long ReadInt64(Stream s)
    {
        // The uint casts stop the low half from sign-extending over the high half.
        return ((long)(uint)ReadInt32(s) << 32) | (uint)ReadInt32(s);
    }

    private static string ReadString(Stream s)
    {
        return ReadStringBody(s, CheckedCount(ReadInt32(s)));
    }

    private static string ReadStringBody(Stream s, int length)
    {
        if (length > 4_194_304)
        {
            throw new InvalidDataException("Thrift string is too long.");
        }

        var bytes = new byte[length];
        ReadExactly(s, bytes);
        return Encoding.UTF8.GetString(bytes);
    }

    private static void ReadExactly(Stream s, byte[] b)
    {
        var offset = 0;
        while (offset < b.Length)
        {
            // Read may return fewer bytes than asked, so this loops. A zero read before the buffer
            // is full means the peer closed mid-message.
            var count = s.Read(b, offset, b.Length - offset);
            if (count <= 0)
            {
                throw new EndOfStreamException();
            }

            offset += count;
        }
    }

    private static void WriteInt16(Stream s, short v)
    {
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    private static void WriteInt32(Stream s, int v)
    {
        s.WriteByte((byte)(v >> 24));
        s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    private static void WriteStringValue(Stream s, string v)
    {
        // The length prefix counts UTF-8 bytes, not characters; "é" is 2 bytes.
        var bytes = Encoding.UTF8.GetBytes(v ?? string.Empty);
        WriteInt32(s, bytes.Length);
        s.Write(bytes, 0, bytes.Length);
    }
}
