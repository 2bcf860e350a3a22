// STAND-IN for the srsp_client VPN engine daemon (SRSP). Not the real engine: it opens no tunnel,
// no TUN device and no encryption. It reads the client.toml that SrspTomlWriter renders, answers
// the control pipe, and serves mixed_listen as a plain HTTP proxy that dials every target directly.
//
// Contract (what TelroRex.Core's daemon launcher and control-pipe client rely on):
//   Start:   srsp_client --config <path to client.toml> [--pipe <name>]
//   TOML:    mixed_listen = "127.0.0.1:<port>"              required, an IP endpoint
//            [[upstreams]] id = "...", server = "host:port"  required, at least one;
//                          mode = "standard" | "reality"     optional, reported as tls_mode
//            default_upstream = "<id>"                       optional, else the first upstream
//            [routing.default_action] kind = "proxy" | ...   optional, reported as default_action
//            [tun] enabled = true                            optional, start mode "tun", else "proxy"
//            Every other key is read past.
//   Pipe:    the TOML names no pipe; the name is the --pipe argument, else "srsp_client".
//            A named pipe (on Linux .NET maps it to the Unix socket /tmp/CoreFxPipe_<name>); run one
//            daemon per name (on Linux a second one with the same name takes the socket over).
//            Framing: UTF-8, one JSON object per line each way; each request line gets exactly one
//            response line; a connection may send many requests.
//   Requests -> responses (the shapes of SrspRequestJsonConverter / SrspResponseJsonConverter):
//            {"kind":"ping"}                      -> {"kind":"pong"}
//            {"kind":"status"}                    -> {"kind":"status", <report fields inline>}
//            {"kind":"set_mode","mode":"tun"|"proxy"} -> {"kind":"ok"}
//            {"kind":"set_active","active":bool}  -> {"kind":"ok"}
//            {"kind":"quit"}                      -> {"kind":"ok"}, then the process exits 0
//            anything else                        -> {"kind":"err","message":"..."}
//   Status report fields: active (bool, starts true, set by set_active; the stand-in proxies
//            either way), mode ("proxy"|"tun"), default_action (string), upstreams
//            ([{id, server, warm_connections: 0, last_error: null, tls_mode}]), active_upstream_id,
//            transport_counters {bytes_up, bytes_down} (real totals of the bytes relayed to and
//            from targets through mixed_listen since start), gameboost_warning (null).
//   Proxy:   mixed_listen speaks HTTP/1.1 proxy: CONNECT host:port (200, then raw relay) and
//            absolute-form requests (http://host/...), forwarded with "Connection: close".
//   stdout:  one line "srsp_client ready: mixed_listen=<ip:port> pipe=<name> mode=<mode>" once both
//            the proxy and the pipe listen.
//   Errors:  bad arguments or a missing/invalid config: a message on stderr, exit code 2;
//            mixed_listen or the pipe can't be bound: a message on stderr, exit code 1.
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tomlyn;
using Tomlyn.Model;

namespace TelroRex.Stubs.SrspClient;

/// <summary>Stand-in for the srsp_client engine daemon (see the contract above).</summary>
public static class Program
{
    private const string DefaultPipeName = "srsp_client";

    private static long _bytesUp;
    private static long _bytesDown;
    private static volatile bool _active = true;
    private static volatile string _mode = "proxy";
    private static readonly TaskCompletionSource Quit = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static async Task<int> Main(string[] args)
    {
        Config config;
        string pipeName;
        try
        {
            (config, pipeName) = ReadArguments(args);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or TomlException)
        {
            Console.Error.WriteLine($"srsp_client: {ex.Message}");
            return 2;
        }

        _mode = config.Mode;
        TcpListener listener;
        NamedPipeServerStream firstPipe;
        try
        {
            listener = new TcpListener(config.MixedListen);
            listener.Start();
            firstPipe = NewPipe(pipeName);
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            Console.Error.WriteLine($"srsp_client: cannot listen: {ex.Message}");
            return 1;
        }

        _ = AcceptProxyClientsAsync(listener);
        _ = AcceptPipeClientsAsync(pipeName, firstPipe, config);
        Console.WriteLine($"srsp_client ready: mixed_listen={listener.LocalEndpoint} pipe={pipeName} mode={_mode}");
        await Quit.Task;
        listener.Stop();
        return 0;
    }

    private sealed record Upstream(string Id, string Server, string TlsMode);

    private sealed record Config(IPEndPoint MixedListen, string Mode, string DefaultAction, string ActiveUpstreamId, IReadOnlyList<Upstream> Upstreams);

    private static (Config Config, string PipeName) ReadArguments(string[] args)
    {
        string? configPath = null;
        var pipeName = DefaultPipeName;
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i])
            {
                case "--config": configPath = value; i++; break;
                case "--pipe": pipeName = value; i++; break;
                default: throw new ArgumentException($"unknown argument {args[i]}");
            }
        }

        if (string.IsNullOrWhiteSpace(configPath))
        {
            throw new ArgumentException("usage: srsp_client --config <client.toml> [--pipe <name>]");
        }

        var toml = TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(configPath))
            ?? throw new ArgumentException($"{configPath}: empty config");
        if (!toml.TryGetValue("mixed_listen", out var listen) || listen is not string listenText
            || !IPEndPoint.TryParse(listenText, out var mixedListen))
        {
            throw new ArgumentException($"{configPath}: mixed_listen must be an \"ip:port\" string");
        }

        if (!toml.TryGetValue("upstreams", out var list) || list is not TomlTableArray { Count: > 0 } upstreamTables)
        {
            throw new ArgumentException($"{configPath}: no [[upstreams]]");
        }

        var upstreams = upstreamTables.Select(table =>
            table.TryGetValue("id", out var id) && id is string idText && idText.Length > 0
            && table.TryGetValue("server", out var server) && server is string serverText && serverText.Contains(':')
                ? new Upstream(idText, serverText, table.TryGetValue("mode", out var mode) && mode is string m ? m : "standard")
                : throw new ArgumentException($"{configPath}: every upstream needs an id and a \"host:port\" server")).ToList();
        var activeUpstream = toml.TryGetValue("default_upstream", out var d) && d is string defaultUpstream ? defaultUpstream : upstreams[0].Id;
        if (upstreams.All(u => u.Id != activeUpstream))
        {
            throw new ArgumentException($"{configPath}: default_upstream \"{activeUpstream}\" names no upstream");
        }

        var defaultAction = toml.TryGetValue("routing", out var r) && r is TomlTable routing
            && routing.TryGetValue("default_action", out var a) && a is TomlTable action
            && action.TryGetValue("kind", out var k) && k is string kind ? kind : "proxy";
        var tun = toml.TryGetValue("tun", out var t) && t is TomlTable tunTable
            && tunTable.TryGetValue("enabled", out var e) && e is true;
        return (new Config(mixedListen, tun ? "tun" : "proxy", defaultAction, activeUpstream, upstreams), pipeName);
    }

    // ---------------------------------------------------------------- control pipe

    private static NamedPipeServerStream NewPipe(string name) =>
        new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task AcceptPipeClientsAsync(string name, NamedPipeServerStream pipe, Config config)
    {
        while (true)
        {
            await pipe.WaitForConnectionAsync();
            // The next instance first: on Linux the listening socket closes with the last instance.
            var next = NewPipe(name);
            _ = ServePipeClientAsync(pipe, config);
            pipe = next;
        }
    }

    private static async Task ServePipeClientAsync(NamedPipeServerStream pipe, Config config)
    {
        await using var owned = pipe;
        using var reader = new StreamReader(pipe, new UTF8Encoding(false));
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Length == 0)
                {
                    continue;
                }

                var (response, quit) = Answer(line, config);
                await writer.WriteLineAsync(response.ToJsonString());
                if (quit)
                {
                    Quit.TrySetResult();
                    return;
                }
            }
        }
        catch (IOException)
        {
            // The client went away mid-line.
        }
    }

    private static (JsonObject Response, bool Quit) Answer(string line, Config config)
    {
        try
        {
            var request = JsonNode.Parse(line)?.AsObject() ?? throw new JsonException("null request");
            switch ((string?)request["kind"])
            {
                case "ping":
                    return (new JsonObject { ["kind"] = "pong" }, false);
                case "status":
                    return (Status(config), false);
                case "set_mode":
                    var mode = (string?)request["mode"];
                    _mode = mode is "tun" or "proxy" ? mode : throw new JsonException("mode must be \"tun\" or \"proxy\"");
                    return (new JsonObject { ["kind"] = "ok" }, false);
                case "set_active":
                    _active = (bool?)request["active"] ?? throw new JsonException("active must be true or false");
                    return (new JsonObject { ["kind"] = "ok" }, false);
                case "quit":
                    return (new JsonObject { ["kind"] = "ok" }, true);
                case var other:
                    throw new JsonException($"unknown request kind: {other}");
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return (new JsonObject { ["kind"] = "err", ["message"] = ex.Message }, false);
        }
    }

    private static JsonObject Status(Config config) => new()
    {
        ["kind"] = "status",
        ["active"] = _active,
        ["mode"] = _mode,
        ["default_action"] = config.DefaultAction,
        ["upstreams"] = new JsonArray(config.Upstreams.Select(u => (JsonNode)new JsonObject
        {
            ["id"] = u.Id,
            ["server"] = u.Server,
            ["warm_connections"] = 0,
            ["last_error"] = null,
            ["tls_mode"] = u.TlsMode,
        }).ToArray()),
        ["active_upstream_id"] = config.ActiveUpstreamId,
        ["transport_counters"] = new JsonObject
        {
            ["bytes_up"] = Interlocked.Read(ref _bytesUp),
            ["bytes_down"] = Interlocked.Read(ref _bytesDown),
        },
        ["gameboost_warning"] = null,
    };

    // ---------------------------------------------------------------- mixed_listen proxy

    private static async Task AcceptProxyClientsAsync(TcpListener listener)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = ServeProxyClientAsync(client);
        }
    }

    private static async Task ServeProxyClientAsync(TcpClient client)
    {
        using var owned = client;
        var clientStream = client.GetStream();
        try
        {
            var (head, extra) = await ReadHeadAsync(clientStream);
            var lines = head.Split("\r\n");
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3)
            {
                await RespondAsync(clientStream, "400 Bad Request");
                return;
            }

            var isConnect = requestLine[0] == "CONNECT";
            string? forwardedHead = null;
            if (isConnect && TryParseAuthority(requestLine[1], out var host, out var port))
            {
                // CONNECT host:port: answered 200 once the target is dialled, then relayed raw.
            }
            else if (!isConnect && Uri.TryCreate(requestLine[1], UriKind.Absolute, out var uri) && uri.Scheme == "http")
            {
                (host, port) = (uri.IdnHost, uri.Port);
                var headers = lines.Skip(1).Where(h => h.Length > 0 && !IsHopByHop(h));
                forwardedHead = $"{requestLine[0]} {uri.PathAndQuery} {requestLine[2]}\r\n"
                    + string.Concat(headers.Select(h => h + "\r\n")) + "Connection: close\r\n\r\n";
            }
            else
            {
                await RespondAsync(clientStream, "400 Bad Request");
                return;
            }

            using var target = new TcpClient();
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await target.ConnectAsync(host, port, timeout.Token);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                await RespondAsync(clientStream, "502 Bad Gateway");
                return;
            }

            var targetStream = target.GetStream();
            if (isConnect)
            {
                await RespondAsync(clientStream, "200 Connection Established");
            }
            else
            {
                var bytes = Encoding.ASCII.GetBytes(forwardedHead!);
                await targetStream.WriteAsync(bytes);
                Interlocked.Add(ref _bytesUp, bytes.Length);
            }

            if (extra.Length > 0)
            {
                await targetStream.WriteAsync(extra);
                Interlocked.Add(ref _bytesUp, extra.Length);
            }

            // Client to target until the client half-closes; target to client until the target closes.
            _ = PumpAsync(clientStream, targetStream, n => Interlocked.Add(ref _bytesUp, n))
                .ContinueWith(pump => target.Client.Shutdown(SocketShutdown.Send));
            await PumpAsync(targetStream, clientStream, n => Interlocked.Add(ref _bytesDown, n));
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidDataException)
        {
            // Either side dropped the connection.
        }
    }

    private static bool TryParseAuthority(string authority, out string host, out int port)
    {
        var colon = authority.LastIndexOf(':');
        host = colon > 0 ? authority[..colon].Trim('[', ']') : string.Empty;
        port = 0;
        return colon > 0 && int.TryParse(authority[(colon + 1)..], out port) && port is > 0 and <= 65535;
    }

    private static bool IsHopByHop(string header) =>
        header.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
        || header.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)
        || header.StartsWith("Keep-Alive:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads up to the blank line that ends the request head; returns the head and the bytes read past it.</summary>
    private static async Task<(string Head, byte[] Extra)> ReadHeadAsync(Stream stream)
    {
        var buffer = new byte[64 * 1024];
        var length = 0;
        while (true)
        {
            var end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
            if (end >= 0)
            {
                return (Encoding.ASCII.GetString(buffer, 0, end), buffer[(end + 4)..length]);
            }

            var read = length < buffer.Length ? await stream.ReadAsync(buffer.AsMemory(length)) : 0;
            if (read == 0)
            {
                throw new InvalidDataException("no complete request head");
            }

            length += read;
        }
    }

    private static Task RespondAsync(Stream stream, string status) =>
        stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n\r\n")).AsTask();

    private static async Task PumpAsync(Stream from, Stream to, Action<int> count)
    {
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await from.ReadAsync(buffer)) > 0)
        {
            await to.WriteAsync(buffer.AsMemory(0, read));
            count(read);
        }
    }
}
