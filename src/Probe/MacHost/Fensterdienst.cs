/*
 * Serves the status menu process over HTTP on the loopback address and forwards its calls to the
 * host's mediation service and to the family client. Starte writes a fresh random key to the file
 * the menu reads and then accepts requests in a loop. Each request runs on its own task: it is
 * checked against the key, routed by method and path, and answered with JSON. The menu polls
 * "stand", which also applies the configured language and delivers a pending action and message
 * once.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Der Fensterdienst: liefert dem Statusleistenmenü seinen Stand und nimmt seine Klicks, Einstellungen,
/// PIN-Wahlen und Schutzengelwünsche an, über HTTP auf 127.0.0.1 und nur mit dem Schlüssel aus
/// <see cref="HostmenueSicherheit"/>.
/// </summary>
internal sealed class Fensterdienst : IDisposable
{
    internal const string Kopf = "X-Elvavik-Schluessel";

    private readonly HttpListener _hoerer = new();
    private readonly Vermittlungsdienst _dienst;
    private readonly FamilienHostclient _familie;
    private readonly object _sperre = new();
    private string _schluessel = "";
    /// <summary>
    /// Both fields are guarded by _sperre and cleared by the next Stand, so each value is delivered
    /// once. A second value set before that poll replaces the first.
    /// </summary>
    private string? _aktion, _meldung;

    internal Fensterdienst(Vermittlungsdienst dienst, FamilienHostclient familie)
    {
        _dienst = dienst;
        _familie = familie;
        _hoerer.Prefixes.Add($"http://127.0.0.1:{Menuevertrag.Port}{Menuevertrag.Pfad}/");
    }

    /// <summary>Writes a new key (0600) where the menu reads it, then listens.</summary>
    internal void Starte()
    {
        var (pfad, besitzer, beschraenken) = HostmenueSicherheit.Serverziel();
        // Writes 32 random bytes as 64 hex characters. Every start makes a new key, so a key left
        // in the file from an earlier run stops working.
        _schluessel = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        // The old file is removed because FileMode.CreateNew fails when the file exists. When
        // beschraenken is set on Unix, the owner-only mode is given at creation, not changed
        // afterwards.
        File.Delete(pfad);
        var art = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (beschraenken && !OperatingSystem.IsWindows()) art.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var datei = new StreamWriter(new FileStream(pfad, art))) datei.Write(_schluessel);
        HostmenueSicherheit.SetzeBesitzer(pfad, besitzer);
        _hoerer.Start();
        // The accept loop ends when Dispose closes the listener, which makes GetContextAsync throw
        // one of the two caught exceptions. Each request runs on its own task, so a slow server
        // call for the guardian angels does not hold up the menu's polls.
        _ = Task.Run(async () =>
        {
            while (_hoerer.IsListening)
            {
                HttpListenerContext k;
                try { k = await _hoerer.GetContextAsync(); }
                catch (Exception fehler) when (fehler is HttpListenerException or ObjectDisposedException) { return; }
                _ = Task.Run(() => BeantworteAsync(k));
            }
        });
    }

    /// <summary>Was eine Schaltfläche auslösen soll; der nächste Abruf liefert es einmal aus.</summary>
    internal void SetzeAktion(string aktion) { lock (_sperre) _aktion = aktion; }

    /// <summary>Eine Meldung für das Menü, einmal ausgeliefert.</summary>
    internal void SetzeMeldung(string meldung) { lock (_sperre) _meldung = meldung; }

    private async Task BeantworteAsync(HttpListenerContext k)
    {
        try
        {
            // A missing header and a wrong key both give 403 before any body is read.
            // FixedTimeEquals also returns false for keys of different length.
            if (k.Request.Headers[Kopf] is not { } schluessel
                || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(schluessel), System.Text.Encoding.UTF8.GetBytes(_schluessel)))
            {
                k.Response.StatusCode = 403;
                return;
            }
            // The part of the path after the contract's path and its slash picks the handler.
            // Every result is boxed to object, so a false from the service is still sent as JSON
            // false. Only an unknown method and path pair yields null and so 404.
            var antwort = (k.Request.HttpMethod, k.Request.Url!.AbsolutePath[(Menuevertrag.Pfad.Length + 1)..]) switch
            {
                ("GET", "stand") => Stand(),
                ("POST", "klick") => await KlickeAsync((await LiesAsync<Klick>(k)).Id),
                ("POST", "einstellungen") => await LiesAsync<DesktopEinstellungsstand>(k) is var e && _dienst.Einstellungen.Speichere(e),
                ("POST", "pin") => _dienst.WaehlePin(await LiesAsync<DesktopPinWahl>(k)),
                ("GET", "protokoll") => Protokoll(),
                ("POST", "hintergrund") => _dienst.TeileHintergrund((await LiesAsync<Hintergrund>(k)).An),
                ("GET", "schutzengel") => await SchutzengelAsync(),
                ("POST", "schutzengel") => await AendereAsync(await LiesAsync<Schutzengelaenderung>(k)),
                _ => (object?)null,
            };
            if (antwort is null)
            {
                k.Response.StatusCode = 404;
                return;
            }
            k.Response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(k.Response.OutputStream, antwort, antwort.GetType(), Menuevertrag.Format);
        }
        catch (JsonException) { k.Response.StatusCode = 400; }
        finally { k.Response.Close(); }
    }

    /// <summary>
    /// Malformed JSON and a body of JSON null both throw JsonException, which BeantworteAsync
    /// answers with 400.
    /// </summary>
    private static async Task<T> LiesAsync<T>(HttpListenerContext k)
        => await JsonSerializer.DeserializeAsync<T>(k.Request.InputStream, Menuevertrag.Format) ?? throw new JsonException("leer");

    private DesktopUiStand Stand()
    {
        var einstellungen = _dienst.Einstellungen.Stand;
        // Bestimme also sets Hostsprache.Aktuell from the stored setting, so each poll applies a
        // language change to all later texts of this process.
        var menue = Hostmenue.Baue(_dienst.Menuestand(), Hostsprache.Bestimme(einstellungen.Sprache));
        // Building the reply and clearing both fields under one lock means a value set during the
        // poll is neither lost nor delivered twice.
        lock (_sperre)
        {
            var stand = new DesktopUiStand(menue, einstellungen, _dienst.Pins(), _aktion!, _meldung!, DateiEmpfang.Ordner);
            _aktion = _meldung = null;
            return stand;
        }
    }

    private async Task<bool> KlickeAsync(string id)
    {
        switch (id)
        {
            // These four are handled in the menu process, so they only become a pending action for
            // its next poll. Every other id goes to the service, which can report back through
            // SetzeMeldung.
            case Hostmenue.IdKennung or Hostmenue.IdEinstellungen or Hostmenue.IdSchutzengel or Hostmenue.IdAustausch:
                SetzeAktion(id);
                return true;
            default:
                return await _dienst.KlickeAsync(id, SetzeMeldung);
        }
    }

    /// <summary>The last 16 KB of the host's log.</summary>
    private static string Protokoll()
    {
        try
        {
            // Sharing with ReadWrite lets the log be read while the host keeps writing to it.
            using var datei = new FileStream(Vermittlungsdienst.Protokollpfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Starts 16 KB before the end. A 40,000-byte log is read from byte 23,616 onward; a
            // log smaller than 16 KB is read from its start.
            datei.Seek(Math.Max(0, datei.Length - 16 * 1024), SeekOrigin.Begin);
            return new StreamReader(datei).ReadToEnd();
        }
        catch (FileNotFoundException) { return ""; }
        catch (DirectoryNotFoundException) { return ""; }
    }

    private async Task<DesktopSchutzengelstand> SchutzengelAsync()
    {
        try
        {
            var kontakte = await _familie.KontakteAsync();
            return new DesktopSchutzengelstand(true, kontakte.Zugeordnet, kontakte.Kontakte, null);
        }
        catch (Exception fehler) when (fehler is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The reason "nicht-erreichbar" matches the "g.nicht-erreichbar" text of
            // DesktopSchutzengeltexte. The empty contact list still lets the page be drawn.
            return new DesktopSchutzengelstand(false, false, [], "nicht-erreichbar");
        }
    }

    private async Task<DesktopSchutzengelergebnis> AendereAsync(Schutzengelaenderung aenderung)
    {
        try
        {
            var ergebnis = aenderung.Entfernen
                ? await _familie.EntfernenAsync(aenderung.Wunsch.Id ?? "")
                : await _familie.EinladenAsync(aenderung.Wunsch.Email ?? "", aenderung.Wunsch.Name);
            return new DesktopSchutzengelergebnis(ergebnis.Ok, ergebnis.Grund);
        }
        catch (Exception fehler) when (fehler is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network failures, timeouts and unreadable replies end up here; a refusal the server
            // sends itself comes through ergebnis.Grund instead.
            return new DesktopSchutzengelergebnis(false, "nicht-erreichbar");
        }
    }

    public void Dispose() => _hoerer.Close();

    internal sealed record Klick(string Id);
    internal sealed record Hintergrund(bool An);
    internal sealed record Schutzengelaenderung(DesktopSchutzengelwunsch Wunsch, bool Entfernen);
}
