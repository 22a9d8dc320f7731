/*
 * Tests the host's texts. Hostmenue.Baue turns a Menuezustand into menu points with ids, labels,
 * check marks and separators with empty ids, and FuerTray regroups them for the tray. Further
 * tests cover language choice, address checks and the account line. Hostsprache.Bestimme sets a
 * process-wide language, so tests that change it set German back.
 */
using System.Text.Json;
using ElvaVik.Desktop;
using ElvaVik.Host.Windows;
using ElvaVik.Probe.MacHost;
using ElvaVik.Shell.Windows;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElvaVik.Probe.MacHost.Tests;

public class Texte
{
    /// <summary>
    /// b1 has a session with rights "bild,dateien" and a share, while b2 has only a share.
    /// </summary>
    static Menuezustand Zustand(bool suche = false, string? dienst = null) => new()
    {
        Sitzungen = [new Menuesitzung("b1", "Bea", "bild,dateien", false, false, false, true)],
        Freigaben = [new Menuefreigabe("b1", "Bea", DateTime.UtcNow), new Menuefreigabe("b2", "Max", DateTime.UtcNow)],
        AustauschordnerVorhanden = true,
        AktualisierungMoeglich = true,
        SucheLaeuft = suche,
        Fassung = "1.4.0",
        Dienstfassung = dienst,
    };

    [Fact]
    public void DasMenueZeigtDieRechteAlsHakenUndDieTrennungDaneben()
    {
        var punkte = Hostmenue.Baue(Zustand(), Hostsprachwahl.Deutsch);
        // b1 gets a rights item and a disconnect item and b2 only a disconnect item, with
        // separators between groups.
        Assert.Equal(["kennung", "einstellungen", "schutzengel", "", "rechte.b1", "trennen.b1", "trennen.b2", "", "austausch", "aktualisierung", "", "fassung"],
            punkte.Select(p => p.Id));
        var rechte = punkte.Single(p => p.Id == "rechte.b1");
        Assert.Equal("Rechte von Bea", rechte.Beschriftung);
        Assert.Equal(["rechte.b1.eingabe", "rechte.b1.system", "rechte.b1.zwischenablage", "rechte.b1.dateien"], rechte.Untermenue.Select(p => p.Id));
        // Only dateien is checked, because only it appears both in "bild,dateien" and in the
        // submenu.
        Assert.Equal([false, false, false, true], rechte.Untermenue.Select(p => p.Angehakt));
        Assert.Equal("elvavik Host 1.4.0", punkte[^1].Beschriftung);
        // The version line is shown disabled.
        Assert.False(punkte[^1].Aktiviert);
        // The tray takes Bea's end into her rights and leaves Max's share at the top.
        var tray = Hostmenue.FuerTray(punkte);
        // The tray moves trennen.b1 into b1's rights submenu as its last entry and leaves
        // trennen.b2 at the top.
        Assert.Equal(["rechte.b1", "trennen.b2"], tray.Where(p => p.Id.Contains(".b")).Select(p => p.Id));
        Assert.Equal("trennen.b1", tray.Single(p => p.Id == "rechte.b1").Untermenue[^1].Id);

        var suche = Hostmenue.Baue(Zustand(true, "2.0"), Hostsprachwahl.Englisch);
        var aktualisierung = suche.Single(p => p.Id == "aktualisierung");
        // While a search runs, the update item is disabled, and the version line appends the
        // service version.
        Assert.False(aktualisierung.Aktiviert);
        Assert.Equal("Checking for updates …", aktualisierung.Beschriftung);
        Assert.Equal("elvavik Host 1.4.0 (service 2.0)", suche[^1].Beschriftung);
    }

    [Fact]
    public void OhneVerbindungenStehtKeinDoppelterTrenner()
    {
        var punkte = Hostmenue.Baue(new Menuezustand { Fassung = "1", AustauschordnerVorhanden = true }, Hostsprachwahl.Deutsch);
        // With no sessions or shares, a single separator stands between the groups.
        Assert.Equal(["kennung", "einstellungen", "schutzengel", "", "austausch", "", "fassung"], punkte.Select(p => p.Id));
        // The tray JSON keeps the names the menu reads back.
        Assert.Contains("\"beschriftung\":\"Meine Kennung", JsonSerializer.Serialize(punkte, Menuevertrag.Format));
    }

    [Fact]
    public void SprachenOhneEigeneTexteSprechenEnglischUndNurEchteAdressenGelten()
    {
        try
        {
            // French is recognized as a language but falls back to English texts.
            Assert.Equal(Hostsprachwahl.Franzoesisch, Hostsprache.Bestimme("fr"));
            Assert.Equal(Hostsprache.TextIn(Hostsprachwahl.Englisch, "H.Tray.Trennen"), Hostsprache.Text("H.Tray.Trennen"));
            Assert.NotEqual(Hostsprache.TextIn(Hostsprachwahl.Englisch, "H.Tray.Trennen"), Hostsprache.TextIn(Hostsprachwahl.Deutsch, "H.Tray.Trennen"));
            // An unknown code selects English.
            Assert.Equal(Hostsprachwahl.Englisch, Hostsprache.Bestimme("xx"));
            // The app menu knows exact language codes only.
            Assert.Equal(MacMenueTexte.Text("en", "beenden"), MacMenueTexte.Text("de-AT", "beenden"));
            Assert.NotEqual(MacMenueTexte.Text("en", "beenden"), MacMenueTexte.Text("de", "beenden"));
            // A null error yields the same text as "fehler".
            Assert.Equal(DesktopSchutzengeltexte.Fehler("fehler"), DesktopSchutzengeltexte.Fehler(null));
            // Surrounding spaces are allowed, but a host without a dot and the display-name form
            // are not.
            Assert.True(DesktopSchutzengeltexte.EmailGueltig(" anna@example.org "));
            Assert.False(DesktopSchutzengeltexte.EmailGueltig("anna@localhost"));
            Assert.False(DesktopSchutzengeltexte.EmailGueltig("Anna <anna@example.org>"));
        }
        finally { Hostsprache.Bestimme("de"); }
    }

    [Fact]
    public async Task DieZuordnungZumKontoStehtMitDatumInDerKontozeile()
    {
        Hostsprache.Bestimme("de");
        await using var relais = new Relais();
        var geaendert = 0;
        // The event is raised off the test thread, so the count uses Interlocked.
        relais.Dienst.KontoGeaendert += () => Interlocked.Increment(ref geaendert);
        // The assignment message carries no von, since it comes from the relay rather than a
        // viewer.
        await relais.SendeAsync(new { kind = "zugeordnet", konto = "bea@example.org" });
        await Relais.Bis(() => geaendert == 1);
        var datei = Path.Combine(relais.Ordner, "kontozuordnung.txt");
        Assert.Equal("bea@example.org", File.ReadAllText(datei));
        // The date is the file's last write time, formatted dd.MM.yyyy.
        Assert.Equal($"Aufgenommen in das Konto bea@example.org am {File.GetLastWriteTime(datei):dd.MM.yyyy}",
            DesktopKennungsanzeige.Aufgenommen(relais.Dienst.Konto!, relais.Ordner));
        // Another account than the file's has no date.
        Assert.Equal("Aufgenommen in das Konto max@example.org", DesktopKennungsanzeige.Aufgenommen("max@example.org", relais.Ordner));
        // The body is percent-encoded: a space becomes %20, & becomes %26 and a comma becomes %2C.
        Assert.Equal("mailto:?subject=elvavik&body=Meine%20elvavik-Kennung%20ist%20A%26B%2C%20der%20Kopplungscode%2012%2034.",
            DesktopKennungsanzeige.Mailadresse("A&B", "12 34"));
    }
}
