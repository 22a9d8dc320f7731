/*
 * Runs the window service on its local menu port and checks its state, actions, settings, update
 * search, access check and guardian calls, plus the closing of the large QR window. The family API
 * is a handler that records each request as method, path and body and answers from a replaceable
 * function. The environment is a single class fixture, so settings saved by one test stay for the
 * others.
 */
using System.Net;
using System.Net.Http.Json;
using AppKit;
using CoreGraphics;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;
using ElvaVik.Probe.MacHost;
using ElvaVik.Shell.Windows;
using Foundation;

namespace ElvaVik.Probe.MacHost.Tests;

/// <summary>A family API answered by the test: it records each request and answers from its list.</summary>
sealed class Familienleitung : HttpMessageHandler
{
    public readonly List<string> Anfragen = [];
    /// <summary>
    /// Replaced per test. An exception thrown here surfaces from SendAsync.
    /// </summary>
    public Func<HttpRequestMessage, object> Antwort = _ => new { };
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken ct)
    {
        Anfragen.Add($"{anfrage.Method} {anfrage.RequestUri!.PathAndQuery} {(anfrage.Content is null ? "" : await anfrage.Content.ReadAsStringAsync(ct))}");
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(Antwort(anfrage)) };
    }
}

/// <summary>
/// One window service for the tests, on its fixed port, with a relay that is never connected; the
/// mediation address offers a newer version.
/// </summary>
public sealed class Dienstumgebung : IDisposable
{
    internal readonly string Ordner = Directory.CreateTempSubdirectory().FullName;
    internal readonly Familienleitung Familie = new();
    internal readonly Vermittlungsdienst Dienst;
    internal readonly Fensterdienst Fenster;

    public Dienstumgebung()
    {
        var identitaet = DeviceIdentity.LoadOrCreate(Ordner);
        var einstellungen = new DesktopEinstellungen(Ordner, Ordner);
        einstellungen.Lade();
        // The mediation address is the offer server from Aktualisierung, so an update search finds
        // version 1.5.0.
        Dienst = new Vermittlungsdienst(Aktualisierung.Server(new string('0', 64)), identitaet, einstellungen, Ordner);
        Fenster = new Fensterdienst(Dienst, new FamilienHostclient("https://familie.test", identitaet.ShortId, () => identitaet.Schluessel, Familie));
        Fenster.Starte();
    }

    public void Dispose() => Fenster.Dispose();
}

public class Fenster(Dienstumgebung umgebung) : IClassFixture<Dienstumgebung>
{
    [Fact]
    public async Task DerStandTraegtMenueUndAktionEinmal()
    {
        var stand = await DesktopMenueclient.HoleAsync();
        Assert.Equal("kennung", stand!.Menue[0].Id);
        Assert.Equal(DateiEmpfang.Ordner, stand.Austauschordner);
        Assert.True(await DesktopMenueclient.KlickeAsync("einstellungen"));
        // A clicked action is handed out once: the next state carries it, and the one after that
        // no longer does.
        Assert.Equal("einstellungen", (await DesktopMenueclient.HoleAsync())!.Aktion);
        Assert.Null((await DesktopMenueclient.HoleAsync())!.Aktion);
        // No card is pending, so a PIN choice is answered false.
        Assert.False(await DesktopMenueclient.PinAsync(new DesktopPinWahl("unbekannt", false, new DesktopRechte())));
    }

    [Fact]
    public async Task EinstellungenWerdenGespeichertUndEinFalschesThemaAbgewiesen()
    {
        var stand = (await DesktopMenueclient.HoleAsync())!.Einstellungen;
        // Saving writes einstellungen.json into the fixture folder. A theme outside the accepted
        // ones, here lila, is refused.
        Assert.True(await DesktopMenueclient.SpeichereEinstellungenAsync(stand with { RequirePin = true, Thema = "dunkel" }));
        Assert.Contains("\"Thema\":\"dunkel\"", File.ReadAllText(Path.Combine(umgebung.Ordner, "einstellungen.json")));
        Assert.True((await DesktopMenueclient.HoleAsync())!.Einstellungen.RequirePin);
        Assert.False(await DesktopMenueclient.SpeichereEinstellungenAsync(stand with { Thema = "lila" }));
    }

    [Fact]
    public async Task DieSucheNachAktualisierungenMeldetDieNeuereFassung()
    {
        Assert.True(await DesktopMenueclient.KlickeAsync("aktualisierung"));
        Assert.Equal(Hostsprache.Text("H.Aktualisierung.Neu", "1.5.0"), (await DesktopMenueclient.HoleAsync())!.Meldung);
    }

    [Fact]
    public async Task OhneSchluesselWirdAbgewiesen()
    {
        using var fremd = new HttpClient();
        // A plain client without the menu key is refused with 403. Outside Windows, the file at
        // Clientpfad must be readable and writable by its owner only.
        var antwort = await fremd.GetAsync($"http://127.0.0.1:{Menuevertrag.Port}{Menuevertrag.Pfad}/stand");
        Assert.Equal(HttpStatusCode.Forbidden, antwort.StatusCode);
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(HostmenueSicherheit.Clientpfad));
    }

    [Fact]
    public async Task SchutzengelGehenAnDieFamilienschnittstelle()
    {
        umgebung.Familie.Antwort = a => a.Method == HttpMethod.Get
            ? new { zugeordnet = true, kontakte = new[] { new FamilienHostkontakt("k1", "Oma", "oma@example.org", "aktiv") } }
            : new { ok = false, grund = "doppelt" };
        var stand = await DesktopMenueclient.SchutzengelAsync();
        Assert.True(stand!.Erreichbar && stand.Zugeordnet);
        Assert.Equal("Oma", Assert.Single(stand.Kontakte).Name);
        var ergebnis = await DesktopMenueclient.SchutzengelAsync(new DesktopSchutzengelwunsch("oma@example.org", "Oma"), false);
        Assert.Equal(new DesktopSchutzengelergebnis(false, "doppelt"), ergebnis);
        await DesktopMenueclient.SchutzengelAsync(new DesktopSchutzengelwunsch(null, null, "k1"), true);
        // The removal is the last request, a DELETE with the host in the query. The add before it
        // posted the email in its body.
        Assert.StartsWith("DELETE /api/familie/host/kontakte/k1?host=", umgebung.Familie.Anfragen[^1]);
        Assert.Contains("\"email\":\"oma@example.org\"", umgebung.Familie.Anfragen[^2]);

        umgebung.Familie.Antwort = _ => throw new HttpRequestException("weg");
        // When the family API throws, the state reports itself unreachable and unassigned with the
        // reason nicht-erreichbar. Kontakte is overwritten on the result, so the comparison rests
        // on the other fields.
        Assert.Equal(new DesktopSchutzengelstand(false, false, [], "nicht-erreichbar"), await DesktopMenueclient.SchutzengelAsync() with { Kontakte = [] });
    }

}

public class Startfenster
{
    [Fact]
    public void DerGrosseQrSchliesstSichAufKlickEscDeaktivierungUndFokusverlust()
    {
        // Each round reopens the window and checks that it became key before one way of closing it
        // is tried.
        void Zeige() { Programm.ZeigeQrGross("https://vermittlung.test/hinzufuegen?geraet=1&code=2"); Assert.True(Programm.QrGrossFenster!.IsKeyWindow); }
        Zeige();
        Programm.QrGrossFenster!.ContentView!.Subviews.OfType<NSButton>().Single().PerformClick(null);
        Assert.Null(Programm.QrGrossFenster);
        Zeige();
        // Escape is sent as a key-down carrying the escape character and key code 53.
        Programm.QrGrossFenster!.KeyDown(NSEvent.KeyEvent(NSEventType.KeyDown, CGPoint.Empty, 0, 0, 0, null, "\u001B", "\u001B", false, 53));
        Assert.Null(Programm.QrGrossFenster);
        Zeige();
        // The app giving up active status closes the window, and so does another window becoming
        // key.
        NSNotificationCenter.DefaultCenter.PostNotificationName(NSApplication.DidResignActiveNotification, NSApplication.SharedApplication);
        Assert.Null(Programm.QrGrossFenster);
        Zeige();
        new NSWindow(new CGRect(0, 0, 10, 10), NSWindowStyle.Titled, NSBackingStore.Buffered, false).MakeKeyAndOrderFront(null);
        Assert.Null(Programm.QrGrossFenster);
    }
}
