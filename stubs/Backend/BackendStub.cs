// Stand-in for the product's backend API: minimal API on 127.0.0.1, state in memory, servers and
// upcoming game releases from servers.json and releases.json beside it. A billing stand-in: every
// account answers unpaid (402) unless a test's own in-process SetPlan call sets a plan; no route or
// setting sets one. Codes are printed on the console.
// Contract (route table with bodies: README.md, "Stand-ins"): snake_case JSON (camelCase for
// /api/download and /support/notifications); errors {"code","message"}; signed-in routes take a
// Bearer access token; a revoked session answers 401 {"code":"SESSION_REVOKED"} (403 when its device
// was revoked). /api/connect: X-Timestamp (Unix s), X-Key-Id (optional), X-Signature = hex
// HMAC-SHA256 keyed by the UTF-8 hmac_key of "POST\n/connect\n{X-Timestamp}\n{body}".
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TelroRex.Stubs.Backend;

/// <summary>
/// The backend stand-in, started in-process by tests (<see cref="StartAsync(string, string[])"/>) or by
/// Program.cs. The public methods other than start and stop are for tests only.
/// </summary>
public sealed class BackendStub : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Snake = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    private static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static readonly Regex E164 = new(@"^\+[1-9]\d{6,14}$");

    private readonly WebApplication _app;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IReadOnlyList<ServerRow> _servers;
    private readonly IReadOnlyList<ReleaseRow> _releases;
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly Dictionary<string, Session> _refresh = new();
    private readonly Dictionary<string, (string Code, DateTime Expires)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _lastCodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (DateTime Expires, string? Email)> _flows = new();
    private readonly Dictionary<Guid, Family> _families = new();
    private (string Path, string Version, string Notes)? _installer;

    private BackendStub(WebApplication app, IReadOnlyList<ServerRow> servers, IReadOnlyList<ReleaseRow> releases)
    {
        _app = app;
        _servers = servers;
        _releases = releases;
    }

    /// <summary>The base address it listens on, e.g. http://127.0.0.1:5080 (no trailing slash).</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>Starts on the given URL; port 0 picks a free port (see BaseUrl).</summary>
    public static Task<BackendStub> StartAsync(string url, params string[] args) => StartAsync(["--urls", url, .. args]);

    /// <summary>Starts with command-line arguments (--urls, --Servers:File, --Releases:File, --Installer:Path, --Installer:Version).</summary>
    public static async Task<BackendStub> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (builder.Configuration["urls"] is null)
            builder.WebHost.UseUrls("http://127.0.0.1:5080");

        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = Snake.PropertyNamingPolicy;
            o.SerializerOptions.DefaultIgnoreCondition = Snake.DefaultIgnoreCondition;
        });
        var app = builder.Build();
        // A data file named by its setting, else the one beside the stand-in.
        List<T> Rows<T>(string setting, string file) => JsonSerializer.Deserialize<List<T>>(
            File.ReadAllText(app.Configuration[setting] ?? Path.Combine(AppContext.BaseDirectory, file)), Snake) ?? [];
        var stub = new BackendStub(app, Rows<ServerRow>("Servers:File", "servers.json"), Rows<ReleaseRow>("Releases:File", "releases.json"));
        stub.Map();
        if (app.Configuration["Installer:Path"] is { } installer)
            stub.SetInstaller(installer, app.Configuration["Installer:Version"] ?? "1.0.0");

        await app.StartAsync().ConfigureAwait(false);
        stub.BaseUrl = app.Urls.First().TrimEnd('/');
        return stub;
    }

    /// <summary>Test only: gives the account (made if new) a plan such as "premium", ending at endsAtUtc
    /// (30 days from now by default); a null plan takes it away.</summary>
    public void SetPlan(string email, string? planType, DateTime? endsAtUtc = null) => Locked(() =>
        AccountFor(email).Plan = planType is null ? null : (planType, DateTime.UtcNow, endsAtUtc ?? DateTime.UtcNow.AddDays(30)));

    /// <summary>Test only: the last sign-in or phone code sent to this e-mail or phone number.</summary>
    public string? LastCode(string address) => Locked(() => _lastCodes.GetValueOrDefault(address.Trim()));

    /// <summary>Test only: a support reply for the account, listed by /support/notifications until delivered.</summary>
    public Guid PostSupportReply(string email, string title, string body) => Locked(() =>
    {
        var note = new SupportNote(Guid.NewGuid(), title, body, null, DateTimeOffset.UtcNow);
        AccountFor(email).Notes.Add(note);
        return note.Id;
    });

    /// <summary>Test only (or --Installer:Path): the installer that /api/download describes and /download serves.</summary>
    public void SetInstaller(string filePath, string version, string? releaseNotes = null) => Locked(() =>
        _installer = (Path.GetFullPath(filePath), version, releaseNotes ?? $"TelroRex {version}"));

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    private void Map()
    {
        var open = _app.MapGroup(string.Empty).AddEndpointFilter(LockFilter);
        var me = _app.MapGroup(string.Empty).AddEndpointFilter(LockFilter).AddEndpointFilter(AuthFilter);
        var premium = me.MapGroup(string.Empty).AddEndpointFilter((c, next) => Paid(A(c.HttpContext), true) ? next(c) : ValueTask.FromResult<object?>(PlanRequired()));

        // Sign-in, session
        open.MapPost("/auth/send-code", (SignInRequest r) => SendCode(r.Email, telegram: false));
        open.MapPost("/auth/telegram/start", (SignInRequest r) => SendCode(r.Phone, telegram: true));
        open.MapPost("/api/auth/verify-code", (SignInRequest r) => Verify(r.Email, r, telegram: false));
        open.MapPost("/auth/telegram/verify", (SignInRequest r) => Verify(r.Phone, r, telegram: true));
        open.MapPost("/auth/google/native/start", (HttpContext c) =>
        {
            var id = Token("gf_");
            _flows[id] = (DateTime.UtcNow.AddMinutes(10), null);
            return Results.Ok(new GoogleStartReply($"{Origin(c)}/auth/google/native/approve?flow_id={id}", id, 1000));
        });
        open.MapGet("/auth/google/native/approve", (string? flow_id, string? email) => GoogleApprove(flow_id, email));
        open.MapPost("/auth/google/native/poll", (SignInRequest r) =>
        {
            if (r.FlowId is null || !_flows.TryGetValue(r.FlowId, out var f))
                return Results.Json(new GooglePollReply("error", ErrorCode: "FLOW_NOT_FOUND"), Snake, statusCode: 404);

            if (f.Expires < DateTime.UtcNow || f.Email is null)
            {
                return f.Expires < DateTime.UtcNow && _flows.Remove(r.FlowId)
                    ? Results.Ok(new GooglePollReply("expired", ErrorCode: "FLOW_EXPIRED"))
                    : Results.Ok(new GooglePollReply("pending"));
            }

            _flows.Remove(r.FlowId);
            var s = NewSession(AccountFor(f.Email), r);
            return Results.Ok(new GooglePollReply("success", s.Access, s.Refresh, f.Email));
        });
        open.MapPost("/api/auth/refresh", (SignInRequest r) =>
        {
            if (r.RefreshToken is null || !_refresh.TryGetValue(r.RefreshToken, out var s))
                return Error(401, "INVALID_REFRESH_TOKEN");

            if (s.Revoked)
                return Revoked(s);

            _sessions.Remove(s.Access);
            _refresh.Remove(s.Refresh);
            return Results.Ok(Rotate(s));
        });
        open.MapPost("/auth/revoke", (HttpContext c, SignInRequest? r) =>
        {
            var s = Bearer(c) ?? (r?.RefreshToken is { } t ? _refresh.GetValueOrDefault(t) : null);
            s?.Revoked = true;
            return Results.NoContent();
        });
        me.MapPost("/auth/revoke-all", (HttpContext c) =>
        {
            foreach (var s in _sessions.Values.Where(x => x.Account == A(c)))
                s.Revoked = true;

            return Results.NoContent();
        });

        // Servers, subscription, connect
        me.MapGet("/me/servers", () => Results.Ok(new ServersReply(_servers)));
        me.MapGet("/me/subscription", (HttpContext c) =>
        {
            var a = A(c);
            if (a.Plan is not { } p)
                return PlanRequired();

            var now = DateTime.UtcNow;
            var premium = Premium(p.Type);
            var name = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p.Type.Replace('_', ' '));
            return Results.Ok(new SubscriptionReply(p.Type, name, p.Type, now < p.End ? "active" : "expired", p.Start, p.End,
                Math.Max(0, (p.End - now).Days), a.Email, 7, premium ? 2 : 1, premium));
        });
        me.MapPost("/me/hmac-issue", (HttpContext c) =>
        {
            var a = A(c);
            var reply = new HmacReply(Token("k_")[..14], Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            a.HmacKeys[reply.KeyId] = reply.HmacKey;
            a.LastKeyId = reply.KeyId;
            return Results.Ok(reply);
        });
        me.MapPost("/api/connect", async (HttpContext c) =>
        {
            var a = A(c);
            var body = await new StreamReader(c.Request.Body).ReadToEndAsync().ConfigureAwait(false);
            var h = c.Request.Headers;
            var keyId = h["X-Key-Id"].ToString() is { Length: > 0 } k ? k : a.LastKeyId ?? string.Empty;
            var timestamp = h["X-Timestamp"].ToString();
            if (!a.HmacKeys.TryGetValue(keyId, out var key) || !long.TryParse(timestamp, out var ts)
                || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 300
                || !SignatureMatches(key, $"POST\n/connect\n{timestamp}\n{body}", h["X-Signature"].ToString()))
            {
                return Error(400, "INVALID_SIGNATURE");
            }

            if (!Paid(a, premiumOnly: false))
                return PlanRequired();

            var serverId = TryRead<ConnectRequest>(body)?.ServerId;
            if (_servers.FirstOrDefault(x => x.Id == serverId) is not { } server)
                return Error(404, "SERVER_NOT_FOUND", $"no server '{serverId}'");

            var domain = $"{server.Id}.edge-nodes.example";
            var expires = new[] { DateTime.UtcNow.AddHours(1), a.Plan!.Value.End }.Min();
            return Results.Ok(new ConnectReply(expires, "srsp",
                new SrspBlock(server.Endpoint, server.Port, a.Id.ToString(), "standard", domain, domain)));
        });

        // Account: phone, devices
        me.MapGet("/me/phone", (HttpContext c) => Results.Ok(new PhoneReply(A(c).Phone, A(c).PhoneVerified)));
        me.MapPost("/me/phone/start", (HttpContext c, PhoneRequest r) =>
        {
            var a = A(c);
            var phone = r.PhoneE164?.Trim() ?? string.Empty;
            if (!E164.IsMatch(phone))
                return Error(400, "INVALID_PHONE");

            Console.WriteLine($"[backend] phone code for {phone}: {NewCode("phone:" + a.Id, phone)}");
            return Results.Ok(new CodeSentReply(true, 30));
        });
        me.MapPost("/me/phone/verify", (HttpContext c, PhoneRequest r) =>
        {
            var a = A(c);
            var phone = r.PhoneE164?.Trim() ?? string.Empty;
            if (!TakeCode("phone:" + a.Id, phone, r.Code))
                return Error(400, "INVALID_CODE");

            (a.Phone, a.PhoneVerified) = (phone, true);
            return Results.Ok(new PhoneReply(phone, true));
        });
        me.MapDelete("/me/phone", (HttpContext c) =>
        {
            (A(c).Phone, A(c).PhoneVerified) = (null, false);
            return Results.NoContent();
        });
        me.MapGet("/me/devices", (HttpContext c) =>
        {
            var s = S(c);
            var rows = s.Account.Devices.Values
                .Select(d => (d, n: _sessions.Values.Count(x => x.Device == d && !x.Revoked)))
                .Where(x => x.n > 0)
                .Select(x => new DeviceRow(x.d.Id, x.d.Name, x.d.Os, x.d.Class, "Local network", x.d.LastSeen, x.n, x.d == s.Device));
            return Results.Ok(new DevicesReply(rows.ToList()));
        });
        me.MapPost("/me/devices/{id}/revoke", (HttpContext c, string id) =>
        {
            if (!A(c).Devices.Remove(Uri.UnescapeDataString(id), out var d))
                return Error(404, "DEVICE_NOT_FOUND");

            foreach (var s in _sessions.Values.Where(x => x.Device == d))
                (s.Revoked, s.RevokedByDevice) = (true, true);

            return Results.NoContent();
        });

        // Family
        me.MapGet("/family", (HttpContext c) => FamilyOf(A(c)) is { } f ? Results.Ok(f.Reply()) : NoFamily());
        me.MapPost("/family", (HttpContext c, FamilyRequest r) =>
        {
            var a = A(c);
            if (a.FamilyId is not null)
                return Error(409, "ALREADY_IN_FAMILY");

            var f = new Family(Guid.NewGuid(), r.Name ?? string.Empty, r.MaxMembers, a.Id, DateTime.UtcNow);
            f.Members.Add((Guid.NewGuid(), a, "owner", DateTime.UtcNow));
            _families[f.Id] = f;
            a.FamilyId = f.Id;
            return Results.Ok(f.Reply());
        });
        me.MapGet("/family/members", (HttpContext c) => FamilyOf(A(c)) is { } f
            ? Results.Ok(new MembersReply(f.Members.Select(m => new MemberRow(m.Id, m.Account.Id, m.Account.Email, m.Role, m.Joined)).ToList()))
            : NoFamily());
        me.MapGet("/family/invitations", (HttpContext c) => FamilyOf(A(c)) is { } f
            ? Results.Ok(new InvitationsReply(f.Invitations.Select(i => i.Row()).ToList()))
            : NoFamily());
        me.MapPost("/family/invitations", (HttpContext c, InvitationRequest r) =>
        {
            if (FamilyOf(A(c)) is not { } f)
                return NoFamily();

            if (f.Members.Count + f.Invitations.Count(i => i.Row().Status == "pending") >= f.MaxMembers)
                return Error(409, "FAMILY_FULL");

            var inv = new Invitation(Guid.NewGuid(), r.Email ?? string.Empty, r.Role ?? "member", Token("fi_"), DateTime.UtcNow);
            f.Invitations.Add(inv);
            Console.WriteLine($"[backend] family invitation for {inv.Email}: {inv.Token}");
            return Results.Ok(new InvitationCreatedReply(inv.Id, inv.Token, inv.Email, inv.Role, inv.Expires));
        });
        me.MapPost("/family/invitations/accept", (HttpContext c, InvitationRequest r) =>
        {
            var a = A(c);
            var hit = _families.Values.SelectMany(f => f.Invitations.Select(i => (f, i)))
                .FirstOrDefault(x => x.i.Token == r.Token?.Trim() && x.i.Row().Status == "pending");
            if (hit.f is null)
                return Error(404, "INVITATION_NOT_FOUND");

            if (a.FamilyId is not null)
                return Error(409, "ALREADY_IN_FAMILY");

            hit.i.Accepted = true;
            hit.f.Members.Add((Guid.NewGuid(), a, hit.i.Role, DateTime.UtcNow));
            a.FamilyId = hit.f.Id;
            return Results.Ok(hit.f.Reply());
        });

        // Parental controls (the account's own profiles; assignable to itself and its family)
        me.MapGet("/parental/profiles", (HttpContext c) =>
            Results.Ok(new ProfilesReply(A(c).Profiles.Select(p => p.Row()).ToList())));
        me.MapPost("/parental/profiles", (HttpContext c, ProfileRequest r) =>
        {
            var p = new Profile(Guid.NewGuid(), r.Name ?? string.Empty, r.Description, DateTime.UtcNow);
            A(c).Profiles.Add(p);
            return Results.Ok(p.Row());
        });
        me.MapGet("/parental/rules", (HttpContext c, Guid profile_id) => ProfileOf(A(c), profile_id) is { } p
            ? Results.Ok(new RulesReply(p.Rules.OrderBy(x => x.Priority).ToList()))
            : NoProfile());
        me.MapPost("/parental/rules", (HttpContext c, RuleRequest r) =>
        {
            if (ProfileOf(A(c), r.ProfileId) is not { } p)
                return NoProfile();

            var rule = new RuleRow(Guid.NewGuid(), p.Id, r.RuleType ?? string.Empty, r.Target ?? string.Empty, r.Priority, DateTime.UtcNow);
            p.Rules.Add(rule);
            return Results.Ok(rule);
        });
        me.MapDelete("/parental/rules/{id:guid}", (HttpContext c, Guid id) =>
            A(c).Profiles.Any(p => p.Rules.RemoveAll(x => x.Id == id) > 0)
                ? Results.NoContent()
                : Error(404, "RULE_NOT_FOUND"));
        me.MapPost("/parental/profiles/{id:guid}/assign", (HttpContext c, Guid id, AssignRequest r) =>
        {
            if (ProfileOf(A(c), id) is not { } p)
                return NoProfile();

            p.Assigned.Add(r.UserId);
            return Results.NoContent();
        });

        // Preferences
        MapToggle(me, "/me/adblock", a => a.Adblock, (a, v) => a.Adblock = v);
        MapToggle(me, "/me/dns-shield", a => a.DnsShield, (a, v) => a.DnsShield = v);

        // Split traffic (plan-gated)
        premium.MapGet("/me/split-traffic", (HttpContext c) => Results.Ok(A(c).Split));
        premium.MapPut("/me/split-traffic", (HttpContext c, SplitConfig r) =>
        {
            var a = A(c);
            a.Split = r;
            return Results.Ok(r);
        });

        // Boost (plan-gated)
        premium.MapPost("/boost/measure", async (HttpContext c, BoostMeasureRequest? r) =>
        {
            var a = A(c);
            var rows = await Task.WhenAll(_servers.Select(MeasureAsync)).ConfigureAwait(false);
            foreach (var row in rows)
                a.Boost[row.ServerId] = row;

            return Results.Ok(new BoostMeasureReply(rows, false, 0));
        });
        premium.MapPost("/boost/measure/ingest", (HttpContext c, BoostIngestRequest r) =>
        {
            var a = A(c);
            var known = (r.Measurements ?? []).Where(m => _servers.Any(s => s.Id == m.ServerId)).ToList();
            known.ForEach(m => a.Boost[m.ServerId] = m);
            return Results.Accepted(null, new AcceptedReply(known.Count));
        });
        premium.MapPost("/boost/ai-route", (HttpContext c, AiRouteRequest? r) =>
        {
            var a = A(c);
            var lowestPing = r?.PreferLowestPing == true;
            var ranked = _servers.Where(s => s.Status == "online")
                .Select(s => (s, m: a.Boost.GetValueOrDefault(s.Id)))
                .OrderBy(x => x.m?.LossPct ?? 50)
                .ThenBy(x => lowestPing ? x.m?.LatencyMs ?? double.MaxValue : x.s.Priority)
                .ThenBy(x => lowestPing ? x.s.Priority : x.m?.LatencyMs ?? double.MaxValue)
                .ToList();
            if (ranked.Count == 0)
                return Error(503, "NO_ROUTE");

            var steps = ranked.Select(x => new RouteStep(x.s.Id, "srsp", "GamingStrict")).ToList();
            var best = ranked[0];
            var reason = (lowestPing ? "lowest measured latency" : "best priority with the least loss") + $" for {r?.TargetApps ?? "discord"}";
            return Results.Ok(new AiRouteReply(best.s.Id, steps[0], steps.Skip(1).Take(2).ToList(), reason,
                new { latency_ms = best.m?.LatencyMs, loss_pct = best.m?.LossPct, measured_servers = a.Boost.Count }));
        });

        // Telemetry, support notifications
        me.MapPost("/api/telemetry/", (HttpContext c, TrafficIngest r) =>
        {
            A(c).BytesUp += Math.Max(0, r.BytesUp);
            A(c).BytesDown += Math.Max(0, r.BytesDown);
            return Results.Accepted();
        });
        me.MapGet("/support/notifications", (HttpContext c) =>
        {
            var a = A(c);
            return Results.Json(new SupportNotesReply(a.Notes.Where(n => !a.Delivered.Contains(n.Id)).ToList()), Camel);
        });
        me.MapPost("/support/notifications/{id:guid}/delivered", (HttpContext c, Guid id) =>
            A(c).Notes.Any(n => n.Id == id)
                ? Results.Ok(new { delivered = A(c).Delivered.Add(id) })
                : Error(404, "NOTIFICATION_NOT_FOUND"));

        // Website update metadata and the installer download (with HTTP Range)
        open.MapGet("/api/download", (HttpContext c) =>
        {
            if (_installer is not { } i)
                return Error(404, "NO_RELEASE");

            using var file = File.OpenRead(i.Path);
            var sha = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
            var url = $"{Origin(c)}/download/{Uri.EscapeDataString(Path.GetFileName(i.Path))}";
            return Results.Json(new DownloadReply(i.Version, url, sha, file.Length, i.Notes), Camel);
        });
        open.MapGet("/download/{name}", (string name) => _installer is { } i && name == Path.GetFileName(i.Path)
            ? Results.File(i.Path, "application/octet-stream", enableRangeProcessing: true)
            : Results.NotFound());

        // Upcoming game releases for the news feed: from/to inclusive, in date order, cut to limit
        open.MapGet("/api/game-releases/upcoming", (DateOnly? from, DateOnly? to, int? limit) => Results.Ok(_releases
            .Where(r => (from is null || r.ReleasedOn >= from) && (to is null || r.ReleasedOn <= to))
            .OrderBy(r => r.ReleasedOn)
            .Take(limit ?? int.MaxValue)));
    }

    private IResult SendCode(string? address, bool telegram)
    {
        address = address?.Trim() ?? string.Empty;
        if (telegram ? !E164.IsMatch(address) : !address.Contains('@'))
            return Error(400, "INVALID_ADDRESS", telegram ? "phone number must be in E.164 form" : "an e-mail address is needed");

        Console.WriteLine($"[backend] sign-in code for {address}: {NewCode("signin", address)}");
        return Results.Ok(new CodeSentReply(true, 30));
    }

    private IResult Verify(string? address, SignInRequest r, bool telegram)
    {
        address = address?.Trim() ?? string.Empty;
        if (!TakeCode("signin", address, r.Code))
            return Error(400, "INVALID_CODE");

        var account = telegram ? _accounts.Values.FirstOrDefault(a => a.PhoneVerified && a.Phone == address) : null;
        return Results.Ok(Login(NewSession(account ?? AccountFor(address), r)));
    }

    private IResult GoogleApprove(string? flowId, string? email)
    {
        static IResult Page(string body, int status = 200) => Results.Content(
            $"<!doctype html><html><body><h1>TelroRex sign-in (backend stand-in)</h1>{body}</body></html>", "text/html", null, status);

        if (flowId is null || !_flows.TryGetValue(flowId, out var f) || f.Expires < DateTime.UtcNow)
            return Page("<p>This sign-in link is unknown or expired.</p>", 404);

        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            return Page($"<form method=\"get\"><input type=\"hidden\" name=\"flow_id\" value=\"{WebUtility.HtmlEncode(flowId)}\">" +
                "<label>Google account e-mail <input type=\"email\" name=\"email\" required></label> <button>Approve</button></form>");
        }

        _flows[flowId] = f with { Email = email.Trim() };
        return Page($"<p>Signed in as {WebUtility.HtmlEncode(email.Trim())}. You can return to the app.</p>");
    }

    private void MapToggle(RouteGroupBuilder me, string path, Func<Account, bool> get, Action<Account, bool> set)
    {
        me.MapGet(path, (HttpContext c) => Results.Ok(new ToggleReply(get(A(c)))));
        me.MapPut(path, (HttpContext c, ToggleReply r) =>
        {
            set(A(c), r.Enabled);
            return Results.Ok(r);
        });
    }

    private static async Task<BoostResult> MeasureAsync(ServerRow server)
    {
        const int attempts = 3;
        var times = new List<double>();
        for (var i = 0; i < attempts; i++)
        {
            using var tcp = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
            var watch = Stopwatch.StartNew();
            try
            {
                await tcp.ConnectAsync(server.Endpoint, server.Port, timeout.Token).ConfigureAwait(false);
                times.Add(watch.Elapsed.TotalMilliseconds);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                // Counted as a lost attempt.
            }
        }

        return new BoostResult(server.Id,
            times.Count > 0 ? Math.Round(times.Average(), 3) : 0,
            times.Count > 1 ? Math.Round(times.Max() - times.Min(), 3) : 0,
            Math.Round(100.0 * (attempts - times.Count) / attempts, 1),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private async ValueTask<object?> LockFilter(EndpointFilterInvocationContext c, EndpointFilterDelegate next)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await next(c).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async ValueTask<object?> AuthFilter(EndpointFilterInvocationContext c, EndpointFilterDelegate next)
    {
        if (Bearer(c.HttpContext) is not { } s)
            return Error(401, "UNAUTHORIZED");

        if (s.Revoked)
            return Revoked(s);

        s.Device.LastSeen = DateTime.UtcNow;
        c.HttpContext.Items[nameof(Session)] = s;
        return await next(c).ConfigureAwait(false);
    }

    private Session? Bearer(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? _sessions.GetValueOrDefault(header[7..].Trim())
            : null;
    }

    private static Session S(HttpContext c) => (Session)c.Items[nameof(Session)]!;

    private static Account A(HttpContext c) => S(c).Account;

    private Account AccountFor(string address)
    {
        address = address.Trim();
        if (!_accounts.TryGetValue(address, out var a))
            _accounts[address] = a = new Account(address);

        return a;
    }

    private Session NewSession(Account a, SignInRequest r)
    {
        var deviceId = string.IsNullOrWhiteSpace(r.DeviceId) ? Guid.NewGuid().ToString("N") : r.DeviceId.Trim();
        if (!a.Devices.TryGetValue(deviceId, out var d))
            a.Devices[deviceId] = d = new Device(deviceId);

        d.Name = r.DeviceName ?? d.Name;
        d.Os = r.OsName ?? d.Os;
        d.Class = r.DeviceClass ?? d.Class;
        d.LastSeen = DateTime.UtcNow;
        var s = new Session(a, d);
        Rotate(s);
        return s;
    }

    private LoginReply Rotate(Session s)
    {
        (s.Access, s.Refresh) = (Token("at_"), Token("rt_"));
        _sessions[s.Access] = s;
        _refresh[s.Refresh] = s;
        return Login(s);
    }

    private string NewCode(string kind, string address)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        _codes[kind + "|" + address] = (code, DateTime.UtcNow.AddMinutes(10));
        _lastCodes[address] = code;
        return code;
    }

    /// <summary>A right code is used once; a wrong one leaves the sent code in place.</summary>
    private bool TakeCode(string kind, string address, string? code) =>
        _codes.TryGetValue(kind + "|" + address, out var sent) && sent.Expires > DateTime.UtcNow
        && sent.Code == code?.Trim() && _codes.Remove(kind + "|" + address);

    private static bool SignatureMatches(string key, string signed, string signature)
    {
        var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(signed))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature.Trim().ToLowerInvariant()));
    }

    private static bool Paid(Account a, bool premiumOnly) =>
        a.Plan is { } p && DateTime.UtcNow < p.End && (!premiumOnly || Premium(p.Type));

    /// <summary>Premium and family plans (any term), as the client's SubscriptionInfo reads them.</summary>
    private static bool Premium(string planType) =>
        planType.StartsWith("premium", StringComparison.OrdinalIgnoreCase) || planType.StartsWith("family", StringComparison.OrdinalIgnoreCase);

    private Family? FamilyOf(Account a) => a.FamilyId is { } id ? _families.GetValueOrDefault(id) : null;

    private static Profile? ProfileOf(Account a, Guid id) => a.Profiles.FirstOrDefault(p => p.Id == id);

    private static T? TryRead<T>(string json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Snake);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private T Locked<T>(Func<T> action)
    {
        _gate.Wait();
        try
        {
            return action();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Locked(Action action) => Locked(() => { action(); return 0; });

    private static LoginReply Login(Session s) => new(s.Access, s.Access, s.Refresh);

    private static string Token(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string Origin(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    /// <summary>The message defaults to the code in words: SESSION_REVOKED gives "session revoked".</summary>
    private static IResult Error(int status, string code, string? message = null) =>
        Results.Json(new ErrorReply(code, message ?? code.ToLowerInvariant().Replace('_', ' ')), Snake, statusCode: status);

    private static IResult Revoked(Session s) => Error(s.RevokedByDevice ? 403 : 401, "SESSION_REVOKED", "session revoked");

    private static IResult PlanRequired() => Error(402, "SUBSCRIPTION_REQUIRED");

    private static IResult NoFamily() => Error(404, "FAMILY_NOT_FOUND");

    private static IResult NoProfile() => Error(404, "PROFILE_NOT_FOUND");

    private sealed class Account(string email)
    {
        public readonly Guid Id = Guid.NewGuid();
        public readonly string Email = email;
        public readonly Dictionary<string, Device> Devices = new();
        public readonly Dictionary<string, string> HmacKeys = new();
        public readonly List<SupportNote> Notes = [];
        public readonly HashSet<Guid> Delivered = [];
        public readonly List<Profile> Profiles = [];
        public readonly Dictionary<string, BoostResult> Boost = new();
        public (string Type, DateTime Start, DateTime End)? Plan;
        public string? Phone, LastKeyId;
        public bool PhoneVerified, Adblock, DnsShield;
        public SplitConfig Split = new(null, null, null, null, null, false);
        public Guid? FamilyId;
        public long BytesUp, BytesDown;
    }

    private sealed class Device(string id)
    {
        public readonly string Id = id;
        public string Name = "Desktop", Os = "Unknown", Class = "desktop";
        public DateTime LastSeen;
    }

    private sealed class Session(Account account, Device device)
    {
        public readonly Account Account = account;
        public readonly Device Device = device;
        public string Access = string.Empty, Refresh = string.Empty;
        public bool Revoked, RevokedByDevice;
    }

    private sealed record Family(Guid Id, string Name, int MaxMembers, Guid OwnerId, DateTime Created)
    {
        public List<(Guid Id, Account Account, string Role, DateTime Joined)> Members { get; } = [];
        public List<Invitation> Invitations { get; } = [];
        public FamilyReply Reply() => new(Id, Name, MaxMembers, OwnerId, Members.Count, Created);
    }

    private sealed record Invitation(Guid Id, string Email, string Role, string Token, DateTime Created)
    {
        public bool Accepted { get; set; }
        public DateTime Expires => Created.AddDays(7);
        public InvitationRow Row() => new(Id, Email, Role, Accepted ? "accepted" : Expires < DateTime.UtcNow ? "expired" : "pending", Expires, Created);
    }

    private sealed record Profile(Guid Id, string Name, string? Description, DateTime Created)
    {
        public List<RuleRow> Rules { get; } = [];
        public HashSet<Guid> Assigned { get; } = [];
        public ProfileRow Row() => new(Id, Name, Description, Assigned.ToList(), Created);
    }
}
