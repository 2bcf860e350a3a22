// Stand-in for valredor-direct, the helper process of Direct mode. No packet driver: it checks
// what it is given, answers diagnostic requests for real, and otherwise stays up until stopped.
//
// Contract (read from DirectArguments.Build and DirectDiagnosticsService in TelroRex.Core):
// - Started as valredor-direct.exe (on every system: the build copies the apphost to that name)
//   from the runtime directory, which is also its working directory.
// - Diagnostic mode: `--diagnostic-file=<path to request.json>`. It prints the line `ready` on
//   stdout, reads the request, and prints its one reply as a single JSON line on stdout, then exits
//   0. The reply carries the request's "id" beside the fields DirectDiagnosticsService reads
//   ("probe": score, all_requested_passed, no_usable_targets, report; "candidates": plan). A request
//   it cannot answer gets {"id": ..., "error": "<code>"} on stdout, a message on stderr and exit 1.
//   See Diagnostics.cs.
// - Running mode: `--driver-dir=<dir> --domains=<file> --exclude=<file> --profile=gentle|balanced|
//   compatibility --http=0|1 --quic=0|1 [--auto=1] [--config=<profiles.json>] [--state=<host-records.json>]`.
//   The driver directory must exist; the domains, exclude and config files must be readable (the
//   domain list may be empty only with --auto=1; the config must be a JSON object); --state is
//   required with --auto=1 or --config, and the state file, when it exists, must be readable. Any
//   missing, unknown, repeated or bad argument or file: a message on stderr and exit 2. Otherwise
//   it prints the line `ready` on stdout and stays up until SIGTERM, SIGINT, SIGQUIT or SIGHUP
//   (exit 0) or until it is killed. It does not read stdin, so a closed stdin does not stop it.
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DirectHelper;

public static class Program
{
    private static readonly string[] Names = ["driver-dir", "domains", "exclude", "profile", "http", "quic", "auto", "config", "state"];

    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 1 && args[0].StartsWith("--diagnostic-file=", StringComparison.Ordinal))
            return await Diagnostics.RunAsync(args[0]["--diagnostic-file=".Length..]);
        try
        {
            var options = Check(args);
            using var stopped = new SemaphoreSlim(0);
            var registrations = new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT, PosixSignal.SIGQUIT, PosixSignal.SIGHUP }
                .Select(signal => PosixSignalRegistration.Create(signal, context => { context.Cancel = true; stopped.Release(); }))
                .ToArray();
            Console.Error.WriteLine($"valredor-direct stand-in: profile {options["profile"]}, http {options["http"]}, quic {options["quic"]}; no packet driver, waiting for a stop signal");
            Console.Out.WriteLine("ready");
            await stopped.WaitAsync();
            foreach (var registration in registrations) registration.Dispose();
            Console.Error.WriteLine("valredor-direct stand-in: stopped");
            return 0;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or JsonException)
        {
            Console.Error.WriteLine("valredor-direct stand-in: " + error.Message);
            return 2;
        }
    }

    /// <summary>
    /// Checks the running-mode arguments and the files they name; throws with the reason.
    /// </summary>
    private static Dictionary<string, string> Check(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var argument in args)
        {
            var split = argument.IndexOf('=');
            var name = split > 2 && argument.StartsWith("--", StringComparison.Ordinal) ? argument[2..split] : "";
            if (!Names.Contains(name)) throw new ArgumentException($"unknown argument '{argument}'");
            if (!options.TryAdd(name, argument[(split + 1)..])) throw new ArgumentException($"repeated argument '--{name}'");
        }
        foreach (var name in Names.Take(6))
            if (!options.ContainsKey(name)) throw new ArgumentException($"missing argument '--{name}'");
        if (options["profile"] is not ("gentle" or "balanced" or "compatibility")) throw new ArgumentException("bad --profile");
        foreach (var name in new[] { "http", "quic" })
            if (options[name] is not ("0" or "1")) throw new ArgumentException($"bad --{name}");
        var auto = options.TryGetValue("auto", out var value) && value == "1";
        if (options.ContainsKey("auto") && !auto) throw new ArgumentException("bad --auto");
        if (!Directory.Exists(options["driver-dir"])) throw new ArgumentException($"driver directory '{options["driver-dir"]}' not found");
        var domains = File.ReadAllLines(options["domains"]).Count(line => line.Trim() is { Length: > 0 } text && !text.StartsWith('#'));
        if (domains == 0 && !auto) throw new ArgumentException("the domain list is empty and --auto is off");
        File.ReadAllText(options["exclude"]);
        if (options.TryGetValue("config", out var config))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(config));
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("the config is not a JSON object");
        }
        if ((auto || options.ContainsKey("config")) && !options.ContainsKey("state")) throw new ArgumentException("missing argument '--state'");
        if (options.TryGetValue("state", out var state) && File.Exists(state)) File.ReadAllText(state);
        return options;
    }
}
