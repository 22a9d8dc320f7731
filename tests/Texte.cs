using System.Text.Json;
using ElvaVik.Host.Windows;
using ElvaVik.Probe.MacHost;
using ElvaVik.Shell.Windows;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElvaVik.Probe.MacHost.Tests;

public class Texte
{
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
        Assert.Equal(["kennung", "einstellungen", "schutzengel", "", "rechte.b1", "trennen.b1", "trennen.b2", "", "austausch", "aktualisierung", "", "fassung"],
            punkte.Select(p => p.Id));
        var rechte = punkte.Single(p => p.Id == "rechte.b1");
        Assert.Equal("Rechte von Bea", rechte.Beschriftung);
        Assert.Equal(["rechte.b1.eingabe", "rechte.b1.system", "rechte.b1.zwischenablage", "rechte.b1.dateien"], rechte.Untermenue.Select(p => p.Id));
        Assert.Equal([false, false, false, true], rechte.Untermenue.Select(p => p.Angehakt));
        Assert.Equal("elvavik Host 1.4.0", punkte[^1].Beschriftung);
        Assert.False(punkte[^1].Aktiviert);

        var suche = Hostmenue.Baue(Zustand(true, "2.0"), Hostsprachwahl.Englisch);
        var aktualisierung = suche.Single(p => p.Id == "aktualisierung");
        Assert.False(aktualisierung.Aktiviert);
        Assert.Equal("Checking for updates …", aktualisierung.Beschriftung);
        Assert.Equal("elvavik Host 1.4.0 (service 2.0)", suche[^1].Beschriftung);
    }

    [Fact]
    public void OhneVerbindungenStehtKeinDoppelterTrenner()
    {
        var punkte = Hostmenue.Baue(new Menuezustand { Fassung = "1", AustauschordnerVorhanden = true }, Hostsprachwahl.Deutsch);
        Assert.Equal(["kennung", "einstellungen", "schutzengel", "", "austausch", "", "fassung"], punkte.Select(p => p.Id));
        // The tray JSON keeps the names the menu reads back.
        Assert.Contains("\"beschriftung\":\"Meine Kennung", JsonSerializer.Serialize(punkte, Menuevertrag.Format));
    }

    [Fact]
    public void HostspracheWaehltFaelltZurueckUndSetztWerteEin()
    {
        try
        {
            Assert.Equal(Hostsprachwahl.Franzoesisch, Hostsprache.Bestimme("fr"));
            Assert.Equal("Disconnect {0}", Hostsprache.Text("H.Tray.Trennen"));
            Assert.Equal(Hostsprachwahl.Englisch, Hostsprache.Bestimme("xx"));
            Assert.Equal(Hostsprachwahl.Deutsch, Hostsprache.Bestimme("de"));
            Assert.Equal("Max trennen", Hostsprache.Text("H.Tray.Trennen", "Max"));
            Assert.Equal("Schutzengel", DesktopSchutzengeltexte.Knopf);
            Assert.Equal("Einladung abgelaufen", DesktopSchutzengeltexte.Zustand("abgelaufen"));
            Assert.Equal(DesktopSchutzengeltexte.Fehler("fehler"), DesktopSchutzengeltexte.Fehler(null));
            Assert.True(DesktopSchutzengeltexte.EmailGueltig(" anna@example.org "));
            Assert.False(DesktopSchutzengeltexte.EmailGueltig("anna@localhost"));
            Assert.False(DesktopSchutzengeltexte.EmailGueltig("Anna <anna@example.org>"));
        }
        finally { Hostsprache.Bestimme("de"); }
    }

    [Fact]
    public void DieKontozeileNenntDasDatumNurBeiPassenderDatei()
    {
        Hostsprache.Bestimme("de");
        var ordner = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal("Aufgenommen in das Konto bea@example.org", DesktopKennungsanzeige.Aufgenommen("bea@example.org", ordner));
        File.WriteAllText(Path.Combine(ordner, "kontozuordnung.txt"), " BEA@example.org\n");
        File.SetLastWriteTimeUtc(Path.Combine(ordner, "kontozuordnung.txt"), new DateTime(2026, 3, 4, 12, 0, 0, DateTimeKind.Utc));
        Assert.Equal("Aufgenommen in das Konto bea@example.org am 04.03.2026", DesktopKennungsanzeige.Aufgenommen("bea@example.org", ordner));
        Assert.Equal("Aufgenommen in das Konto max@example.org", DesktopKennungsanzeige.Aufgenommen("max@example.org", ordner));
        Assert.Equal("mailto:?subject=elvavik&body=Meine%20elvavik-Kennung%20ist%20A%26B%2C%20der%20Kopplungscode%2012%2034.",
            DesktopKennungsanzeige.Mailadresse("A&B", "12 34"));
    }
}
