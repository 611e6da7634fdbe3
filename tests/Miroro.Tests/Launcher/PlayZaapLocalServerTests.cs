/*
 * ZaapLocalServer is tested over loopback TCP with hand-built Thrift strict binary messages, and
 * the replies are read with the launcher's ThriftRequest codec. Each connection begins with
 * connect, whose hash field must match the hash given to Start. The server answers later calls
 * from the ZaapBloc's values and keeps setSetting changes for later getSetting calls. The last
 * test shows that the zaapMustUpdate answer depends on the callback passed to Start. While the
 * callback returns true, a connection made after the first is told no update is needed, while the
 * first connection still is.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Miroro.Launcher.Services;
using Xunit;

namespace Miroro.Tests.Launcher;

public class PlayZaapLocalServerTests
{
    /// <summary>
    /// A fresh bloc for each test; ZaapMustUpdate true is the answer a single connection gets.
    /// </summary>
    private static ZaapBloc Bloc() => new()
    {
        GameSession = "session-1",
        GameToken = "jeton-de-jeu",
        UserInfo = "{\"nick\":\"alice\"}",
        Settings = new Dictionary<string, string> { ["lang"] = "fr" },
        HasPremiumAccess = false,
        ZaapMustUpdate = true
    };

    [Fact]
    public void AnswersTheGameCallsFromTheZaapBloc()
    {
        var server = new ZaapLocalServer();
        try
        {
            // Port 0 is passed, and server.Port gives the port actually bound.
            Assert.True(server.Start(0, "hash-1", Bloc()));
            using var client = new TcpClient("127.0.0.1", server.Port);
            var stream = client.GetStream();

            // Fields 1 and 2 are strings, 3 is an i32, and 4 is the hash. The reply's field 0 is
            // the session from the bloc, and its sequence id echoes the call's.
            var session = Call(stream, "connect", 1, (1, "dofus"), (2, "dofus3"), (3, 1), (4, "hash-1"));
            Assert.Equal("session-1", session.Text(0));
            Assert.Equal(1, session.SequenceId);
            Assert.Equal("jeton-de-jeu", Call(stream, "getGameToken", 2, (1, "session-1")).Text(0));
            Assert.Equal("{\"nick\":\"alice\"}", Call(stream, "getUserInfo", 3, (1, "session-1")).Text(0));
            Assert.Equal("fr", Call(stream, "getSetting", 4, (1, "session-1"), (2, "lang")).Text(0));
            // The setSetting reply is ignored; the change shows up in the next getSetting.
            Call(stream, "setSetting", 5, (1, "session-1"), (2, "lang"), (3, "es"));
            Assert.Equal("es", Call(stream, "getSetting", 6, (1, "session-1"), (2, "lang")).Text(0));
            Assert.Equal(false, Call(stream, "hasPremiumAccess", 7, (1, "session-1")).Fields[0]);
            // hasGameAccess answers true, although the bloc sets no such value.
            Assert.Equal(true, Call(stream, "hasGameAccess", 8, (1, "session-1")).Fields[0]);
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void RefusesAnUnknownHashAndAnUnknownMethod()
    {
        var server = new ZaapLocalServer();
        try
        {
            Assert.True(server.Start(0, "hash-1", Bloc()));
            using var client = new TcpClient("127.0.0.1", server.Port);
            var stream = client.GetStream();

            // A wrong hash gets a reply with the error text in field 1 and no result in field 0.
            var refused = Call(stream, "connect", 1, (4, "autre-hash"));
            Assert.Equal("unknown hash", refused.Text(1));
            Assert.False(refused.Fields.ContainsKey(0));

            var unknown = Call(stream, "noSuchMethod", 2, (1, "session-1"));
            // An unknown method still gets a reply, carrying i32 1 in field 2.
            Assert.Equal(1, unknown.Int32(2));
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void DuplicateConnectionIsNotAskedToUpdateOnceClosingWasAccepted()
    {
        var server = new ZaapLocalServer();
        var closeAccepted = false;
        try
        {
            // The callback is read at each zaapMustUpdate call, not at Start, so flipping the
            // local variable changes later answers.
            Assert.True(server.Start(0, "hash-1", Bloc(), () => closeAccepted));
            using var first = new TcpClient("127.0.0.1", server.Port);
            Call(first.GetStream(), "connect", 1, (4, "hash-1"));
            closeAccepted = true;
            Assert.Equal(true, Call(first.GetStream(), "zaapMustUpdate", 2, (1, "session-1")).Fields[0]);

            using var second = new TcpClient("127.0.0.1", server.Port);
            Call(second.GetStream(), "connect", 1, (4, "hash-1"));
            Assert.Equal(false, Call(second.GetStream(), "zaapMustUpdate", 2, (1, "session-1")).Fields[0]);

            closeAccepted = false;
            Assert.Equal(true, Call(second.GetStream(), "zaapMustUpdate", 3, (1, "session-1")).Fields[0]);
        }
        finally
        {
            server.Stop();
        }
    }

    /// <summary>
    /// Writes a strict binary CALL with string / i32 fields, then reads the answer with the
    /// launcher's own codec (a REPLY or EXCEPTION keeps its fields).
    /// </summary>
    private static ThriftRequest Call(NetworkStream stream, string method, int sequenceId, params (short Id, object Value)[] fields)
    {
        using var message = new MemoryStream();
        // Strict binary header: the version mask 0x8001 in the high 16 bits and message type 1
        // (CALL) in the low byte.
        WriteInt32(message, unchecked((int)0x80010001));
        WriteString(message, method);
        WriteInt32(message, sequenceId);
        foreach (var (id, value) in fields)
        {
            // Field header: a type byte (8 for i32, 11 for string), then the 16-bit field id,
            // big-endian. Only int and string values are handled; any other type fails the string
            // cast.
            message.WriteByte(value is int ? (byte)8 : (byte)11);
            message.WriteByte((byte)(id >> 8));
            message.WriteByte((byte)id);
            if (value is int number)
                WriteInt32(message, number);
            else
                WriteString(message, (string)value);
        }

        // Type 0 is STOP, which ends the argument struct.
        message.WriteByte(0);
        stream.Write(message.ToArray());
        // A five-second read timeout makes a missing reply fail the test instead of hanging it.
        stream.ReadTimeout = 5000;
        return ThriftRequest.Read(stream);
    }

    private static void WriteInt32(Stream stream, int value)
    {
        // Thrift binary integers are big-endian.
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteString(Stream stream, string value)
    {
        // The length prefix is the UTF-8 byte count, not the character count; for example, "é"
        // counts as 2.
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteInt32(stream, bytes.Length);
        stream.Write(bytes);
    }
}
