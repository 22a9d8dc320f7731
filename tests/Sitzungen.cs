/*
 * Runs whole viewer sessions through Relais. Each test plays viewers by sending JSON messages with
 * a von field, and reads with Naechste what the host addresses to them. It covers PIN cards and
 * the share that follows, guests and cancelling, mistyped fields, chat and file transfer,
 * clipboard and actions under rights and the bank lock, input mapping, and the owner's hang-up.
 * Menu clicks go through KlickeAsync with ids such as "rechte.b1.zwischenablage", the same ids
 * Hostmenue builds.
 */
using System.Text.Json.Nodes;
using AppKit;
using ElvaVik.Host.Windows;
using ElvaVik.Probe.MacHost;

namespace ElvaVik.Probe.MacHost.Tests;

public class Sitzungen
{
    const string MitPin = """{"ElvaVik":{"RequirePin":true}}""";

    [Fact]
    public async Task EineAnfrageBrauchtDiePinDerKarteUndZwoelfStundenLassenWiederEin()
    {
        await using var relais = new Relais(MitPin);
        await relais.AnfrageAsync("b1");
        // A warte with pin true tells the viewer a PIN card is open.
        Assert.True((bool)relais.Naechste("warte")["pin"]!);
        var karte = Assert.Single(relais.Dienst.Pins());
        // The card's PIN is exactly six digits.
        Assert.Matches("^[0-9]{6}$", karte.Pin);
        // The choice on the card sets the rights granted; system is off here, as the zugelassen
        // rights below show.
        Assert.True(relais.Dienst.WaehlePin(new DesktopPinWahl(karte.Id, true, new DesktopRechte(System: false))));
        // Picks a six-digit PIN that is sure to differ from the card's.
        await relais.SendeAsync(new { kind = "pin", von = "b1", pin = "000000" == karte.Pin ? "111111" : "000000" });
        relais.Naechste("pin-falsch");
        await relais.SendeAsync(new { kind = "pin", von = "b1", pin = karte.Pin });
        // Rights arrive as a comma list in a fixed order.
        Assert.Equal("bild,eingabe,zwischenablage,dateien", (string?)relais.Naechste("zugelassen")["rechte"]);
        // A correct PIN uses up the card.
        Assert.Empty(relais.Dienst.Pins());
        Assert.True(relais.Dienst.HatSitzung);

        // The share admits the same viewer again without a card, with the rights chosen on it.
        await relais.SendeAsync(new { kind = "weg", von = "b1" });
        await Relais.Bis(() => !relais.Dienst.HatSitzung);
        await relais.AnfrageAsync("b1");
        // The share admits b1 at once with the rights from the card, without a warte or a card.
        Assert.Equal("bild,eingabe,zwischenablage,dateien", (string?)relais.Naechste("zugelassen")["rechte"]);
        Assert.Equal("Name b1", relais.Dienst.AktuellerSchildstand!.Helfer.Single().Name);
    }

    [Fact]
    public async Task GaesteUndAbbrechen()
    {
        // With AnfragenVonFremden off, a guest is refused with reason fremd.
        await using var relais = new Relais("""{"ElvaVik":{"AnfragenVonFremden":false}}""");
        await relais.AnfrageAsync("g1", fremd: true);
        Assert.Equal("fremd", (string?)relais.Naechste("abgelehnt", "g1")["grund"]);
        // Settings saved while running apply to the next request.
        relais.Einstellungen.Speichere(relais.Einstellungen.Stand with { AnfragenVonFremden = true, RequirePin = true });
        await relais.AnfrageAsync("g1", fremd: true);
        // Waits for the guest's warte, then requires exactly one open card.
        var karte = relais.Naechste("warte", "g1") is { } && relais.Dienst.Pins() is [var k] ? k : throw new Exception("keine Karte");
        // A guest's card starts without a PIN.
        Assert.Equal("", karte.Pin);
        // "With PIN" gives the guest a new card with a PIN; the old card's closing cancels nothing.
        Assert.True(relais.Dienst.WaehlePin(new DesktopPinWahl(karte.Id, false, new DesktopRechte(), Zulassen: true, MitPin: true)));
        // Returns false: the card was already replaced, so cancelling it does nothing.
        Assert.False(relais.Dienst.WaehlePin(new DesktopPinWahl(karte.Id, false, new DesktopRechte(), Abbrechen: true)));
        Assert.True((bool)relais.Naechste("warte", "g1")["pin"]!);
        var mitPin = Assert.Single(relais.Dienst.Pins());
        Assert.Matches("^[0-9]{6}$", mitPin.Pin);
        // The guest is admitted with the new card's PIN.
        await relais.SendeAsync(new { kind = "pin", von = "g1", pin = mitPin.Pin });
        relais.Naechste("zugelassen", "g1");

        // A non-guest without a PIN card is refused on Abbrechen.
        await relais.AnfrageAsync("b2");
        relais.Naechste("warte", "b2");
        var zweite = relais.Dienst.Pins().Single();
        // Cancelling refuses b2 with reason abgebrochen and removes the card.
        relais.Dienst.WaehlePin(new DesktopPinWahl(zweite.Id, false, new DesktopRechte(), Abbrechen: true));
        Assert.Equal("abgebrochen", (string?)relais.Naechste("abgelehnt", "b2")["grund"]);
        Assert.Empty(relais.Dienst.Pins());
    }

    [Fact]
    public async Task EinFeldAndererArtMachtDieNachrichtUnlesbarNichtDieLeitung()
    {
        await using var relais = new Relais();
        await relais.AnfrageAsync("b1");
        relais.Naechste("zugelassen");
        // Text where a number belongs, and a number where a name belongs, spoil only these
        // messages: chat and clip-get afterwards still get answers.
        await relais.SendeAsync(new { kind = "bildschirm", von = "b1", nummer = "x" });
        await relais.SendeAsync(new { kind = "file-begin", von = "b1", name = 5, size = 3 });
        await relais.SendeAsync(new { kind = "chat", von = "b1", text = "noch da?" });
        // SendeChat returns true while a viewer is connected.
        Assert.True(relais.Dienst.SendeChat("ja"));
        Assert.Equal("ja", (string?)relais.Naechste("chat")["text"]);
        await relais.SendeAsync(new { kind = "clip-get", von = "b1" });
        relais.Naechste("clip");
    }

    [Fact]
    public async Task ChatDateienUndDiagnose()
    {
        await using var relais = new Relais();
        var chat = new List<string>();
        relais.Dienst.ChatEmpfangen += chat.Add;
        var ordner = Directory.CreateTempSubdirectory().FullName;
        // OrdnerQuelle is static; it points at a temp folder so received files land there.
        DateiEmpfang.OrdnerQuelle = () => ordner;
        await relais.AnfrageAsync("b1");
        relais.Naechste("zugelassen");
        // After admission the host sends akku and then durchsatz; Naechste discards what it skips,
        // so they are read in that order.
        relais.Naechste("akku");
        relais.Naechste("durchsatz");
        // While the desktop picture is shared, each viewer gets it once.
        Assert.True(relais.Dienst.TeileHintergrund(true));
        // Sharing the desktop picture sends it to the viewer as a non-empty png field.
        Assert.NotEmpty((string)relais.Naechste("geraetebild")["png"]!);

        await relais.SendeAsync(new { kind = "chat", von = "b1", text = "Hallo" });
        // Incoming chat raises ChatEmpfangen off the test thread, so the test polls the list.
        await Relais.Bis(() => chat.Count == 1);
        Assert.True(relais.Dienst.SendeChat("Danke"));
        Assert.Equal("Danke", (string?)relais.Naechste("chat")["text"]);

        // Upload runs begin with size, ready, base64 chunk, end, then result; the three bytes of
        // "abc" match size 3.
        await relais.SendeAsync(new { kind = "file-begin", von = "b1", name = "a.txt", size = 3 });
        relais.Naechste("file-ready");
        await relais.SendeAsync(new { kind = "file-chunk", von = "b1", data = Convert.ToBase64String("abc"u8.ToArray()) });
        await relais.SendeAsync(new { kind = "file-end", von = "b1" });
        Assert.True((bool)relais.Naechste("file-result")["ok"]!);

        // Download runs fetch, offer with an id, accept with that id, then chunk and end.
        await relais.SendeAsync(new { kind = "file-fetch", von = "b1", name = "a.txt" });
        var angebot = relais.Naechste("file-offer");
        await relais.SendeAsync(new { kind = "file-accept", von = "b1", id = (string?)angebot["id"] });
        // The chunk carries the base64 of the three bytes uploaded above.
        Assert.Equal("YWJj", (string?)relais.Naechste("file-chunk-down")["data"]);
        relais.Naechste("file-end-down");
    }

    [Fact]
    public async Task BildAblageAktionenUndIhreRechte()
    {
        await using var relais = new Relais();
        await relais.AnfrageAsync("b1");
        relais.Naechste("zugelassen");
        // More than three binary messages show the picture stream is running.
        await Relais.Bis(() => relais.Bilder > 3);
        Assert.Contains("Mac bleibt wach", relais.Protokoll());

        // The same text again is set as well.
        foreach (var _ in new[] { 1, 2 })
        {
            await relais.SendeAsync(new { kind = "clip-set", von = "b1", text = "vom Helfer" });
            Assert.True((bool)relais.Naechste("clip-gesetzt")["ok"]!);
        }
        Assert.Equal("vom Helfer", NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString));
        // Writes the pasteboard on the main thread without waiting; the host notices the change
        // and sends it as clip.
        void Kopiere(string text) => NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            NSPasteboard.GeneralPasteboard.ClearContents();
            NSPasteboard.GeneralPasteboard.SetStringForType(text, NSPasteboard.NSPasteboardTypeString);
        });
        Kopiere("vom Besitzer");
        Assert.Equal("vom Besitzer", (string?)relais.Naechste("clip")["text"]);
        // What the owner copies while a bank window locks the screen never goes out, not even after the lock.
        var kennung = relais.Dienst.AktuellerSchildstand!.Kennung;
        // Locks through the session's own Kennung.
        relais.Dienst.Schutz.Befund(kennung, [BankfensterErkennung.Kennung("7", "Sparkasse")], true, true, "bankfenster");
        Kopiere("TAN 123456");
        // The pauses give the host time to see the copy while locked and again after unlocking; if
        // "TAN 123456" had gone out, Naechste would return it before "danach".
        await Task.Delay(1500);
        relais.Dienst.Schutz.Befund(kennung, [], true, true, "bankfenster");
        await Task.Delay(1500);
        Kopiere("danach");
        Assert.Equal("danach", (string?)relais.Naechste("clip")["text"]);
        // With the default rights the terminal action succeeds.
        await relais.SendeAsync(new { kind = "aktion", von = "b1", name = "terminal" });
        Assert.True((bool)relais.Naechste("aktion-ergebnis")["ok"]!);

        // Rights switched off from the menu gate their messages.
        Assert.True(await relais.Dienst.KlickeAsync("rechte.b1.zwischenablage", _ => { }));
        Assert.Equal("bild,eingabe,dateien,system", (string?)relais.Naechste("rechte")["rechte"]);
        await relais.SendeAsync(new { kind = "clip-get", von = "b1" });
        Assert.Equal("clip-get", (string?)relais.Naechste("verweigert")["art"]);
        // Switches off system, so the next action is refused.
        await relais.Dienst.KlickeAsync("rechte.b1.system", _ => { });
        await relais.SendeAsync(new { kind = "aktion", von = "b1", name = "terminal" });
        Assert.Equal("aktion", (string?)relais.Naechste("verweigert")["art"]);
    }

    [Fact]
    public async Task MausUndTastaturLandenImBildDesBetrachtersNurMitRechtUndOhneSperre()
    {
        // Captures the host's console log of posted events; Synchronized because the host writes
        // from other threads, and the finally block restores the old writer.
        var vorher = Console.Out;
        var ausgabe = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(ausgabe));
        try
        {
            await using var relais = new Relais();
            await relais.AnfrageAsync("b1");
            relais.Naechste("zugelassen");
            async Task Gepostet(object nachricht, string zeile)
            {
                await relais.SendeAsync(nachricht);
                // Waits until exactly this posted line appears, with the same source number every
                // time.
                await Relais.Bis(() => ausgabe.ToString().Contains("Gepostet: " + zeile + ", Quelle 86042526962255"));
            }
            // The same picture point on screen 0, on screen 1 (to its right) and in the joint picture (half size).
            await Gepostet(new { kind = "move", von = "b1", x = 100, y = 50 }, "MouseMoved bei 100,50");
            await relais.SendeAsync(new { kind = "bildschirm", von = "b1", nummer = 1 });
            await Gepostet(new { kind = "move", von = "b1", x = 100, y = 50 }, "MouseMoved bei 2020,50");
            await relais.SendeAsync(new { kind = "bildschirm", von = "b1", nummer = 99 });
            await Gepostet(new { kind = "move", von = "b1", x = 100, y = 50 }, "MouseMoved bei 200,100");
            await Gepostet(new { kind = "button", von = "b1", knopf = "links", unten = true }, "LeftMouseDown bei 200,100");
            // With the left button down a move posts as a drag, and 101 doubles to 202.
            await Gepostet(new { kind = "move", von = "b1", x = 101, y = 50 }, "LeftMouseDragged bei 202,100");
            await Gepostet(new { kind = "wheel", von = "b1", schritte = -2 }, "ScrollWheel Rad -2");
            // A typed character posts as a key event with code 0 carrying the text.
            await Gepostet(new { kind = "char", von = "b1", text = "é" }, "KeyUp Taste 0 \"é\"");

            // While a bank window locks the screen, input is dropped (the clipboard's refusal marks when it was handled).
            relais.Dienst.Schutz.Befund(relais.Dienst.AktuellerSchildstand!.Kennung, [BankfensterErkennung.Kennung("7", "Sparkasse")], true, true, "bankfenster");
            // Messages are handled in order, so the clip-get refusal shows the key 36 before it
            // was handled while locked.
            await relais.SendeAsync(new { kind = "key", von = "b1", code = 36, unten = true });
            await relais.SendeAsync(new { kind = "clip-get", von = "b1" });
            Assert.Equal("clip-get", (string?)relais.Naechste("verweigert")["art"]);
            relais.Dienst.Schutz.Befund(relais.Dienst.AktuellerSchildstand!.Kennung, [], true, true, "bankfenster");
            await Gepostet(new { kind = "key", von = "b1", code = 53, unten = true }, "KeyDown Taste 53");
            // Key 36, sent under the lock, never reached the event log.
            Assert.DoesNotContain("Taste 36", ausgabe.ToString());

            // With eingabe off, a move is refused with art move.
            await relais.Dienst.KlickeAsync("rechte.b1.eingabe", _ => { });
            await relais.SendeAsync(new { kind = "move", von = "b1", x = 1, y = 1 });
            Assert.Equal("move", (string?)relais.Naechste("verweigert")["art"]);
        }
        finally { Console.SetOut(vorher); }
    }

    [Fact]
    public async Task DerBesitzerTrenntUndWiderruftBisZurWiederzulassung()
    {
        await using var relais = new Relais();
        await relais.AnfrageAsync("b1");
        relais.Naechste("zugelassen");
        // Disconnecting from the menu sends ende, ends the session and logs that the Mac may sleep
        // again.
        Assert.True(await relais.Dienst.KlickeAsync("trennen.b1", _ => { }));
        relais.Naechste("ende");
        Assert.False(relais.Dienst.HatSitzung);
        Assert.Contains("Mac darf wieder ruhen", relais.Protokoll());
        // Right after the owner's hang-up the viewer is revoked, and the menu offers to admit it again.
        await relais.AnfrageAsync("b1");
        // Straight after the owner's hang-up the same viewer is refused as widerrufen.
        Assert.Equal("widerrufen", (string?)relais.Naechste("abgelehnt")["grund"]);
        var menue = Hostmenue.Baue(relais.Dienst.Menuestand(), Hostsprachwahl.Deutsch);
        // The menu offers an item to admit the viewer again, labelled with its name.
        Assert.Contains(menue, p => p.Id == Hostmenue.IdWiederZulassen && p.Beschriftung.Contains("Name b1"));
        Assert.True(await relais.Dienst.KlickeAsync(Hostmenue.IdWiederZulassen, _ => { }));
        await relais.AnfrageAsync("b1");
        relais.Naechste("zugelassen");
        // Ending by Kennung returns true and clears the current shield state.
        Assert.True(await relais.Dienst.TrenneAlleAsync(relais.Dienst.AktuellerSchildstand!.Kennung));
        Assert.Null(relais.Dienst.AktuellerSchildstand);
    }
}
