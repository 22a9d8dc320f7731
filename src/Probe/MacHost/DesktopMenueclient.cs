/*
 * Sends the status menu's requests to the window service on the loopback address. Each call builds
 * a request with the key header and an optional JSON body, sends it through one shared HttpClient,
 * and reads the JSON reply with the contract's serializer options. The paths and record types
 * match the routes that Fensterdienst answers.
 */
using System.Net.Http.Json;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>Die Seite des Statusleistenmenüs zum Fensterdienst: JSON über HTTP, mit dem Schlüssel.</summary>
internal static class DesktopMenueclient
{
    private static readonly HttpClient Leitung = new()
    {
        BaseAddress = new Uri($"http://127.0.0.1:{Menuevertrag.Port}{Menuevertrag.Pfad}/"),
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>The key is read for every request, so a restarted service's new key takes effect at once.</summary>
    private static HttpRequestMessage Anfrage(HttpMethod art, string pfad, object? inhalt = null)
    {
        var anfrage = new HttpRequestMessage(art, pfad);
        // When the key file is missing, an empty header is sent. The service answers that with
        // 403, and EnsureSuccessStatusCode then turns it into an HttpRequestException.
        anfrage.Headers.Add(Fensterdienst.Kopf, File.Exists(HostmenueSicherheit.Clientpfad)
            ? File.ReadAllText(HostmenueSicherheit.Clientpfad).Trim() : "");
        // The body's runtime type is passed, so all members of the concrete record are serialized
        // and not only those of the static type.
        if (inhalt is not null) anfrage.Content = JsonContent.Create(inhalt, inhalt.GetType(), options: Menuevertrag.Format);
        return anfrage;
    }

    private static async Task<T?> FrageAsync<T>(HttpMethod art, string pfad, object? inhalt = null)
    {
        using var antwort = await Leitung.SendAsync(Anfrage(art, pfad, inhalt));
        // Any status outside 2xx throws here, such as 403 for a wrong key, 404 for an unknown path
        // or 400 for a malformed body. Of the calls below, only SpeichereEinstellungenAsync
        // catches it.
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadFromJsonAsync<T>(Menuevertrag.Format);
    }

    internal static Task<DesktopUiStand?> HoleAsync() => FrageAsync<DesktopUiStand>(HttpMethod.Get, "stand");

    internal static async Task<bool> KlickeAsync(string id) => await FrageAsync<bool>(HttpMethod.Post, "klick", new Fensterdienst.Klick(id));

    /// <summary>
    /// The service's boolean reply is read and then dropped; only a failure reaches the caller.
    /// </summary>
    internal static Task TeileHintergrundAsync(bool an) => FrageAsync<bool>(HttpMethod.Post, "hintergrund", new Fensterdienst.Hintergrund(an));

    internal static Task<string?> ProtokollAsync() => FrageAsync<string>(HttpMethod.Get, "protokoll");

    /// <summary>False when the service refuses or cannot be reached.</summary>
    internal static async Task<bool> SpeichereEinstellungenAsync(DesktopEinstellungsstand stand)
    {
        // A refusal, a timeout or an unreadable reply all become false instead of an exception.
        try { return await FrageAsync<bool>(HttpMethod.Post, "einstellungen", stand); }
        catch (Exception fehler) when (fehler is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { return false; }
    }

    internal static async Task<bool> PinAsync(DesktopPinWahl wahl) => await FrageAsync<bool>(HttpMethod.Post, "pin", wahl);

    internal static Task<DesktopSchutzengelstand?> SchutzengelAsync() => FrageAsync<DesktopSchutzengelstand>(HttpMethod.Get, "schutzengel");

    internal static Task<DesktopSchutzengelergebnis?> SchutzengelAsync(DesktopSchutzengelwunsch wunsch, bool entfernen)
        => FrageAsync<DesktopSchutzengelergebnis>(HttpMethod.Post, "schutzengel", new Fensterdienst.Schutzengelaenderung(wunsch, entfernen));
}
