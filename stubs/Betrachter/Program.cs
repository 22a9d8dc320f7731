// Stand-in for the supporter's viewer (another program): connects to the mediation server for one host,
// prints every message it gets, appends video frames to a file, and sends what its input lines say.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("Aufruf: Betrachter KURZ [--name ..] [--rueckruf ..] [--konto ..] [--fremd] [--video DATEI]");
    return 2;
}
string? Wert(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var geraet = args[0];
var name = Wert("--name") ?? "Helfer";
// The viewer's id and key follow from its name, so the same helper is the same viewer in every run.
var kennung = "b-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("id:" + name)), 0, 6).ToLowerInvariant();
var schluessel = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("schluessel:" + name)), 0, 16).ToLowerInvariant();
var video = Wert("--video") is { } pfad ? File.Open(pfad, FileMode.Append) : null;
var vermittlung = Environment.GetEnvironmentVariable("ELVAVIK_VERMITTLUNG") ?? "https://localhost:7443";
var adresse = $"{vermittlung.Replace("https://", "wss://").Replace("http://", "ws://").TrimEnd('/')}/api/betrachter?geraet={Uri.EscapeDataString(geraet)}" +
    $"&id={kennung}&name={Uri.EscapeDataString(name)}&schluessel={schluessel}" +
    (Wert("--rueckruf") is { } r ? "&rueckruf=" + Uri.EscapeDataString(r) : "") +
    (Wert("--konto") is { } k ? "&konto=" + Uri.EscapeDataString(k) : "") + (args.Contains("--fremd") ? "&fremd=1" : "");

using var socket = new ClientWebSocket();
await socket.ConnectAsync(new Uri(adresse), default);
Console.WriteLine($"Verbunden als {name} ({kennung}) mit {geraet}");
var senden = new SemaphoreSlim(1, 1);
async Task Sende(object nachricht)
{
    await senden.WaitAsync();
    try { await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(nachricht), WebSocketMessageType.Text, true, default); }
    finally { senden.Release(); }
}

// A file on its way to the host: it waits for file-ready (with the offset to resume from), then for an
// acknowledgment after every 16 chunks.
TaskCompletionSource<long>? bereit = null;
SemaphoreSlim quittungen = new(0);
// A file on its way from the host.
FileStream? hol = null;
int holStuecke = 0;
long bilder = 0;

var empfang = Task.Run(async () =>
{
    var puffer = new byte[1 << 20];
    using var ganz = new MemoryStream();
    while (socket.State == WebSocketState.Open)
    {
        WebSocketReceiveResult r;
        try { r = await socket.ReceiveAsync(puffer, default); }
        catch (WebSocketException) { break; }
        if (r.MessageType == WebSocketMessageType.Close) break;
        ganz.Write(puffer, 0, r.Count);
        if (!r.EndOfMessage) continue;
        var bytes = ganz.ToArray();
        ganz.SetLength(0);
        if (r.MessageType == WebSocketMessageType.Binary)
        {
            video?.Write(bytes);
            video?.Flush();
            // A keyframe starts with the SPS (NAL type 7) behind its start code.
            var schluesselbild = bytes.Length > 4 && (bytes[4] & 0x1F) == 7;
            if (schluesselbild || ++bilder % 30 == 0) Console.WriteLine($"Bild {bilder}: {bytes.Length} Bytes{(schluesselbild ? ", Schlüsselbild" : "")}");
            continue;
        }
        var text = Encoding.UTF8.GetString(bytes);
        Console.WriteLine("← " + (text.Length > 300 ? text[..300] + " …" : text));
        var n = JsonNode.Parse(text)!;
        switch ((string?)n["kind"])
        {
            case "file-ready": bereit?.TrySetResult((long?)n["offset"] ?? 0); break;
            case "file-ack": quittungen.Release(); break;
            case "file-result" when (string?)n["dir"] == "up" && !(bool)n["ok"]!: bereit?.TrySetResult(-1); quittungen.Release(); break;
            case "file-offer":
                hol = File.Create(Path.GetFileName((string)n["name"]!));
                holStuecke = 0;
                await Sende(new { kind = "file-accept", id = (string?)n["id"] });
                break;
            case "file-chunk-down" when hol is not null:
                hol.Write(Convert.FromBase64String((string)n["data"]!));
                if (++holStuecke % 16 == 0) await Sende(new { kind = "file-ack-down" });
                break;
            case "file-end-down" when hol is not null:
                Console.WriteLine($"Datei geholt: {hol.Name} ({hol.Length} Bytes)");
                hol.Dispose();
                hol = null;
                break;
        }
    }
    Console.WriteLine("Verbindung beendet");
    Environment.Exit(0);
});

async Task SendeDatei(string pfad)
{
    var info = new FileInfo(pfad);
    bereit = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
    while (quittungen.CurrentCount > 0) await quittungen.WaitAsync();
    await Sende(new { kind = "file-begin", name = info.Name, size = info.Length, resume = true });
    var abstand = await bereit.Task;
    if (abstand < 0) return;
    await using var datei = info.OpenRead();
    datei.Seek(abstand, SeekOrigin.Begin);
    var stueck = new byte[12 * 1024];
    int gelesen, nummer = 0;
    while ((gelesen = await datei.ReadAsync(stueck)) > 0)
    {
        await Sende(new { kind = "file-chunk", data = Convert.ToBase64String(stueck, 0, gelesen) });
        if (++nummer % 16 == 0 && !await quittungen.WaitAsync(TimeSpan.FromSeconds(30))) { Console.WriteLine("Keine Quittung"); return; }
    }
    await Sende(new { kind = "file-end" });
    Console.WriteLine($"Datei gesendet ab {abstand}: {info.Name}");
}

string? zeile;
while ((zeile = Console.ReadLine()) is not null)
{
    var teile = zeile.Trim().Split(' ', 2);
    var rest = teile.Length > 1 ? teile[1] : "";
    switch (teile[0])
    {
        case "pin": await Sende(new { kind = "pin", pin = rest }); break;
        case "chat": await Sende(new { kind = "chat", text = rest }); break;
        case "datei": _ = Task.Run(() => SendeDatei(rest)); break;
        case "liste": await Sende(new { kind = "file-list" }); break;
        case "hole": await Sende(new { kind = "file-fetch", name = rest }); break;
        case "ablage": await Sende(new { kind = "clip-get" }); break;
        case "ablage-setzen": await Sende(new { kind = "clip-set", text = rest }); break;
        case "aktion": await Sende(new { kind = "aktion", name = rest }); break;
        case "bildschirm": await Sende(new { kind = "bildschirm", nummer = int.Parse(rest) }); break;
        case "schluesselbild": await Sende(new { kind = "schluesselbild" }); break;
        case "neustart": await Sende(new { kind = "neustart" }); break;
        // Mouse and keyboard: a point in the received picture's pixels, a button down or up, wheel steps,
        // a Mac key code down or up, text.
        case "zeiger" when rest.Split(' ') is [var x, var y]: await Sende(new { kind = "move", x = double.Parse(x), y = double.Parse(y) }); break;
        case "maustaste" when rest.Split(' ') is [var knopf, var stellung]: await Sende(new { kind = "button", knopf, unten = stellung == "runter" }); break;
        case "rad": await Sende(new { kind = "wheel", schritte = int.Parse(rest) }); break;
        case "taste" when rest.Split(' ') is [var code, var stellung]: await Sende(new { kind = "key", code = int.Parse(code), unten = stellung == "runter" }); break;
        case "schreibe": await Sende(new { kind = "char", text = rest }); break;
        case "ende":
            await Sende(new { kind = "ende" });
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "ende", default);
            await empfang;
            break;
        case "": break;
        default: Console.WriteLine("Unbekannt: " + teile[0]); break;
    }
}
await empfang;
return 0;
