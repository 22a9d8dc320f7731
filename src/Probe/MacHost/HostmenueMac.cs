/*
 * Runs the host's macOS status bar menu and the windows it opens. The live constructor polls the
 * window service every 0.75 s through `HoleAsync`. Each result goes to the main thread, where
 * `Aktualisiere` stores it in `_stand`, switches the language, rebuilds the menu when it changed,
 * runs the requested action and opens or closes PIN cards. The settings window is built once.
 * `ZeichneSeite` then redraws the selected tab from `_stand` into a `Seite`, which stacks controls
 * from the top down. Clicks, saves and PIN choices go back to the service; a save updates `_stand`
 * right away.
 */
using System.Net.Http.Json;
using AppKit;
using Foundation;
using ElvaVik.Host.Windows;
using ElvaVik.Shell.Windows;
using CoreGraphics;
using Microsoft.Extensions.Logging.Abstractions;
using ObjCRuntime;

namespace ElvaVik.Probe.MacHost;

// Das Statusleistenmenü des elvavik Hosts. Es holt seinen Stand regelmäßig vom Fensterdienst.
internal sealed class HostmenueMac
{
    /// <summary>
    /// Not assigned by the self-image constructor, which is why `Aktualisiere` checks it for null
    /// before setting the menu.
    /// </summary>
    private readonly NSStatusItem _symbol;
    /// <summary>
    /// Invoked when a fetched state carries the action "kennung".
    /// </summary>
    private readonly Action _kennung;
    /// <summary>
    /// Repeating 0.75 s timer that drives `HoleAsync`; only the live constructor creates it.
    /// </summary>
    private readonly NSTimer _takt;
    /// <summary>
    /// Last state from the service, or the fixed example in self-image mode. It is null until the
    /// first successful fetch, and most UI paths return early while it is null.
    /// </summary>
    private DesktopUiStand? _stand;
    /// <summary>
    /// Created on the first call to `Einstellungen` and then reused; `_inhalt` is the scroll view
    /// that receives each tab page, and `_rueckmeldung` shows the result of a save.
    /// </summary>
    private NSWindow? _fenster;
    private NSScrollView? _inhalt;
    private NSTextField? _rueckmeldung;
    /// <summary>
    /// 0 or 1, set with `Interlocked`. While a save is running, further saves are dropped rather
    /// than queued.
    /// </summary>
    private int _speichert;
    /// <summary>
    /// Selected tab: 0 access, 1 rights, 2 guardian page, 3 sharing, 4 log, 5 about, matching the
    /// button order in `Einstellungen`.
    /// </summary>
    private int _reiter;
    /// <summary>
    /// 0 or 1, so a timer tick that arrives during a slow fetch is skipped instead of starting a
    /// second request.
    /// </summary>
    private int _laeuft;
    private readonly bool _selbstbild;
    /// <summary>
    /// Undo action returned by `SchutzengelSeiteMac.Einbetten`. `ZeichneSeite` calls it before
    /// drawing any other page.
    /// </summary>
    private Action? _engelLoesen;

    /// <summary>
    /// Raised from `Aktualisiere` when `Menuesprache` differs before and after storing a new state.
    /// </summary>
    internal Action? MenuespracheGeaendert { get; set; }

    // Die laufende Fassung, wie der Fensterdienst sie meldet; sonst die der Assembly.
    internal string Fassung
    {
        // Prefers the label of the menu item with Id "fassung". Otherwise it uses the assembly
        // version cut to three parts (for example 1.4.2), and "?" if there is none.
        get
        {
            var v = _stand?.Menue.FirstOrDefault(p => p.Id == "fassung")?.Beschriftung;
            return v ?? typeof(Programm).Assembly.GetName().Version?.ToString(3) ?? "?";
        }
    }

    // Die Sprache gilt für diese Anmeldung. Solange der Dienst noch nichts gesagt hat,
    // gilt die Systemsprache.
    internal string Menuesprache =>
        !string.IsNullOrEmpty(_stand?.Einstellungen.Sprache)
            ? _stand.Einstellungen.Sprache
            : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    // Sucht sofort nach einer Fassung.
    internal void SucheAktualisierung() => _ = KlickeAsync("aktualisierung");

    // Der Text steht in der eingestellten Sprache.
    private static string T(string s) => Hostsprache.Text(s);

    // AppKit-Aufrufe müssen auf dem Anwendungsfaden laufen, nicht auf einem Nebenfaden.
    private static void Ui(Action a) => NSApplication.SharedApplication.BeginInvokeOnMainThread(a);

    /// <summary>
    /// Only the theme value "dunkel" counts as dark; the colours below follow it.
    /// </summary>
    private bool Dunkel => _stand?.Einstellungen.Thema == "dunkel";
    private NSColor Schrift => Dunkel ? NSColor.FromRgb(248, 250, 252) : NSColor.FromRgb(11, 23, 54);
    /// <summary>
    /// Three backgrounds: dark for "dunkel", mint for "tuerkis", light grey for anything else,
    /// including a null state.
    /// </summary>
    private NSColor Papier => Dunkel ?
        NSColor.FromRgb(11, 18, 32) : _stand?.Einstellungen.Thema == "tuerkis" ?
            NSColor.FromRgb(227, 246, 241) : NSColor.FromRgb(242, 245, 248);

    // Ein neues Menü wird erst eingehängt, wenn es sich vom alten unterscheidet; sonst
    // schließt es, während der Mauszeiger oben ist.
    private string _menueJson = "";
    /// <summary>
    /// Open PIN cards keyed by pin Id. `Aktualisiere` reconciles this with `s.Pins`, and a card's
    /// `WillClose` handler removes its own entry.
    /// </summary>
    private readonly Dictionary<string, NSWindow> _pins = new();

    internal HostmenueMac(Action kennung)
    {
        _kennung = kennung;
        // Square length keeps the item as wide as it is tall, sized for the 20×20 icon below.
        _symbol = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Square);
        var taste = _symbol.Button;
        if (taste != null)
        {
            // Das elvavik-Symbol für die Leiste, als Bildmarke.
            if (Programm.Markenbild("elvavik-tray") is { } bild)
            {
                bild.Size = new CoreGraphics.CGSize(20, 20);
                taste.Image = bild;
            }

            taste.ToolTip = "elvavik Host";
        }

        // The returned task is discarded; errors are handled inside `HoleAsync`.
        _takt = NSTimer.CreateRepeatingScheduledTimer(0.75, _ => HoleAsync());
        // First fetch right away, so the menu does not wait for the first tick.
        HoleAsync();
    }

    // Die Selbstbilder geben den Stand vor; sie holen nichts und
    // rühren den echten Host nicht an.
    internal HostmenueMac(DesktopUiStand beispiel, Action kennung)
    {
        // No status item and no timer. `_stand` stays the given example unless a save in
        // `SpeichereAsync` replaces its settings.
        _selbstbild = true;
        _kennung = kennung;
        _stand = beispiel;
    }

    // Das Einstellungsfenster, sobald es geöffnet wurde. So kann der Treiber der
    // Selbstbildprüfung es fotografieren.
    internal NSWindow? Einstellungsfenster => _fenster;

    /// <summary>
    /// Has no visible effect until `Einstellungen` has created `_inhalt`, because `ZeichneSeite`
    /// returns early without it.
    /// </summary>
    internal void ZeigeReiter(int reiter)
    {
        _reiter = reiter;
        ZeichneSeite();
    }

    private async Task HoleAsync()
    {
        // `Exchange` returns the old value: 1 means another fetch holds the flag, so this call
        // leaves without touching it.
        if (Interlocked.Exchange(ref _laeuft, 1) != 0)
            return;
        try
        {
            // A null result changes nothing, so the last menu and windows stay as they are.
            var s = await DesktopMenueclient.HoleAsync();
            if (s != null)
                Ui(() => Aktualisiere(s));
            if (s != null)
                await DesktopMenueclient.TeileHintergrundAsync(s.Einstellungen.Geraetebild);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Solange der Dienst nicht erreichbar ist, bleibt die letzte Anzeige stehen.
        }
        finally
        {
            // Released in `finally`, so even an exception not caught above frees the next tick.
            Interlocked.Exchange(ref _laeuft, 0);
        }
    }

    /// <summary>
    /// Runs on the main thread, queued by `HoleAsync`.
    /// </summary>
    private void Aktualisiere(DesktopUiStand s)
    {
        // Read before `_stand` is replaced, because `Menuesprache` is derived from it.
        var alte = Menuesprache;
        _stand = s;
        // Sets the language that `T` and `Hostsprache.Text` use for every text built after this
        // point.
        Hostsprache.Bestimme(s.Einstellungen.Sprache);
        if (alte != Menuesprache)
            MenuespracheGeaendert?.Invoke();
        // The menu is compared as serialized JSON. An unchanged menu is not replaced, so an open
        // menu stays open during polling.
        var json = System.Text.Json.JsonSerializer.Serialize(s.Menue, Menuevertrag.Format);
        if (json != _menueJson)
        {
            _menueJson = json;
            if (_symbol != null)
                _symbol.Menu = BaueMenue(s.Menue);
            // The rights tab (1) is built from menu entries, so a visible window on that tab is
            // redrawn when the menu changes.
            if ((_fenster?.IsVisible ?? false) && _reiter == 1)
                ZeichneSeite();
        }

        // The action runs on every fetched state that carries it; unknown or null values do
        // nothing.
        switch (s.Aktion)
        {
            case "kennung": _kennung(); break;
            case "einstellungen": Einstellungen(); break;
            case "schutzengel": SchutzengelSeiteMac.Zeige(); break;
            case "austausch":
                // Created first, so opening the folder does not meet a missing path.
                Directory.CreateDirectory(s.Austauschordner);
                Plattform.OeffneOrdner(s.Austauschordner);
                break;
        }

        // Each state with a message opens a new notice window; earlier ones are not reused.
        if (s.Meldung is { } meldung)
            Hinweis(meldung);
        // Pins the service no longer lists are closed. `ToArray` copies the keys, because closing
        // changes `_pins`. `Close` fires the card's `WillClose` handler, which already removes the
        // entry and reports to the service, so the `Remove` here usually finds nothing.
        foreach (var offen in _pins.Keys.Except(s.Pins.Select(p => p.Id)).ToArray())
        {
            _pins[offen].Close();
            _pins.Remove(offen);
        }
        // Only new Ids get a card. An already open card keeps the data it was built with.
        foreach (var pin in s.Pins)
        {
            if (!_pins.ContainsKey(pin.Id))
                ZeigePin(pin);
        }
    }

    /// <summary>
    /// Builds the menu recursively. Items with a submenu get no click handler, and info lines are
    /// disabled and also get none.
    /// </summary>
    private NSMenu BaueMenue(IEnumerable<Menuepunkt> punkte)
    {
        // With auto-enabling off, the `Enabled` value set below is what the menu shows.
        var menue = new NSMenu { AutoEnablesItems = false };
        foreach (var p in punkte)
        {
            if (p.Trenner)
            {
                menue.AddItem(NSMenuItem.SeparatorItem);
                continue;
            }

            var eintrag = new NSMenuItem(p.Beschriftung)
            {
                Enabled = p.Aktiviert && !p.Infozeile,
                ToolTip = p.Hinweis ?? "",
            };
            if (p.Hervorgehoben)
                eintrag.AttributedTitle = new NSAttributedString(p.Beschriftung,
                    new NSStringAttributes { Font = NSFont.BoldSystemFontOfSize(NSFont.SystemFontSize) });
            if (p.Ankreuzbar)
                eintrag.State = p.Angehakt ? NSCellStateValue.On : NSCellStateValue.Off;
            if (p.Untermenue.Length > 0)
                eintrag.Submenu = BaueMenue(p.Untermenue);
            else if (!p.Infozeile)
                eintrag.Activated += async (_, _) => await KlickeAsync(p.Id);
            menue.AddItem(eintrag);
        }

        return menue;
    }

    /// <summary>
    /// A false answer or a network error both show the "host off" notice. `Ui` is used because the
    /// code after `await` may not run on the main thread.
    /// </summary>
    private async Task KlickeAsync(string id)
    {
        try
        {
            if (!await DesktopMenueclient.KlickeAsync(id))
                Ui(() => Hinweis(T("H.Rechte.HostAus")));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Ui(() => Hinweis(T("H.Rechte.HostAus")));
        }
    }

    /// <summary>
    /// Returns without a state. The window is built only on the first call; later calls just redraw
    /// the page and bring the window to the front.
    /// </summary>
    internal void Einstellungen()
    {
        if (_stand == null)
            return;
        if (_fenster == null)
        {
            _fenster = Fenster(T("H.Zugang.Fenstertitel"), 880, 620);
            // `Flaeche` is flipped, so every y below counts from the top: header 0–62, tabs from
            // 78, scroll view 78–548, feedback at 562.
            var papier = new Flaeche(new CoreGraphics.CGRect(0, 0, 880, 620));
            _fenster.ContentView = papier;
            papier.WantsLayer = true;
            papier.Layer!.BackgroundColor = Papier.CGColor;

            // Die dunkle Kopfzeile mit dem Programmnamen.
            var titel = NSTextField.CreateLabel(T("H.Einst.Kopf"));
            var kopf = new Flaeche(new CoreGraphics.CGRect(0, 0, 880, 62)) { WantsLayer = true };
            kopf.Layer!.BackgroundColor = NSColor.FromRgb(11, 18, 32).CGColor;
            titel.Frame = new CoreGraphics.CGRect(24, 16, 800, 32);
            titel.Font = NSFont.BoldSystemFontOfSize(20);
            titel.TextColor = NSColor.FromRgb(248, 250, 252);
            kopf.AddSubview(titel);
            papier.AddSubview(kopf);

            var namen = new[] { "Zugang", "Rechte", "Schutzengel", "Teilen", "Protokoll", "Ueber" };
            for (var i = 0; i < namen.Length; i++)
            {
                // Copied per pass, so each button's closure keeps its own tab number instead of
                // the loop's final value.
                var index = i;
                // Tabs are stacked 46 points apart: tab i starts at 78 + 46·i, so the sixth (i =
                // 5) starts at 308.
                var reiter = new NSButton { Frame = new CoreGraphics.CGRect(20, 78 + i * 46, 160, 36),
                    Title = namen[i] == "Schutzengel" ? DesktopSchutzengeltexte.Knopf : T($"H.Einst.Reiter.{namen[i]}"),
                    BezelStyle = NSBezelStyle.Rounded,
                };
                reiter.Activated += (_, _) => { _reiter = index; ZeichneSeite(); };
                papier.AddSubview(reiter);
            }

            _inhalt = new NSScrollView(new CoreGraphics.CGRect(206, 78, 650, 470)) { HasVerticalScroller = true, BorderType = NSBorderType.NoBorder, DrawsBackground = false };
            papier.AddSubview(_inhalt);

            _rueckmeldung = NSTextField.CreateWrappingLabel("");
            _rueckmeldung.Frame = new CoreGraphics.CGRect(24, 562, 660, 48);
            _rueckmeldung.TextColor = Schrift;
            papier.AddSubview(_rueckmeldung);

            var zu = new NSButton { Frame = new CoreGraphics.CGRect(716, 568, 140, 32), Title = T("H.Zugang.Schliessen"), BezelStyle = NSBezelStyle.Rounded };
            // `OrderOut` only hides the window, so `_fenster` and its controls remain for the next
            // `Einstellungen` call.
            zu.Activated += (_, _) => _fenster.OrderOut(null);
            papier.AddSubview(zu);
        }

        ZeichneSeite();
        _fenster.Center();
        _fenster.MakeKeyAndOrderFront(null);
        // Forces the app to the front so the window is not left behind other applications.
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
    }

    /// <summary>
    /// Rebuilds the selected tab from `_stand` each time, instead of changing existing controls.
    /// </summary>
    private void ZeichneSeite()
    {
        if (_inhalt == null || _stand == null)
            return;
        _engelLoesen?.Invoke();
        _engelLoesen = null;
        if (_reiter == 2)
        {
            // The guardian tab embeds its own content into `_inhalt` and skips the `Seite` path.
            // In self-image mode it gets a fixed example state instead of null.
            _engelLoesen = SchutzengelSeiteMac.Einbetten(_inhalt,
                _selbstbild ? new DesktopSchutzengelstand(true, true, Array.Empty<ElvaVik.DeviceDirectory.Client.FamilienHostkontakt>(), null) : null);
            return;
        }
        // 624 points wide, inside the 650-point scroll view.
        var seite = new Seite(Schrift, 624);
        switch (_reiter)
        {
            case 0: // Wie der Anmeldende diesen Host erreicht
                seite.Text(T("H.Zugang.Titel"), 21);
                seite.Text(T("H.Zugang.Frage"));
                // Both radio buttons reflect `RequirePin` and save a changed copy of the settings.
                // The buttons show the new choice only after `SpeichereAsync` redraws from
                // `_stand`.
                seite.Wahl(T("H.Zugang.MitPin"), _stand.Einstellungen.RequirePin, () => SpeichereAsync(_stand.Einstellungen with { RequirePin = true }));
                seite.Text(T("H.Zugang.MitPin.Erklaerung"));
                seite.Wahl(T("H.Zugang.OhnePin"), !_stand.Einstellungen.RequirePin, () => SpeichereAsync(_stand.Einstellungen with { RequirePin = false }));
                seite.Text(T("H.Zugang.OhnePin.Erklaerung"));
                seite.Text(T("H.Zugang.Warnung"));
                // The new value is the negation of the stored value, not of the checkbox state.
                seite.Haken(T("H.Gast.Einstellung"), _stand.Einstellungen.AnfragenVonFremden, () => SpeichereAsync(_stand.Einstellungen with { AnfragenVonFremden = !_stand.Einstellungen.AnfragenVonFremden }));
                seite.Text(DesktopSchutzengeltexte.T("erklaerung"));
                seite.Knopf(DesktopSchutzengeltexte.Knopf + " …", SchutzengelSeiteMac.Zeige);
                break;
            case 1: // Was der Anmeldende darf
                seite.Text(T("H.Rechte.Titel"), 21);
                seite.Text(T("H.Rechte.Erklaerung"));
                var hatWas = false;
                // Entries with Id prefix "rechte." become a heading plus one checkbox per
                // sub-entry, each sending that sub-entry's Id. "trennen." entries and
                // "wiederzulassen" become buttons.
                foreach (var punkt in _stand.Menue)
                {
                    if (punkt.Id.StartsWith("rechte.", StringComparison.Ordinal))
                    {
                        hatWas = true;
                        seite.Text(punkt.Beschriftung, 18);
                        foreach (var einzeln in punkt.Untermenue)
                            seite.Haken(einzeln.Beschriftung, einzeln.Angehakt, () => KlickeAsync(einzeln.Id));
                    }
                    else if (punkt.Id.StartsWith("trennen.", StringComparison.Ordinal) || punkt.Id == "wiederzulassen")
                    {
                        hatWas = true;
                        seite.Knopf(punkt.Beschriftung, () => KlickeAsync(punkt.Id));
                    }
                }
                if (!hatWas)
                    seite.Text(T("H.Rechte.Niemand"));
                break;
            case 3: // Teilen
                seite.Text(T("H.Einst.Teilen"), 21);
                seite.Haken(T("H.Tray.Diagnose"), _stand.Einstellungen.Diagnose, () => SpeichereAsync(_stand.Einstellungen with { Diagnose = !_stand.Einstellungen.Diagnose }));
                seite.Text(T("H.Desktop.DiagnoseHinweis"));
                seite.Haken(T("H.Tray.Geraetebild"), _stand.Einstellungen.Geraetebild, () => SpeichereAsync(_stand.Einstellungen with { Geraetebild = !_stand.Einstellungen.Geraetebild }));
                seite.Text(T("H.Desktop.GeraetebildHinweis"));
                seite.Text(T("H.Desktop.Netzmessung.Hinweis"));
                break;
            case 4: // Protokoll
                seite.Text(T("H.Protokoll.Titel"), 21);
                seite.Text(T("H.Protokoll.Erklaerung"));
                // Opens the folder that contains the log file, not the file itself.
                seite.Knopf(T("H.Tray.Protokoll"), () => Plattform.OeffneOrdner(Path.GetDirectoryName(Vermittlungsdienst.Protokollpfad)));
                // Placeholder text that `LadeProtokollAsync` replaces; the page is shown before
                // the log has loaded.
                var leeres = seite.Text(T("H.Protokoll.Leer"));
                _ = LadeProtokollAsync(leeres, seite);
                break;
            case 5: // Über elvavik
                seite.Text(T("H.Ueber.Fassung"), 21);
                seite.Text(_stand.Menue.First(p => p.Id == "fassung").Beschriftung);
                seite.Text(T("H.Ueber.Verantwortlich"), 18);
                seite.Text(T("H.Ueber.VerantwortlichText"));
                seite.Text(T("H.Ueber.Lizenz"), 18);
                seite.Text(T("H.Ueber.LizenzText"));
                seite.Text(T("H.Ueber.Sicherheit"), 18);
                foreach (var zeile in new[] { "Zustimmung", "Sichtbar", "Rechte", "Verschluesselt", "KeineAufzeichnung", "Diagnose" })
                    seite.Text(T($"H.Ueber.Sicherheit.{zeile}"));
                break;
        }

        seite.Fertig();
        _inhalt.DocumentView = seite;
    }

    /// <summary>
    /// Fetches the log. A null result shows the empty text, and a network error shows the "host
    /// off" text. The field and the page are then resized to the measured height at width 600.
    /// </summary>
    private async Task LadeProtokollAsync(NSTextField feld, Seite seite)
    {
        string text;
        try
        {
            text = await DesktopMenueclient.ProtokollAsync() ?? T("H.Protokoll.Leer");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            text = T("H.Rechte.HostAus");
        }
        Ui(() =>
        {
            feld.StringValue = text;
            var hoehe = feld.Cell?.CellSizeForBounds(new CoreGraphics.CGRect(0, 0, 600, 50000)).Height ?? 300;
            feld.Frame = new CoreGraphics.CGRect(feld.Frame.X, feld.Frame.Y, feld.Frame.Width, hoehe);
            // The page ends 20 points below the field, so a long log scrolls inside `_inhalt`.
            seite.Frame = new CoreGraphics.CGRect(0, 0, 624, feld.Frame.Bottom + 20);
        });
    }

    /// <summary>
    /// A save started while another runs is ignored; the redraw after the running save then shows
    /// the stored values again.
    /// </summary>
    private async Task SpeichereAsync(DesktopEinstellungsstand s)
    {
        if (Interlocked.Exchange(ref _speichert, 1) != 0)
            return;
        var ok = await DesktopMenueclient.SpeichereEinstellungenAsync(s);
        Ui(() =>
        {
            // On success `_stand` takes the new settings at once, without waiting for the next
            // fetch. On failure the redraw resets the controls to the old values.
            if (ok && _stand != null)
                _stand = _stand with { Einstellungen = s };
            ZeichneSeite();
            if (_rueckmeldung != null)
                _rueckmeldung.StringValue = T(ok ? "H.Einst.TeilenGespeichert" : "H.Desktop.Speicherfehler");
            // Released on the main thread after the redraw and feedback text.
            Interlocked.Exchange(ref _speichert, 0);
        });
    }

    /// <summary>
    /// Builds a PIN card for one pin request. A known user sees the PIN, a 12-hour checkbox and
    /// four rights. A guest with a PIN sees the PIN with the rights locked. A guest without a PIN
    /// gets two admit buttons.
    /// </summary>
    private void ZeigePin(DesktopPinAnzeige a)
    {
        var s = new Seite(Schrift, 460);
        s.Text(T("H.Pin.Titel"), 21);
        s.Text(T("H.Pin.Warnung"));
        s.Text(a.Name);
        if (a.Rueckruf is { } rueckruf)
            s.Text(rueckruf);
        // Ein Gast ohne PIN bekommt statt des PINs einen Hinweis.
        if (!a.Fremd || a.Pin.Length > 0)
        {
            // Shown at 44 points, so by the rule in `Seite.Text` the line is at least 70.4 points
            // high.
            s.Text(a.Pin, 44);
            s.Text(T("H.Pin.Durchsagen"));
        }
        else
        {
            s.Text(T("H.Gast.Hinweis"));
            s.Text(T("H.Gast.Frist"));
        }

        var fenster = Fenster(T("H.Pin.Fenstertitel"), 480, 650);
        NSButton? zwoelf = null;
        // Empty until the `ToArray` below. `FreigebenAsync` reads the captured variable, so it
        // sees all four boxes by the time a click can happen.
        var rechte = Array.Empty<NSButton>();
        if (!a.Fremd)
        {
            zwoelf = s.Haken(T("H.Pin.ZwoelfStunden"), a.ZwoelfStunden, () => _ = FreigebenAsync());
            s.Text(T("H.Pin.OhneHaken"));
        }
        // Checkbox order is input, system, clipboard, files. Label i comes from
        // `Hostmenue.Rechtefelder[i]`, and each change sends the full current selection.
        rechte = new[] { a.Rechte.Eingabe, a.Rechte.System, a.Rechte.Zwischenablage, a.Rechte.Dateien }
            .Select((an, i) => s.Haken(T(Hostmenue.Rechtefelder[i].Schluessel), an, () => _ = FreigebenAsync())).ToArray();
        if (a.Fremd && a.Pin.Length == 0)
        {
            // Ein Gast ohne PIN wird zugelassen, wahlweise mit PIN; danach schließt die Karte.
            foreach (var mitPin in new[] { false, true })
                s.Knopf(T(mitPin ? "H.Gast.MitPin" : "H.Gast.Zulassen"), async () =>
                {
                    try
                    {
                        // Sends the ticked rights together with the chosen admit variant, then
                        // closes the card whether or not the call succeeded.
                        await DesktopMenueclient.PinAsync(new DesktopPinWahl(a.Id, false,
                            new DesktopRechte(rechte[0].State == NSCellStateValue.On,
                                rechte[1].State == NSCellStateValue.On, rechte[2].State == NSCellStateValue.On,
                                rechte[3].State == NSCellStateValue.On), false, true, mitPin));
                    }
                    catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
                    Ui(fenster.Close);
                });
        }
        if (a.Fremd && a.Pin.Length > 0)
        {
            foreach (var feld in rechte) feld.Enabled = false;
        }
        s.Knopf(T("H.Pin.Abbrechen"), fenster.Close);
        s.Fertig();
        fenster.ContentView = new NSScrollView(new CoreGraphics.CGRect(0, 0, 480, 650)) { DocumentView = s, HasVerticalScroller = true };
        // Runs on every close: cancel button, admit buttons, the service's removal in
        // `Aktualisiere`, or the title bar. Each close sends this fixed choice with all four
        // rights set.
        fenster.WillClose += async (_, _) =>
        {
            _pins.Remove(a.Id);
            try
            {
                await DesktopMenueclient.PinAsync(new DesktopPinWahl(a.Id, false,
                    new DesktopRechte(true, true, true, true), true, false, false));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            ) { }
        };
        // Registered before the card is shown, so the next `Aktualisiere` does not open a second
        // card for the same Id.
        _pins[a.Id] = fenster;
        fenster.Center();
        fenster.MakeKeyAndOrderFront(null);
        async Task FreigebenAsync()
        {
            // Precedence makes this (known user without a 12-hour box) or (not exactly four rights
            // boxes). For guests, `zwoelf` is null and is sent as false.
            if (!a.Fremd && zwoelf == null || rechte.Length != 4)
                return;
            try
            {
                // A false answer closes the card, and so does a network error in the `catch`
                // below.
                if (!await DesktopMenueclient.PinAsync(new DesktopPinWahl(a.Id,
                        zwoelf?.State == NSCellStateValue.On,
                        new DesktopRechte(rechte[0].State == NSCellStateValue.On,
                            rechte[1].State == NSCellStateValue.On,
                            rechte[2].State == NSCellStateValue.On,
                            rechte[3].State == NSCellStateValue.On), false, false, false)))
                    Ui(fenster.Close);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                Ui(fenster.Close);
            }
        }
    }

    /// <summary>
    /// Windows start at the origin and callers centre them. `ReleasedWhenClosed` is false so AppKit
    /// does not free a closed window that managed code still references.
    /// </summary>
    private NSWindow Fenster(string titel, double breite, double hoehe) => new(new CoreGraphics.CGRect(0, 0, breite, hoehe),
        NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable, NSBackingStore.Buffered, false)
    {
        Title = titel,
        ReleasedWhenClosed = false,
        BackgroundColor = Papier,
    };

    /// <summary>
    /// Each notice is a new, untracked window. Only its own button or the title bar closes it.
    /// </summary>
    private void Hinweis(string text)
    {
        var fenster = Fenster("elvavik Host", 480, 260);
        var s = new Seite(Schrift, 460);
        s.Text(text);
        s.Knopf(T("H.Zugang.Schliessen"), fenster.Close);
        s.Fertig();
        fenster.ContentView = new NSScrollView(new CoreGraphics.CGRect(0, 0, 480, 260)) { DocumentView = s, HasVerticalScroller = true };
        fenster.Center();
        fenster.MakeKeyAndOrderFront(null);
    }

    // Eine NSView mit gedrehtem Koordinatensystem: die Abschnitte folgen von oben nach
    // unten, und die Höhe der Seite wächst dabei mit ihrem Inhalt.
    internal class Flaeche : NSView
    {
        public Flaeche(CoreGraphics.CGRect r) : base(r) { }
        /// <summary>
        /// A flipped view puts the origin at the top left, so a larger y means further down.
        /// </summary>
        public override bool IsFlipped => true;
    }

    /// <summary>
    /// Stacking layout: every add places a control at `_y`, then moves `_y` down by the control's
    /// height plus a gap. Controls are 32 points narrower than the page and start 12 points from
    /// the left.
    /// </summary>
    private sealed class Seite : Flaeche
    {
        private readonly NSColor _schrift;
        private readonly double _breite;
        private double _y;

        /// <summary>
        /// Starts with height 0; `Fertig` sets the final height once everything has been added.
        /// </summary>
        public Seite(NSColor schrift, double breite) : base(new CoreGraphics.CGRect(0, 0, breite, 0))
        {
            _schrift = schrift;
            _breite = breite;
        }

        internal NSTextField Text(string text, double groesse = 14)
        {
            var feld = NSTextField.CreateWrappingLabel(text);
            feld.Font = NSFont.SystemFontOfSize((System.Runtime.InteropServices.NFloat)groesse);
            feld.TextColor = _schrift;
            feld.Selectable = true;
            // einzeilig: so hoch wie die Schrift; die Höhe muss passen, sonst greift der
            // Text in den nächsten Abschnitt.
            var min = groesse * 1.6;
            // Height is measured at the field width with an almost unlimited height. Example: a
            // 624-wide page gives 592 points, and 60 is used if there is no cell.
            var messung = feld.Cell?.CellSizeForBounds(new CoreGraphics.CGRect(0, 0, _breite - 32, 50000)).Height ?? 60;
            // Example: at size 14 the minimum is 22.4. A two-line text measuring 34 uses 34 and
            // moves `_y` by 50.
            var hoehe = Math.Max(min, messung);
            feld.Frame = new CoreGraphics.CGRect(12, _y, _breite - 32, hoehe);
            AddSubview(feld);
            _y += hoehe + 16;
            return feld;
        }

        internal NSButton Haken(string titel, bool an, Action aktion)
        {
            var feld = NSButton.CreateCheckbox(titel, aktion);
            feld.State = an ? NSCellStateValue.On : NSCellStateValue.Off;
            feld.Frame = new CoreGraphics.CGRect(12, _y, _breite - 32, 32);
            AddSubview(feld);
            // Checkboxes and radio buttons are 32 high, leaving a 10-point gap before the next
            // control.
            _y += 42;
            return feld;
        }

        internal void Wahl(string titel, bool an, Action aktion)
        {
            var feld = NSButton.CreateRadioButton(titel, aktion);
            feld.State = an ? NSCellStateValue.On : NSCellStateValue.Off;
            feld.Frame = new CoreGraphics.CGRect(12, _y, _breite - 32, 32);
            AddSubview(feld);
            _y += 42;
        }

        internal void Knopf(string titel, Action aktion)
        {
            var feld = new NSButton { Frame = new CoreGraphics.CGRect(12, _y, _breite - 32, 34), Title = titel, BezelStyle = NSBezelStyle.Rounded };
            feld.Activated += (_, _) => aktion();
            AddSubview(feld);
            // Buttons are 34 high with a 12-point gap.
            _y += 46;
        }

        /// <summary>
        /// Example: with `_y` at 300 the page is 470 high, filling the settings scroll view. With
        /// `_y` at 900 it is 900 high and scrolls.
        /// </summary>
        internal void Fertig()
        {
            // mindestens so hoch wie der sichtbare Bereich.
            Frame = new CoreGraphics.CGRect(0, 0, _breite, Math.Max(470, _y));
        }
    }
}
