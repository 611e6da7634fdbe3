// Stand-in of the game client (tests and local runs only), started by the sample client's Dofus.exe
// with the arguments the launcher gives the game. It asks the launcher's Zaap server (Thrift binary
// protocol, same method names and field ids as ZaapLocalServer) for its session, a setting, the user
// info and the game token, reads the client config the launcher wrote and the one it serves, then
// reaches the game server through the launcher's proxy and exchanges one line. What it receives goes
// to game-client.log in the client folder. It runs until it is closed, or exits at once when the
// client folder holds an exit-at-once file.
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Thrift;
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;
using Thrift.Transport.Client;

// The launcher starts the game in its own folder.
var folder = Directory.GetCurrentDirectory();
void Log(string line) => File.AppendAllText(Path.Combine(folder, "game-client.log"), line + Environment.NewLine);
string Arg(string name) => args[Array.IndexOf(args, name) + 1];

Log($"pid {Environment.ProcessId} args {string.Join(' ', args)}");
if (File.Exists(Path.Combine(folder, "exit-at-once")))
{
    Log("exit-at-once: leaving");
    return 1;
}

try
{
    using var transport = new TSocketTransport("127.0.0.1", int.Parse(Arg("--port")), new TConfiguration());
    // This constructor already connects.
    if (!transport.IsOpen) await transport.OpenAsync(default);
    var protocol = new TBinaryProtocol(transport);
    var sequence = 0;

    // One call, one reply: the string in field 0 of the reply, or the Thrift exception.
    async Task<object?> Call(string method, params (short Id, object Value)[] fields)
    {
        await protocol.WriteMessageBeginAsync(new TMessage(method, TMessageType.Call, ++sequence), default);
        await protocol.WriteStructBeginAsync(new TStruct(method + "_args"), default);
        foreach (var (id, value) in fields)
        {
            await protocol.WriteFieldBeginAsync(new TField("", value is int ? TType.I32 : TType.String, id), default);
            if (value is int number) await protocol.WriteI32Async(number, default);
            else await protocol.WriteStringAsync((string)value, default);
            await protocol.WriteFieldEndAsync(default);
        }
        await protocol.WriteFieldStopAsync(default);
        await protocol.WriteStructEndAsync(default);
        await protocol.WriteMessageEndAsync(default);
        await transport.FlushAsync(default);

        var reply = await protocol.ReadMessageBeginAsync(default);
        if (reply.Type == TMessageType.Exception) throw await TApplicationException.ReadAsync(protocol, default);
        object? result = null;
        await protocol.ReadStructBeginAsync(default);
        while (await protocol.ReadFieldBeginAsync(default) is { Type: not TType.Stop } field)
        {
            if (field.Type == TType.String) result = await protocol.ReadStringAsync(default);
            else await TProtocolUtil.SkipAsync(protocol, field.Type, default);
            await protocol.ReadFieldEndAsync(default);
        }
        await protocol.ReadStructEndAsync(default);
        await protocol.ReadMessageEndAsync(default);
        return result;
    }

    var session = (string)(await Call("connect", (1, "dofus"), (2, "dofus3"), (3, int.Parse(Arg("--instanceId"))), (4, Arg("--hash"))))!;
    Log("zaap session " + session);
    Log("zaap setting autoConnectType=" + await Call("getSetting", (1, session), (2, "autoConnectType")));
    Log("zaap userInfo " + await Call("getUserInfo", (1, session)));
    Log("zaap token " + await Call("getGameToken", (1, session)));

    // connectionHosts holds one "label:host:port" entry naming the launcher's proxy.
    var written = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "DofusLocalConfig", "dofus3.json")))!["connectionHosts"]![0]!.GetValue<string>();
    Log("local config " + written);
    using var http = new HttpClient();
    Log("served config " + JsonNode.Parse(await http.GetStringAsync("http://127.0.0.1:18080/"))!["connectionHosts"]![0]!.GetValue<string>());

    using var game = new TcpClient();
    await game.ConnectAsync(written.Split(':')[1], int.Parse(Arg("--connectionPort")));
    using var reader = new StreamReader(game.GetStream());
    await using var writer = new StreamWriter(game.GetStream()) { AutoFlush = true, NewLine = "\n" };
    Log("game server " + await reader.ReadLineAsync());
    await writer.WriteLineAsync("HELLO " + Arg("--instanceId"));
    Log("game server " + await reader.ReadLineAsync());
    // In game: the connections stay open until the game is closed.
    await Task.Delay(Timeout.Infinite);
}
catch (Exception ex)
{
    Log("error " + ex.GetType().Name + ": " + ex.Message);
    return 2;
}
return 0;
