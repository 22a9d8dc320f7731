/*
 * Shows a person's guardian-contact list on macOS, either in a shared standalone window or
 * embedded in a caller's scroll view. Data flows from the DesktopMenueclient calls in LadeAsync
 * and AendereAsync into _stand, and Zeichne rebuilds the whole view tree from that state on each
 * call. Await continuations reach the UI only through Ui, which queues the work on the main
 * thread. Each removal or invitation sets a feedback message, then triggers a reload, and the
 * reload redraws the page again. PasseHoeheAn then grows the standalone window to fit the new
 * content.
 */
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Foundation;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;
using ObjCRuntime;

namespace ElvaVik.Probe.MacHost;

/// <summary>Schutzengel macOS: eigenes Fenster oder eingebettete Seite mit den Schutzengelkontakten.</summary>
internal sealed class SchutzengelSeiteMac
{
    // Gleicher Klang wie das Startfenster: Rand - Fläche - blaugrau - Teal.
    private readonly NSColor Papier = NSColor.FromRgb(242, 245, 248);
    private readonly NSColor Flaeche = NSColor.FromRgb(251, 253, 255);
    private readonly NSColor Tinte = NSColor.FromRgb(11, 23, 54);
    private readonly NSColor Leise = NSColor.FromRgb(93, 104, 128);
    private readonly NSColor Rand = NSColor.FromRgb(213, 224, 235);
    private readonly NSColor Aktion = NSColor.FromRgb(7, 126, 120);
    private readonly NSColor Erfolg = NSColor.FromRgb(0, 118, 91);
    private readonly NSColor Warnung = NSColor.FromRgb(148, 96, 0);
    private readonly NSColor Gefahr = NSColor.FromRgb(179, 56, 78);

    private const double Breite = 460;
    /// <summary>
    /// Shared instance behind Zeige, ZeigeBeispiel, Fenster and Seite. Einbetten creates separate
    /// instances instead, so an embedded page never shares state with the window.
    /// </summary>
    private static readonly SchutzengelSeiteMac Allein = new();

    /// <summary>
    /// When true, Zeichne leaves out the dark header bar and the close button and starts the
    /// content at y = 12 instead of 76.
    /// </summary>
    private bool _eingebettet;
    private NSWindow? _fenster;
    private NSScrollView? _rolle;
    private NSTextField? _name;
    private NSTextField? _email;
    /// <summary>
    /// Picks the feedback colour: Erfolg when true, Gefahr when false.
    /// </summary>
    private bool _rueckmeldungOk;
    /// <summary>
    /// Guards against overlapping loads. It also makes Zeichne show only the loading text, without
    /// any status or contacts.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// Last fetched state. It stays null after a failed fetch, and the page then shows the
    /// host-unreachable warning.
    /// </summary>
    private DesktopSchutzengelstand? _stand;
    /// <summary>
    /// Set before a fetch starts, so a null _stand only counts as a failure once a load has begun.
    /// WillClose resets it, which makes reopening the window fetch again.
    /// </summary>
    private bool _geladen;

    internal static void Zeige() => Allein.ZeigeFenster();

    /// <summary>
    /// Baut den Schutzengelinhalt in eine bestehende Rolle. Rückgabe: Aufräumen.
    /// </summary>
    internal static Action Einbetten(NSScrollView ziel, DesktopSchutzengelstand? beispiel = null)
    {
        // The page draws into the caller's scroll view and never gets a window of its own.
        // _fenster stays null, so PasseHoeheAn does nothing here.
        var seite = new SchutzengelSeiteMac { _rolle = ziel, _eingebettet = true };
        seite._stand = beispiel;
        // A supplied sample counts as already loaded, so no network fetch replaces it.
        seite._geladen = beispiel is not null;
        seite.Zeichne();
        if (beispiel is null) _ = seite.LadeAsync();
        // Detaching the scroll view makes every later Zeichne return early. This matters for
        // pending LadeAsync or AendereAsync continuations.
        return () => seite._rolle = null;
    }

    private string F(string schluessel) => DesktopSchutzengeltexte.T(schluessel);

    /// <summary>Festtext mit Wirkung auf den Datensatz vor dem Druck.</summary>
    private string E(string schluessel) => DesktopSchutzengeltexte.E(schluessel);

    /// <summary>
    /// Empty means no feedback line is drawn. It persists across redraws until the window closes.
    /// </summary>
    private string _rueckmeldung = "";

    private void Ui(Action a)
    {
        // Await continuations may resume off the main thread, and AppKit views must only be
        // touched on the main thread. All state changes after a network call therefore go through
        // here.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(a);
    }

    private void ZeigeFenster()
    {
        // Remembered before creation, so the second Center only applies on the first opening.
        var neu = _fenster is null;
        if (_fenster is null)
        {
            _fenster = new NSWindow(new CGRect(0, 0, Breite, 620),
                NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable
                    | NSWindowStyle.Resizable,
                NSBackingStore.Buffered, false)
            {
                Title = DesktopSchutzengeltexte.Eintrag,
                ReleasedWhenClosed = false,
                BackgroundColor = Papier,
                // Entscheidung: echtes Hell, nicht dem System folgend.
                Appearance = NSAppearance.GetAppearance(NSAppearance.NameAqua),
                MinSize = new CGSize(400, 360),
            };
            _rolle = new NSScrollView(new CGRect(0, 0, Breite, 620))
            {
                HasVerticalScroller = true,
                AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable,
                DrawsBackground = false,
            };
            _fenster.ContentView = _rolle;
            // Only the loaded flag and the feedback are reset. The instance and its typed text
            // survive for the next opening, because the window is not released on close.
            _fenster.WillClose += (_, _) => { _geladen = false; _rueckmeldung = ""; };
            _fenster.Center();
        }
        Zeichne();
        if (neu) _fenster.Center();
        _fenster.MakeKeyAndOrderFront(null);
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        // Fetches only when nothing is loaded. A reopened window that already has data shows it
        // without a new request.
        if (!_geladen) _ = LadeAsync();
    }

    /// <summary>Fester Inhalt für Bilder/Prüfung (wie Beispielfassung).</summary>
    internal static void ZeigeBeispiel(DesktopSchutzengelstand beispiel)
    {
        // Setting _geladen here keeps ZeigeFenster from starting a fetch that would overwrite the
        // sample.
        Allein._stand = beispiel;
        Allein._geladen = true;
        Allein.ZeigeFenster();
    }

    internal static NSWindow? Fenster => Allein._fenster;

    /// <summary>
    /// Rebuilt on every Zeichne, so callers get the current page view, not a lasting reference.
    /// </summary>
    internal static NSView? Seite => Allein._rolle?.DocumentView;

    private async Task LadeAsync()
    {
        // A second call while a load is running returns at once, without waiting for the first
        // one.
        if (_laedt) return;
        _laedt = true;
        _geladen = true;
        // First redraw shows the loading text, since _laedt is already true.
        Ui(Zeichne);
        DesktopSchutzengelstand? s = null;
        // Network, timeout and JSON errors are swallowed. The result stays null and is shown as
        // host unreachable. Any other exception propagates out of the task.
        try { s = await DesktopMenueclient.SchutzengelAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException)
        {
        }
        // Replaces _stand even with null, so a failed refresh hides earlier contacts instead of
        // showing stale ones.
        Ui(() => { _stand = s; _laedt = false; Zeichne(); });
    }

    private async Task AendereAsync(DesktopSchutzengelwunsch wunsch, bool entfernen,
        string erfolg, bool leeren = false)
    {
        DesktopSchutzengelergebnis? r = null;
        try { r = await DesktopMenueclient.SchutzengelAsync(wunsch, entfernen); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException)
        {
        }
        Ui(() =>
        {
            // A null result, from an exception or a null response, counts as failure.
            _rueckmeldungOk = r?.Ok ?? false;
            _rueckmeldung = r is null ? DesktopSchutzengeltexte.HostAus
                : r.Ok ? erfolg : DesktopSchutzengeltexte.Fehler(r.Grund);
            // The name and email fields are cleared only after a successful invitation made with
            // leeren. Otherwise the typed values stay, so the user can correct them.
            if (r?.Ok == true && leeren && _name is not null && _email is not null)
            {
                _name.StringValue = "";
                _email.StringValue = "";
            }
        });
        // The reload redraws the page with the new feedback. If a load is already running, this
        // call returns at once, and that load's redraw shows the feedback.
        await LadeAsync();
    }

    private void Zeichne()
    {
        // Embedded pages whose cleanup action has run stop drawing here.
        if (_rolle is null) return;
        // Typed text is read from the old fields before they are replaced. A redraw therefore
        // keeps the user's input.
        var name = _name?.StringValue ?? "";
        var email = _email?.StringValue ?? "";
        // The height here is only provisional. The frame is reset to the final y at the end.
        var seite = new Blatt(new CGRect(0, 0, Breite, 600));
        var y = 0.0;

        // Kennleiste wie im Startfenster: Markenbild links, Untertitel rechts.
        var leiste = new Blatt(new CGRect(0, 0, Breite, 60)) { WantsLayer = true };
        leiste.Layer!.BackgroundColor = NSColor.FromRgb(11, 18, 32).CGColor;
        var logoBild = Programm.Markenbild("elvavik-logo");
        if (logoBild is not null)
            leiste.AddSubview(new NSImageView(new CGRect(24, 14, 170, 32))
            { Image = logoBild, ImageScaling = NSImageScale.ProportionallyUpOrDown,
              ImageAlignment = NSImageAlignment.Left });
        var untertitel = Beschriftung(DesktopSchutzengeltexte.Knopf,
            NSFont.SystemFontOfSize(19, NSFontWeight.Light),
            NSColor.FromRgb(157, 176, 202), 200);
        untertitel.Frame = new CGRect(206, 18, 220, 26);
        leiste.AddSubview(untertitel);
        if (!_eingebettet)
        {
            seite.AddSubview(leiste);
            y = 76;
        }
        else
        {
            y = 12;
        }

        // Was es kann - ein Absatz, kein Rätsel.
        void Lang(string text, double groesse, NSColor farbe, bool fett = false,
            double x = 24, double breite = 412)
        {
            // Each call lays out one wrapped label at the running y and moves y down by its height
            // plus 8. Everything below depends on the order of these calls.
            var l = Beschriftung(text, fett ? NSFont.BoldSystemFontOfSize(groesse)
                : NSFont.SystemFontOfSize(groesse), farbe, breite);
            var h = Hoehe(l, breite, groesse);
            l.Frame = new CGRect(x, y, breite, h);
            seite.AddSubview(l);
            y += h + 8;
        }

        // Beschriftung mit Aktion.
        NSButton Knopf(string titel, CGRect r, Action aktion, bool betont = false)
        {
            var k = new NSButton(r) { Title = titel, BezelStyle = NSBezelStyle.Rounded };
            // The emphasised button also reacts to Return, through the key equivalent "\r".
            if (betont)
            {
                k.KeyEquivalent = "\r";
                k.BezelColor = Aktion;
            }
            k.Activated += (_, _) => aktion();
            seite.AddSubview(k);
            return k;
        }

        Lang(E("Erklaerung"), 13.5, Tinte);
        y += 4;

        if (_laedt) Lang(E("Laden"), 13, Leise);

        // The fields and the send button stay disabled unless the loaded state is assigned. They
        // are also disabled while loading or after an error.
        var begleiter = false;
        // The branches are checked in order: fetch failed, host reported unreachable, state
        // available. While loading, none of them applies.
        if (!_laedt && _stand is null && _geladen)
            Lang(DesktopSchutzengeltexte.HostAus, 13, Warnung);
        else if (!_laedt && _stand is { Erreichbar: false } aus)
            Lang(DesktopSchutzengeltexte.Fehler(aus.Grund), 13, Warnung);
        else if (!_laedt && _stand is { } s)
        {
            begleiter = s.Zugeordnet;
            if (!s.Zugeordnet)
                Lang(DesktopSchutzengeltexte.Fehler("nicht-zugeordnet"), 13, Warnung);
            else if (s.Kontakte.Length == 0)
                Lang(E("Leer"), 13, Leise);
            foreach (var kontakt in s.Kontakte)
            {
                // The card's height is unknown until its labels are placed. It starts at 10 and is
                // resized afterwards to span from kopf to the final y.
                var kopf = y;
                // Je Kontakt in einer Karte.
                var karte = new Blatt(new CGRect(24, y, 412, 10)) { WantsLayer = true };
                karte.Layer!.BackgroundColor = Flaeche.CGColor;
                karte.Layer.CornerRadius = 12;
                karte.Layer.BorderColor = Rand.CGColor;
                karte.Layer.BorderWidth = 1;
                seite.AddSubview(karte);
                y += 10;
                Lang(kontakt.Name.Length > 0 ? kontakt.Name : kontakt.Email,
                    14.5, Tinte, true, 38, 262);
                if (kontakt.Name.Length > 0)
                    Lang(kontakt.Email, 12.5, Leise, false, 38, 262);
                var zustand = DesktopSchutzengeltexte.Zustand(kontakt.Zustand);
                // The colour follows the raw state: "aktiv" gives Erfolg, "eingeladen" or
                // "wird-entfernt" give Warnung, and any other value gives Gefahr.
                Lang(zustand, 12.5, kontakt.Zustand == "aktiv" ? Erfolg
                    : kontakt.Zustand is "eingeladen" or "wird-entfernt" ? Warnung : Gefahr, true, 38, 262);

                // Buttons sit in a right-hand column at x = 300, next to text that is limited to
                // 262 points starting at x = 38.
                var aktionenX = 300.0; var aktionenY = kopf + 10;
                if (kontakt.Zustand == "abgelaufen")
                {
                    Knopf(F("erneut"), new CGRect(aktionenX, aktionenY, 124, 30), () =>
                        _ = AendereAsync(new DesktopSchutzengelwunsch(kontakt.Email, kontakt.Name),
                            false, E("Gesendet")));
                    aktionenY += 36;
                }
                if (kontakt.Zustand != "wird-entfernt")
                    Knopf(E("Entfernen"), new CGRect(aktionenX, aktionenY, 124, 30),
                        () => BestaetigenEntfernen(kontakt));
                // The card ends below whichever is taller, text or buttons. With one button the
                // minimum bottom is kopf + 50. An expired contact gets a second button 36 lower,
                // so its minimum bottom is kopf + 86.
                y = Math.Max(y, aktionenY + 40);
                karte.Frame = new CGRect(24, kopf, 412, y - kopf);
                y += 8;
            }
        }

        y += 8;
        Lang(F("hinzufuegen"), 15, Tinte, true);
        _name = new Eingabefeld(new CGRect(24, y, 412, 28)) { PlaceholderString = E("Name") };
        // New text fields are created on every redraw. _name and _email always point to the fields
        // currently on screen.
        _name.StringValue = name; _name.Enabled = begleiter; seite.AddSubview(_name);
        y += 36;
        _email = new Eingabefeld(new CGRect(24, y, 412, 28)) { PlaceholderString = E("Email") };
        _email.StringValue = email; _email.Enabled = begleiter; seite.AddSubview(_email);
        y += 40;
        var senden = Knopf(E("Senden"), new CGRect(216, y, 220, 34), () =>
        {
            // An invalid address only shows local feedback and a redraw, without calling the host.
            // The address is trimmed before sending.
            if (!DesktopSchutzengeltexte.EmailGueltig(_email?.StringValue))
            {
                // Vor der Leitung geprüft: kein Hin und Zurück.
                _rueckmeldungOk = false;
                _rueckmeldung = E("EmailUngueltig");
                Zeichne();
            }
            else
            {
                _ = AendereAsync(new DesktopSchutzengelwunsch(
                    _email!.StringValue.Trim(), DesktopSchutzengeltexte.Name(_name?.StringValue)), false, E("Gesendet"), leeren: true);
            }
        }, betont: true);
        senden.Enabled = begleiter;
        y += 44;

        // The feedback line appears below the send button, coloured by _rueckmeldungOk.
        if (_rueckmeldung.Length > 0)
            Lang(_rueckmeldung, 13, _rueckmeldungOk ? Erfolg : Gefahr);
        Lang(F("info"), 12, Leise);
        y += 8;
        Knopf(E("Aktualisieren"), new CGRect(176, y, 124, 32), () => _ = LadeAsync());
        if (!_eingebettet)
            Knopf(Hostsprache.Text("H.Kennung.Schliessen"), new CGRect(312, y, 124, 32),
                () => _fenster?.Close());
        y += 48;

        // The document height equals the laid-out content. Because Blatt is flipped, content
        // stacks downward from the top.
        seite.Frame = new CGRect(0, 0, Breite, y);
        _rolle.DocumentView = seite;
        PasseHoeheAn(y);
    }

    /// <summary>
    /// Vergrößert das Fenster auf den wirklichen Inhalt, begrenzt auf den Monitor.
    /// </summary>
    private void PasseHoeheAn(double inhaltHoehe)
    {
        if (_fenster is null) return;
        // Current content height of the window, without the title bar.
        var aussen = _fenster.ContentView?.Frame.Height ?? 0;
        var soll = inhaltHoehe;
        if (NSScreen.MainScreen?.VisibleFrame is { Height: var hoehe })
            soll = Math.Min(soll, hoehe - ((_fenster.Frame.Height - aussen) + 16));
        // The window only grows, never shrinks. A difference of up to half a point is ignored.
        if (soll <= aussen + 0.5) return;
        var rahmen = _fenster.Frame;
        // Converts the content height into a full frame height, including the title bar.
        var neu = _fenster.FrameRectFor(new CGRect(0, 0, rahmen.Width, soll));
        var oben = rahmen.Y + rahmen.Height;
        // The top edge stays where it was, and the window grows downward. The bottom is clamped to
        // the screen's visible bottom.
        var y = Math.Max(oben - neu.Height, NSScreen.MainScreen?.VisibleFrame.Y ?? 0);
        _fenster.SetFrame(new CGRect(rahmen.X, y, neu.Width, neu.Height), true);
    }

    private NSTextField Beschriftung(string text, NSFont schrift, NSColor farbe, double breite)
    {
        // Wrapping, selectable labels, so contacts and messages can be copied.
        var l = NSTextField.CreateWrappingLabel(text);
        l.Font = schrift; l.TextColor = farbe; l.Selectable = true;
        return l;
    }

    private double Hoehe(NSTextField l, double breite, double groesse)
    {
        // Minimum height of 1.45 × font size, so 19.575 for 13.5 pt. The measured height of the
        // wrapped text at the given width is used when it is larger.
        var sicher = groesse * 1.45;
        return Math.Max(sicher,
            l.Cell?.CellSizeForBounds(new CGRect(0, 0, breite, 5000)).Height ?? sicher);
    }

    private void BestaetigenEntfernen(FamilienHostkontakt kontakt)
    {
        using var alert = new NSAlert();
        // The title is "Name · Email", or only the email when the name is empty.
        alert.MessageText = (kontakt.Name.Length > 0 ? kontakt.Name + " · " : "") + kontakt.Email;
        alert.InformativeText = E("EntfernenFrage");
        alert.AlertStyle = NSAlertStyle.Warning;
        alert.AddButton(F("abbrechen"));
        alert.AddButton(E("Entfernen"));
        // In AppKit, 1001 is returned for the second added button, the remove button. The final
        // message differs for active contacts, whose removal is reported as pending.
        if (alert.RunModal() == 1001)
            _ = AendereAsync(new DesktopSchutzengelwunsch(null, null, kontakt.Id),
                true, E(kontakt.Zustand == "aktiv" ? "WirdEntfernt" : "Entfernt"));
    }

    // Eingabefeld: Kurzbefehle (Befehlstaste + V/C/X/A/Z) an die Standardaktionen.
    internal sealed class Eingabefeld : NSTextField
    {
        public Eingabefeld(CGRect r) : base(r) { }

        public override bool PerformKeyEquivalent(NSEvent e)
        {
            // Only applies when Command is the sole modifier. Combinations such as Command+Shift
            // go straight to the base handling.
            if ((e.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask) == NSEventModifierMask.CommandKeyMask)
            {
                var aktion = e.CharactersIgnoringModifiers switch
                {
                    "v" => "paste:",
                    "c" => "copy:",
                    "x" => "cut:",
                    "a" => "selectAll:",
                    "z" => "undo:",
                    _ => null,
                };
                // The action is sent to the first responder, with no explicit target. If nothing
                // handles it, the event falls through to the base implementation.
                if (aktion is not null && NSApplication.SharedApplication.SendAction(
                    new ObjCRuntime.Selector(aktion), null, this))
                    return true;
            }
            return base.PerformKeyEquivalent(e);
        }
    }

    /// <summary>Blatt der Schutzengelseite: oben beginnt die Zeichnung.</summary>
    internal sealed class Blatt : NSView
    {
        public Blatt(CGRect r) : base(r) { }
        /// <summary>
        /// A flipped coordinate system puts the origin at the top left, which is why all layout
        /// code counts y downward from 0.
        /// </summary>
        public override bool IsFlipped => true;
    }
}
