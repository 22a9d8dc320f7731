/*
 * Tests the access rules: a revocation list that counts hang-ups per viewer and key within a time
 * window and keeps blocks in a JSON file, permission sets toggled by name that gate message types,
 * and settings layered from appsettings files, zugang.json and an own file. Time is injected as a
 * closure over a local, so each test moves the clock by reassigning it.
 */
using ElvaVik.Host.Windows.Access;
using ElvaVik.Probe.MacHost;

namespace ElvaVik.Probe.MacHost.Tests;

public class Zugangsregeln
{
    [Fact]
    public void DreiTrennungenImFensterSperrenFuenfMinutenUndUeberlebenDenNeustart()
    {
        var pfad = Path.Combine(Directory.CreateTempSubdirectory().FullName, "widerruf.json");
        var jetzt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var liste = new Widerrufsliste(pfad, () => jetzt);
        // Hang-ups at minutes 0, 20 and 29 fall in one window, and only the third returns a block
        // end, five minutes after it.
        Assert.Null(liste.Merke("v1", "k1", "Bea"));
        jetzt = jetzt.AddMinutes(20);
        Assert.Null(liste.Merke("v1", "k1"));
        jetzt = jetzt.AddMinutes(9);
        Assert.Equal(jetzt.AddMinutes(5), liste.Merke("v1", "k1"));
        // A new instance reads the block from the file, found by key or by viewer id.
        var neu = new Widerrufsliste(pfad, () => jetzt.AddMinutes(4));
        Assert.True(neu.IstWiderrufen("", "k1"));
        Assert.Equal("Bea", Assert.Single(neu.Gesperrte()).Name);
        // Six minutes into the block it has lapsed; HebeAuf by viewer id returns 1 and clears the
        // block.
        Assert.False(new Widerrufsliste(pfad, () => jetzt.AddMinutes(6)).Pruefe("v1", "").Gesperrt);
        Assert.Equal(1, neu.HebeAuf("v1"));
        Assert.False(neu.IstWiderrufen("v1", "k1"));
    }

    [Fact]
    public void EineAlteTrennungFaelltAusDemFenster()
    {
        // Here the third hang-up comes at minute 31, when the first is 31 minutes old. Together
        // with the first test, this places the window between 29 and 31 minutes, so no block
        // arises.
        var jetzt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var liste = new Widerrufsliste("nur-im-speicher.json", () => jetzt);
        liste.Merke("v1", "");
        jetzt = jetzt.AddMinutes(20);
        liste.Merke("v1", "");
        // Right after a hang-up the viewer counts as revoked for thirty seconds.
        Assert.True(liste.IstWiderrufen("v1", ""));
        jetzt = jetzt.AddMinutes(11);
        Assert.False(liste.IstWiderrufen("v1", ""));
        Assert.Null(liste.Merke("v1", ""));
        Assert.Null(liste.GesperrtBis("v1", ""));
    }

    [Fact]
    public void RechteSperrenIhreNachrichtenUndSchaltenEinzeln()
    {
        // Toggling removes zwischenablage and system from the default set and ignores the unknown
        // name, so clip-get and aktion are refused while chat stays allowed.
        var rechte = new DesktopRechte().Schalte("zwischenablage").Schalte("system").Schalte("unbekannt");
        Assert.Equal("bild,eingabe,dateien", rechte.AlsText());
        Assert.False(rechte.Erlaubt("clip-get"));
        Assert.False(rechte.Erlaubt("aktion"));
        Assert.True(rechte.Erlaubt("file-begin"));
        Assert.True(rechte.Erlaubt("chat"));
        rechte = rechte.Schalte("dateien").Schalte("eingabe");
        Assert.False(rechte.Erlaubt("file-fetch"));
        Assert.False(rechte.Erlaubt("key"));
        Assert.Equal("bild", rechte.AlsText());
    }

    [Fact]
    public void EinstellungenSchichtenDateienUndSpeichern()
    {
        var basis = Directory.CreateTempSubdirectory().FullName;
        var ordner = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(basis, "appsettings.json"), """{"ElvaVik":{"Thema":"dunkel","DiagnoseVorgabe":false}}""");
        File.WriteAllText(Path.Combine(basis, "appsettings.vorgaben.json"), """{"ElvaVik":{"Thema":"tuerkis"}}""");
        File.WriteAllText(Path.Combine(ordner, "zugang.json"), """{"RequirePin":true}""");
        var einstellungen = new DesktopEinstellungen(ordner, basis);
        einstellungen.Lade();
        // The defaults file overrides Thema from appsettings.json, and zugang.json supplies
        // RequirePin.
        Assert.Equal(new DesktopEinstellungsstand(RequirePin: true, Diagnose: false, Thema: "tuerkis"), einstellungen.Stand);

        // A theme-only change reports false and is not kept, since Thema is still tuerkis after
        // reload; changing RequirePin and Sprache reports true and is written.
        Assert.False(einstellungen.Speichere(einstellungen.Stand with { Thema = "rot" }));
        Assert.True(einstellungen.Speichere(einstellungen.Stand with { RequirePin = false, Sprache = "en" }));
        var wieder = new DesktopEinstellungen(ordner, basis);
        wieder.Lade();
        // The own file now wins over the PIN default of zugang.json.
        Assert.Equal(new DesktopEinstellungsstand(RequirePin: false, Diagnose: false, Thema: "tuerkis", Sprache: "en"), wieder.Stand);

        // A broken own file is ignored on reload: RequirePin falls back to zugang.json, and
        // AnfragenVonFremden comes back false.
        File.WriteAllText(Path.Combine(ordner, "einstellungen.json"), "[kaputt");
        wieder.Lade();
        Assert.Equal(new DesktopEinstellungsstand(RequirePin: true, Diagnose: false, Thema: "tuerkis", AnfragenVonFremden: false), wieder.Stand);
    }
}
