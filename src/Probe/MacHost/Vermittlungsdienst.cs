/*
 * Keeps the host's WebSocket line to the mediation server open and reconnects with a doubling
 * pause. It reads whole text messages and routes them: account assignments are handled here, and
 * every other kind goes to BearbeiteSitzungAsync. Sends from any thread pass through one semaphore
 * so frames never interleave, and they return false while the line is down. A timestamped log
 * file, a one-at-a-time update search and the tray menu state are also served from here.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Die Verbindung des Hosts zur Vermittlung: eine Relay-Leitung, die nach einem Abbruch neu aufgebaut
/// wird, und das Protokoll des Hosts.
/// </summary>
internal sealed partial class Vermittlungsdienst
{
    /// <summary>Das Protokoll des Hosts, das der Reiter „Protokoll“ zeigt.</summary>
    internal static string Protokollpfad => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik", "host.log");

    /// <summary>
    /// One lock shared by all instances and threads, so lines from concurrent callers never mix in
    /// the file.
    /// </summary>
    private static readonly object Protokollsperre = new();

    private readonly string _vermittlung;
    private readonly DeviceIdentity _identitaet;
    private readonly DesktopEinstellungen _einstellungen;
    private readonly string _datenordner;
    /// <summary>
    /// ClientWebSocket allows only one send at a time; this semaphore serialises both SendeAsync
    /// overloads.
    /// </summary>
    private readonly SemaphoreSlim _senden = new(1, 1);
    /// <summary>
    /// The currently connected line, or null between connections; it is set after connect and
    /// cleared in the loop's finally block.
    /// </summary>
    private ClientWebSocket? _leitung;
    /// <summary>
    /// Cancelling this source ends the current connect or receive. BaueNeuAuf swaps in a fresh
    /// source before cancelling, so the next loop round gets an uncancelled token.
    /// </summary>
    private CancellationTokenSource _neuaufbau = new();

    internal Vermittlungsdienst(string vermittlung, DeviceIdentity identitaet, DesktopEinstellungen einstellungen, string datenordner)
    {
        _vermittlung = vermittlung;
        _identitaet = identitaet;
        _einstellungen = einstellungen;
        _datenordner = datenordner;
        var zuordnung = Path.Combine(datenordner, "kontozuordnung.txt");
        // An empty or whitespace-only mapping file counts as no account.
        Konto = File.Exists(zuordnung) ? File.ReadAllText(zuordnung).Trim() is { Length: > 0 } k ? k : null : null;
    }

    /// <summary>Das Konto, dem dieses Gerät zugeordnet ist, sobald die Vermittlung es gesagt hat.</summary>
    internal string? Konto { get; private set; }

    internal event Action? KontoGeaendert;

    internal DesktopEinstellungen Einstellungen => _einstellungen;

    /// <summary>Schreibt eine Zeile mit Zeitstempel ins Protokoll.</summary>
    internal static void Melde(string zeile)
    {
        lock (Protokollsperre)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Protokollpfad)!);
                // A failed write that throws IOException is dropped, so logging does not raise it
                // to callers; other exception types still propagate.
                File.AppendAllText(Protokollpfad, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {zeile}\n");
            }
            catch (IOException) { }
        }
    }

    /// <summary>Baut die Relay-Leitung auf und hält sie: nach einem Abbruch erneut, nach 2 bis 30 Sekunden.</summary>
    internal void Starte() => _ = Task.Run(HalteLeitungAsync);

    private async Task HalteLeitungAsync()
    {
        var pause = TimeSpan.FromSeconds(2);
        // http and https bases become ws and wss, a trailing slash is dropped before the path, and
        // id and key are escaped into the query.
        var adresse = new Uri(_vermittlung.Replace("https://", "wss://").Replace("http://", "ws://").TrimEnd('/')
            + $"/api/host?geraet={Uri.EscapeDataString(_identitaet.ShortId)}&schluessel={Uri.EscapeDataString(_identitaet.Schluessel)}");
        while (true)
        {
            using var leitung = new ClientWebSocket();
            // The token is read once per round, so a cancel reaches only the connection it was
            // taken for.
            var neuaufbau = _neuaufbau.Token;
            try
            {
                await leitung.ConnectAsync(adresse, neuaufbau);
                _leitung = leitung;
                // A successful connect resets the pause to 2 seconds.
                pause = TimeSpan.FromSeconds(2);
                Melde($"Vermittlung verbunden als {_identitaet.ShortId}");
                await EmpfangeAsync(leitung, neuaufbau);
                Melde("Vermittlung getrennt");
            }
            catch (Exception fehler) when (fehler is WebSocketException or HttpRequestException or OperationCanceledException or IOException)
            {
                // A deliberate reconnect is not logged as a failure.
                if (!neuaufbau.IsCancellationRequested) Melde("Vermittlung nicht erreichbar: " + fehler.Message);
            }
            finally
            {
                _leitung = null;
                Verbindungsende();
            }
            // After a cancel, the next connect starts at once; otherwise the loop waits. The pause
            // then doubles up to 30 seconds, so repeated failures wait 2, 4, 8, 16, 30 and then 30
            // seconds.
            if (!neuaufbau.IsCancellationRequested) await Task.Delay(pause);
            pause = TimeSpan.FromSeconds(Math.Min(30, pause.TotalSeconds * 2));
        }
    }

    /// <summary>Trennt die Leitung, damit sie sofort neu aufgebaut wird.</summary>
    private void BaueNeuAuf() => Interlocked.Exchange(ref _neuaufbau, new CancellationTokenSource()).Cancel();

    private async Task EmpfangeAsync(ClientWebSocket leitung, CancellationToken ct)
    {
        // Fragments collect in ganz, so the 64 KiB buffer limits one receive, not the size of a
        // message.
        var puffer = new byte[64 * 1024];
        using var ganz = new MemoryStream();
        while (leitung.State == WebSocketState.Open)
        {
            var r = await leitung.ReceiveAsync(puffer, ct);
            // A close frame ends the loop normally, and the caller then logs a disconnect.
            if (r.MessageType == WebSocketMessageType.Close) break;
            ganz.Write(puffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            // Only text messages are parsed; a complete binary message is dropped when the buffer
            // is reset.
            if (r.MessageType == WebSocketMessageType.Text)
            {
                try
                {
                    using var nachricht = JsonDocument.Parse(ganz.ToArray());
                    await BearbeiteAsync(nachricht.RootElement);
                }
                // A field of another JSON kind than its handler reads makes the message unreadable too.
                catch (Exception fehler) when (fehler is JsonException or InvalidOperationException) { Melde("Unlesbare Nachricht der Vermittlung"); }
            }
            // The collector is emptied after every complete message, whether it was parsed or not.
            ganz.SetLength(0);
        }
    }

    /// <summary>
    /// Gives null when the property is missing or is not a JSON string, so a numeric kind matches
    /// no named case.
    /// </summary>
    internal static string? Text(JsonElement w, string name)
        => w.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String ? wert.GetString() : null;

    private async Task BearbeiteAsync(JsonElement w)
    {
        switch (Text(w, "kind"))
        {
            // A zugeordnet message without a non-empty account matches no case here and goes to
            // BearbeiteSitzungAsync like any other kind.
            case "zugeordnet" when Text(w, "konto") is { Length: > 0 } konto:
                // A repeat of the known account writes nothing and raises no event.
                if (konto == Konto) return;
                Konto = konto;
                // The file lets the account survive a restart, where the constructor reads it
                // back; it is written before listeners are told.
                File.WriteAllText(Path.Combine(_datenordner, "kontozuordnung.txt"), konto);
                Melde("Dem Konto zugeordnet: " + konto);
                KontoGeaendert?.Invoke();
                return;
            default:
                await BearbeiteSitzungAsync(w);
                return;
        }
    }

    /// <summary>Sends one text frame on the relay; false while it is down.</summary>
    internal async Task<bool> SendeAsync(object nachricht)
        => await SendeAsync(JsonSerializer.SerializeToUtf8Bytes(nachricht), WebSocketMessageType.Text);

    internal async Task<bool> SendeAsync(byte[] bytes, WebSocketMessageType art)
    {
        await _senden.WaitAsync();
        try
        {
            // The pattern copies the field once, so a concurrent reset to null cannot take effect
            // between the check and the send; a socket that closes meanwhile throws, and the
            // method returns false.
            if (_leitung is not { State: WebSocketState.Open } leitung) return false;
            // Uses the default token, so a reconnect does not cancel a send already under way.
            await leitung.SendAsync(bytes, art, true, default);
            return true;
        }
        catch (Exception fehler) when (fehler is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally { _senden.Release(); }
    }

    private int _sucht;

    /// <summary>Fragt die Vermittlung sofort nach einer neueren Fassung und meldet das Ergebnis; eine Suche zur Zeit.</summary>
    private async Task<bool> SucheAktualisierungAsync(Action<string> meldung)
    {
        // A second search while one is running returns at once without a message; the method
        // returns true in every case. Menuestand reads the same flag for SucheLaeuft.
        if (Interlocked.Exchange(ref _sucht, 1) != 0) return true;
        // An assembly without a version is compared as 0.0.0.
        var eigene = typeof(Vermittlungsdienst).Assembly.GetName().Version ?? new Version(0, 0, 0);
        try
        {
            var angebot = await Kern.Desktopangebot.HoleAsync(_vermittlung, $"host-mac-{Kern.Desktopangebot.Architektur("dmg")}-dmg", eigene);
            meldung(angebot is null ? Hostsprache.Text("H.Aktualisierung.Aktuell", eigene.ToString(3))
                : Hostsprache.Text("H.Aktualisierung.Neu", angebot.Fassung.ToString(3)));
        }
        catch (Exception fehler) when (fehler is HttpRequestException or TaskCanceledException or JsonException)
        {
            Melde("Suche nach Aktualisierungen: " + fehler.Message);
            meldung(Hostsprache.Text("H.Aktualisierung.Fehler", fehler.Message));
        }
        finally { Interlocked.Exchange(ref _sucht, 0); }
        return true;
    }

    /// <summary>Der Stand für das Tray-Menü.</summary>
    internal Menuezustand Menuestand() => new()
    {
        Sitzungen = Menuesitzungen(),
        Freigaben = Menuefreigaben(),
        Getrennte = Getrennte(),
        GesperrteKonten = Widerruf.Gesperrte().Count,
        AustauschordnerVorhanden = true,
        AktualisierungMoeglich = true,
        SucheLaeuft = Volatile.Read(ref _sucht) != 0,
        Fassung = typeof(Vermittlungsdienst).Assembly.GetName().Version?.ToString(3) ?? "?",
    };
}
