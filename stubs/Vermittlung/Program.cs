// Stand-in for the mediation server (a server that can't be had): it relays between hosts and viewers,
// keeps the family contacts and alarms, assigns devices to accounts, serves the update offer and the
// speed-test endpoints, all in memory. "Mails" are printed on the console with their links.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var angebotsordner = args.FirstOrDefault(a => !a.StartsWith("--"));
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "https://localhost:7443");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
var basis = (builder.Configuration["urls"] ?? "https://localhost:7443").Split(';')[0].TrimEnd('/');
var hosts = new ConcurrentDictionary<string, Host>(StringComparer.Ordinal);
var kontakte = new ConcurrentDictionary<string, Kontakt>(StringComparer.Ordinal);
var alarme = new ConcurrentDictionary<string, Alarm>(StringComparer.Ordinal);
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

void Mail(string an, string betreff, string? link = null)
    => Console.WriteLine($"MAIL an {an}: {betreff}" + (link is null ? "" : $" → {basis}{link}"));

// The pairing code is derived from the host's secret, so the host and this server agree without sending it.
static string Kopplungscode(string schluessel)
    => (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes("kopplung:" + schluessel))) % 1_000_000).ToString("D6");

Host? Angemeldet(string? geraet, string? schluessel)
    => geraet is not null && hosts.TryGetValue(geraet, out var h) && h.Schluessel == schluessel ? h : null;

// ---------- Relay ----------

app.Map("/api/host", async (HttpContext k, string geraet, string schluessel) =>
{
    if (!k.WebSockets.IsWebSocketRequest || string.IsNullOrEmpty(schluessel)) return Results.BadRequest();
    // The first secret for an id wins.
    var host = hosts.GetOrAdd(geraet, _ => new Host(schluessel));
    if (host.Schluessel != schluessel) return Results.StatusCode(403);
    var socket = new Leitung(await k.WebSockets.AcceptWebSocketAsync());
    var alt = Interlocked.Exchange(ref host.Leitung, socket);
    if (alt is not null) await alt.SchliesseAsync();
    Console.WriteLine($"Host {geraet} verbunden");
    if (host.Konto is { } konto) await socket.SendeAsync(new { kind = "zugeordnet", konto });
    await socket.EmpfangeAsync(async (text, binaer) =>
    {
        if (binaer is not null)
        {
            // The picture goes only to the viewers the host has admitted and not dropped.
            foreach (var b in host.Betrachter.Values.Where(b => b.Zugelassen)) await b.SendeAsync(binaer);
            return;
        }
        var nachricht = JsonNode.Parse(text!)!.AsObject();
        var an = (string?)nachricht["an"];
        var ziele = an is null ? host.Betrachter.Values.ToArray() : host.Betrachter.TryGetValue(an, out var einer) ? [einer] : [];
        foreach (var b in ziele)
        {
            await b.SendeAsync(text!);
            switch ((string?)nachricht["kind"])
            {
                case "zugelassen": b.Zugelassen = true; break;
                case "ende": b.Zugelassen = false; await b.SchliesseAsync(); break;
            }
        }
    });
    // A host that goes away, or reconnects, takes its viewers' connections with it.
    if (Interlocked.CompareExchange(ref host.Leitung, null, socket) == socket)
        foreach (var b in host.Betrachter.Values) await b.SchliesseAsync();
    Console.WriteLine($"Host {geraet} getrennt");
    return Results.Empty;
});

app.Map("/api/betrachter", async (HttpContext k, string geraet, string id, string? name, string? rueckruf,
    string? schluessel, string? konto, string? fremd) =>
{
    if (!k.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    var socket = new Leitung(await k.WebSockets.AcceptWebSocketAsync());
    if (!hosts.TryGetValue(geraet, out var host) || host.Leitung is not { } hostleitung)
    {
        await socket.SendeAsync(new { kind = "abgewiesen", grund = $"Kein Host mit der Kennung {geraet} ist verbunden." });
        await socket.SchliesseAsync();
        return Results.Empty;
    }
    if (host.Betrachter.TryRemove(id, out var alt)) await alt.SchliesseAsync();
    host.Betrachter[id] = socket;
    Console.WriteLine($"Betrachter {id} fragt bei {geraet} an");
    await hostleitung.SendeAsync(new { kind = "anfrage", von = id, id, name, rueckruf, schluessel, konto, fremd = fremd is "1" or "true" });
    await socket.EmpfangeAsync(async (text, _) =>
    {
        if (text is null || host.Leitung is not { } leitung) return;
        var nachricht = JsonNode.Parse(text)!.AsObject();
        nachricht["von"] = id;
        await leitung.SendeAsync(nachricht.ToJsonString());
    });
    if (host.Betrachter.TryRemove(new KeyValuePair<string, Leitung>(id, socket)) && host.Leitung is { } l)
        await l.SendeAsync(new { kind = "weg", von = id });
    return Results.Empty;
});

// ---------- Device assignment: what the QR link does ----------

app.MapGet("/hinzufuegen", async (string geraet, string code, string konto) =>
{
    if (!hosts.TryGetValue(geraet, out var host) || Kopplungscode(host.Schluessel) != code)
        return Results.Text("Unbekanntes Gerät oder falscher Code.\n", statusCode: 404);
    host.Konto = konto;
    if (host.Leitung is { } leitung) await leitung.SendeAsync(new { kind = "zugeordnet", konto });
    Console.WriteLine($"Gerät {geraet} dem Konto {konto} zugeordnet");
    return Results.Text($"Gerät {geraet} ist jetzt im Konto {konto}.\n");
});

// ---------- Family API ----------

IEnumerable<Kontakt> KontakteVon(string host)
{
    foreach (var (id, kontakt) in kontakte)
    {
        // Invitations expire after two minutes; a contact being removed is gone after two minutes.
        if (kontakt.Host != host) continue;
        if (kontakt.Zustand == "eingeladen" && DateTime.UtcNow - kontakt.Seit > TimeSpan.FromMinutes(2)) kontakt.Zustand = "abgelaufen";
        if (kontakt.Zustand == "wird-entfernt" && DateTime.UtcNow - kontakt.Seit > TimeSpan.FromMinutes(2)) { kontakte.TryRemove(id, out _); continue; }
        yield return kontakt;
    }
}

object Sicht(Kontakt k) => new { id = k.Id, name = k.Name, email = k.Email, zustand = k.Zustand };

app.MapGet("/api/familie/host/kontakte", (string host, string schluessel) =>
    Angemeldet(host, schluessel) is not { } h ? Results.StatusCode(403)
    : Results.Json(new { zugeordnet = h.Konto is not null, kontakte = KontakteVon(host).Select(Sicht).ToArray() }));

app.MapPost("/api/familie/host/kontakte", (Einladung e) =>
{
    if (Angemeldet(e.Host, e.Schluessel) is not { } h) return Results.StatusCode(403);
    if (h.Konto is null) return Results.Json(new { ok = false, grund = "nicht-zugeordnet" });
    var email = e.Email?.Trim() ?? "";
    if (!email.Contains('@')) return Results.Json(new { ok = false, grund = "fehler" });
    var liste = KontakteVon(e.Host!).ToArray();
    var vorhanden = liste.FirstOrDefault(k => string.Equals(k.Email, email, StringComparison.OrdinalIgnoreCase));
    if (vorhanden is { Zustand: not "abgelaufen" }) return Results.Json(new { ok = false, grund = "doppelt" });
    if (vorhanden is null && liste.Length >= 5) return Results.Json(new { ok = false, grund = "grenze" });
    var kontakt = vorhanden ?? new Kontakt(Guid.NewGuid().ToString("N")[..12], e.Host!, email, e.Name ?? "");
    kontakt.Zustand = "eingeladen";
    kontakt.Seit = DateTime.UtcNow;
    kontakte[kontakt.Id] = kontakt;
    Mail(email, $"Einladung als Schutzengel für {e.Host} (Konto {h.Konto}), gültig zwei Minuten", $"/familie/annehmen/{kontakt.Id}");
    return Results.Json(new { ok = true, grund = (string?)null });
});

app.MapDelete("/api/familie/host/kontakte/{id}", (string id, string host, string schluessel) =>
{
    if (Angemeldet(host, schluessel) is null) return Results.StatusCode(403);
    if (!kontakte.TryGetValue(id, out var k) || k.Host != host) return Results.Json(new { ok = false, grund = "unbekannt" });
    // An active contact is told and stays listed while it is removed; any other goes at once.
    if (k.Zustand == "aktiv")
    {
        k.Zustand = "wird-entfernt";
        k.Seit = DateTime.UtcNow;
        Mail(k.Email, $"Sie sind nicht mehr Schutzengel für {host}");
    }
    else kontakte.TryRemove(id, out _);
    return Results.Json(new { ok = true, grund = (string?)null });
});

app.MapGet("/familie/annehmen/{id}", (string id) =>
{
    if (!kontakte.TryGetValue(id, out var k) || KontakteVon(k.Host).All(x => x != k) || k.Zustand != "eingeladen")
        return Results.Text("Diese Einladung gilt nicht mehr.\n", statusCode: 410);
    k.Zustand = "aktiv";
    Console.WriteLine($"Schutzengel {k.Email} hat angenommen");
    return Results.Text($"Sie sind jetzt Schutzengel für {k.Host}.\n");
});

app.MapPost("/api/familie/host/alarm", (Familienmeldung m) => Melde(m, true));
app.MapPost("/api/familie/host/stand", (Familienmeldung m) => Melde(m, false));

IResult Melde(Familienmeldung m, bool alarm)
{
    if (Angemeldet(m.Host, m.Schluessel) is null || string.IsNullOrEmpty(m.Sitzung)) return Results.StatusCode(403);
    var schluessel = m.Host + "/" + m.Sitzung;
    alarme.TryGetValue(schluessel, out var a);
    string mailstand = a?.Mailstand ?? "fehler";
    if (alarm && a is null)
    {
        a = alarme[schluessel] = new Alarm(Guid.NewGuid().ToString("N")[..12], m.Host!);
        var aktiv = KontakteVon(m.Host!).Where(k => k.Zustand == "aktiv").ToArray();
        foreach (var k in aktiv)
            Mail(k.Email, $"ALARM: Bankfenster während einer Sitzung auf {m.Host} (Helfer-Konten: {string.Join(", ", m.Konten ?? [])})",
                $"/familie/trennen/{a.Id}");
        mailstand = a.Mailstand = aktiv.Length > 0 ? "gesendet" : "fehler";
    }
    if (a is null) return Results.Json(new { alarmId = (string?)null, mailstand, trennen = false });
    if (m.Beendet && !a.Beendet)
    {
        a.Beendet = true;
        foreach (var k in KontakteVon(m.Host!).Where(k => k.Zustand == "aktiv"))
            Mail(k.Email, $"Entwarnung: die Sitzung auf {m.Host} ist beendet");
    }
    return Results.Json(new { alarmId = a.Id, mailstand, trennen = a.Trennen });
}

app.MapGet("/familie/trennen/{alarmId}", (string alarmId) =>
{
    var a = alarme.Values.FirstOrDefault(x => x.Id == alarmId);
    if (a is null || a.Beendet) return Results.Text("Diese Sitzung läuft nicht mehr.\n", statusCode: 410);
    a.Trennen = true;
    Console.WriteLine($"Familie bittet, die Sitzung auf {a.Host} zu beenden");
    return Results.Text("Der Host beendet die Sitzung.\n");
});

// ---------- Update offer, from the folder on the command line ----------

app.MapGet("/api/desktop/angebot", () =>
    angebotsordner is not null && File.Exists(Path.Combine(angebotsordner, "angebot.json"))
        ? Results.Text(File.ReadAllText(Path.Combine(angebotsordner, "angebot.json")), "application/json")
        : Results.Json(new { }));

app.MapGet("/api/desktop/dateien/{name}", (string name) =>
    angebotsordner is not null && Path.GetFileName(name) == name && File.Exists(Path.Combine(angebotsordner, name))
        ? Results.File(Path.GetFullPath(Path.Combine(angebotsordner, name)), "application/octet-stream")
        : Results.NotFound());

// ---------- Speed test ----------

app.MapGet("/__down", async (HttpContext k, long bytes) =>
{
    k.Response.ContentLength = bytes;
    var puffer = new byte[64 * 1024];
    for (long rest = bytes; rest > 0; rest -= puffer.Length)
        await k.Response.Body.WriteAsync(puffer.AsMemory(0, (int)Math.Min(rest, puffer.Length)), k.RequestAborted);
});

app.MapPost("/__up", async (HttpContext k) =>
{
    var puffer = new byte[64 * 1024];
    long bytes = 0;
    int n;
    while ((n = await k.Request.Body.ReadAsync(puffer, k.RequestAborted)) > 0) bytes += n;
    return Results.Json(new { bytes });
});

Console.WriteLine($"Vermittlung läuft auf {basis}" + (angebotsordner is null ? "" : $", Angebot aus {angebotsordner}"));
app.Run();

/// <summary>One WebSocket with its send lock: frames are sent one after the other.</summary>
sealed class Leitung(WebSocket socket)
{
    readonly SemaphoreSlim _senden = new(1, 1);
    /// <summary>Set by the host's zugelassen for this viewer, cleared by its ende.</summary>
    public volatile bool Zugelassen;

    public Task SendeAsync(object nachricht) => SendeAsync(JsonSerializer.Serialize(nachricht));
    public Task SendeAsync(string text) => SendeAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);
    public Task SendeAsync(byte[] bytes) => SendeAsync(bytes, WebSocketMessageType.Binary);

    async Task SendeAsync(byte[] bytes, WebSocketMessageType art)
    {
        await _senden.WaitAsync();
        try { if (socket.State == WebSocketState.Open) await socket.SendAsync(bytes, art, true, default); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        finally { _senden.Release(); }
    }

    public async Task SchliesseAsync()
    {
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "ende", default); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>Hands on each whole message, text or binary, until the socket closes.</summary>
    public async Task EmpfangeAsync(Func<string?, byte[]?, Task> nachricht)
    {
        var puffer = new byte[64 * 1024];
        using var ganz = new MemoryStream();
        try
        {
            while (socket.State is WebSocketState.Open or WebSocketState.CloseSent)
            {
                var r = await socket.ReceiveAsync(puffer, default);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ganz.Write(puffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var bytes = ganz.ToArray();
                ganz.SetLength(0);
                try
                {
                    if (r.MessageType == WebSocketMessageType.Text) await nachricht(Encoding.UTF8.GetString(bytes), null);
                    else await nachricht(null, bytes);
                }
                catch (JsonException) { }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        await SchliesseAsync();
    }
}

sealed class Host(string schluessel)
{
    public string Schluessel { get; } = schluessel;
    public Leitung? Leitung;
    public string? Konto;
    public ConcurrentDictionary<string, Leitung> Betrachter { get; } = new(StringComparer.Ordinal);
}

sealed class Kontakt(string id, string host, string email, string name)
{
    public string Id { get; } = id;
    public string Host { get; } = host;
    public string Email { get; } = email;
    public string Name { get; } = name;
    public string Zustand = "eingeladen";
    public DateTime Seit = DateTime.UtcNow;
}

sealed class Alarm(string id, string host)
{
    public string Id { get; } = id;
    public string Host { get; } = host;
    public string Mailstand = "fehler";
    public bool Beendet, Trennen;
}

sealed record Einladung(string? Host, string? Schluessel, string? Email, string? Name);
sealed record Familienmeldung(string? Host, string? Schluessel, string? Sitzung, bool Beendet, string[]? Konten);
