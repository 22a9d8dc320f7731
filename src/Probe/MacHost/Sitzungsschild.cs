/*
 * Keeps one borderless panel per screen in front while a session is active; the panel never takes
 * focus and shows the helpers' names, their callback details and a button that ends the session.
 * Verbinde starts a two-second timer whose Pruefe rebuilds every panel through Neu when the
 * screens, the appearance or panel visibility change, and ends the session through TrenneAsync
 * after three failed checks in a row. Zeige and TrenneAsync reload the shared _stand from the
 * service and rebuild on the main thread. Baue and BaueKlein lay out the full or shrunk panel for
 * each screen. Each panel is keyed by a screen identifier shared with the Klein set and the
 * Positionen map, which SetzeLage updates whenever a panel is dragged or moved.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Foundation;
using ElvaVik.Host.Windows;

namespace ElvaVik.Probe.MacHost;

/// Der Sitzungsschild unter macOS: ein schwebendes Panel, das nie
/// den Fokus nimmt. Sichtbar nur innerhalb einer Sitzung — dieselbe Wahrheit wie Windows.
internal static class Sitzungsschild
{
    /// <summary>
    /// The open panels, one per screen in the order returned by Bildschirme(); Neu always closes
    /// and replaces all of them together.
    /// </summary>
    private static readonly System.Collections.Generic.List<AppKit.NSPanel> Schilder = new();
    /// <summary>
    /// Identifiers of screens whose panel is shown shrunk; Zeige empties the set when the session
    /// identifier changes, so a new session starts with full panels.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Klein = new();
    // Wohin das Schild vom Besitzer gezogen wurde, merkt es sich je Bildschirm.
    private static readonly System.Collections.Generic.Dictionary<string, Schildrechteck> Positionen = new();
    private static Vermittlungsdienst _dienst;
    /// <summary>
    /// The session state on display; null means no session, so Neu builds no panels and Pruefe does
    /// nothing.
    /// </summary>
    private static Schildstand _stand;
    private static Foundation.NSTimer _takt;
    /// <summary>
    /// Screen layout signature from the last rebuild, which Pruefe compares to notice added,
    /// removed or resized screens.
    /// </summary>
    private static string _bildschirme = "";
    private static bool _dunkel;
    /// <summary>
    /// True while TrenneAsync runs; it blocks a second separation and disables the end button in
    /// newly built panels.
    /// </summary>
    private static bool _trennend;
    private static bool _intern;      // beim Neubau darf das Schild geschlossen werden
    private static int _pannen;       // Prüfungen in Folge ohne sichtbares Schild
    private static string _fehler;    // der letzte Trennungsversuch ging schief

    private static string T(string s) => Hostsprache.Text(s);

    /// Startet den Schutzengel und den 2-Sekunden-Takt, der das Schild prüft.
    public static void Verbinde(Vermittlungsdienst dienst)
    {
        _dienst = dienst;
        SchutzengelMac.Starte(dienst);
        // The null check keeps a repeated call from scheduling a second timer, though the service
        // and the guardian start are still repeated.
        if (_takt == null)
            _takt = NSTimer.CreateRepeatingScheduledTimer(2, _ => Pruefe());
    }

    /// Aufruf aus beliebigem Thread.
    public static void Zeige(Schildstand stand)
    {
        // AppKit objects are only touched on the main thread; the state shown is read from the
        // service at that moment.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            var vorher = _stand?.Kennung;
            _stand = _dienst?.AktuellerSchildstand;
            // Shrunk screens and the last error belong to one session, so a different identifier
            // clears both before the rebuild.
            if (_stand?.Kennung != vorher) { Klein.Clear(); _fehler = null; }
            Neu();
        });
    }

    private static void Pruefe()
    {
        // Without a session there is nothing to watch, and the failure counter is left unchanged.
        if (_stand == null) return;
        var schirme = Bildschirme();
        // Built exactly like the signature in Neu, so any change in screen identifier or visible
        // frame makes the strings differ.
        var bildschirme = string.Join(";", schirme.Select(s => Kennung(s) + ":" + s.VisibleFrame));
        // Any one of these four conditions triggers a full rebuild, not just a repair of the
        // affected panel.
        if (bildschirme != _bildschirme || IstDunkel() != _dunkel ||
            Schilder.Any(s => !s.IsVisible) || Schilder.Count != schirme.Length)
            Neu();
        // Checked after the possible rebuild: if a panel is still missing or hidden on three
        // consecutive ticks, about six seconds at the two-second period, the session is ended as
        // not requested by the owner. With no screens at all the count is zero, so the counter
        // also rises.
        if (Schilder.Count == schirme.Length && Schilder.Count > 0 && Schilder.All(s => s.IsVisible))
            _pannen = 0;
        else if (++_pannen >= 3 && !_trennend)
            // Fehlt das Schild dreimal in Folge, wird die Sitzung getrennt.
            _ = TrenneAsync(vomBesitzer: false);
    }

    /// <summary>
    /// FindBestMatch picks whichever of the two named appearances fits the effective one; only the
    /// dark variant counts as dark.
    /// </summary>
    private static bool IstDunkel() =>
        AppKit.NSApplication.SharedApplication.EffectiveAppearance
            .FindBestMatch(new[] { "NSAppearanceNameAqua", "NSAppearanceNameDarkAqua" }) == "NSAppearanceNameDarkAqua";

    private static void Neu()
    {
        // _intern stays true for the whole rebuild, and the panels' WindowShouldClose handlers
        // accept it as permission to close; the finally resets it even after an exception.
        _intern = true;
        try
        {
            foreach (var s in Schilder) { s.Close(); s.Dispose(); }
            Schilder.Clear();
            _dunkel = IstDunkel();
            // Ein NSPanel je Bildschirm.
            var schirme = Bildschirme();
            // Recorded even without a session, so that Pruefe compares against the layout seen at
            // this rebuild.
            _bildschirme = string.Join(";", schirme.Select(s => Kennung(s) + ":" + s.VisibleFrame));
            // The old panels are already closed here, so clearing the state and calling Neu
            // removes the shield from every screen.
            if (_stand == null) return;
            foreach (var s in schirme)
                Schilder.Add(Baue(s, _stand));
        }
        catch (Exception) { }
        finally { _intern = false; }
    }

    private static async System.Threading.Tasks.Task TrenneAsync(bool vomBesitzer = true)
    {
        // The _trennend guard makes a second press or a timer-triggered call while a separation is
        // pending return at once.
        if (_trennend || _stand == null || _dienst == null) return;
        _trennend = true;
        // Identifier and names are captured before the await, because Zeige may replace _stand
        // while the request is pending.
        var kennung = _stand.Kennung;
        var namen = string.Join(", ", _stand.Helfer.Select(h => h.Name));
        _fehler = null;
        // Rebuilding before the await shows the end button disabled and marked with an ellipsis
        // while the request is running.
        Neu();
        // Ein Fehler beim Trennen darf das Neuzeichnen nicht verhindern.
        try { if (!await _dienst.TrenneAlleAsync(kennung, vomBesitzer)) _fehler = string.Format(T("H.Ballon.TrennenFehler"), namen); }
        catch (Exception) { _fehler = string.Format(T("H.Ballon.TrennenFehler"), namen); }
        finally
        {
            // The code after the await may run on any thread, so the reset and rebuild are posted
            // to the main thread; until then _trennend stays true and blocks Pruefe from starting
            // another separation.
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
            {
                _trennend = false;
                // Das Zeichnen kommt am Hauptfaden nach.
                _stand = _dienst.AktuellerSchildstand;
                Neu();
            });
        }
    }

    private static NSPanel Baue(NSScreen schirm, Schildstand stand)
    {
        var farben = Schildgestaltung.Farben(_dunkel);
        var bildschirm = Kennung(schirm);
        var klein = Klein.Contains(bildschirm);
        // Der Neustart-Hinweis holt ein verkleinertes Schild zurück.
        if (klein && !stand.Neustart) return BaueKlein(schirm, bildschirm, farben, stand);
        // For a visible width of 1440 the width is 288; for a width of 280 it is 256.
        var breit = Math.Min(288d, (double)schirm.VisibleFrame.Width - 24);   // höchstens 288, sonst 24 schmaler als der Bildschirm
        var grund = new Oberflaeche(new CGRect(0, 0, breit, 200)) { WantsLayer = true };
        grund.Layer.BackgroundColor = Farbe(farben.Flaeche).CGColor;
        grund.Layer.CornerRadius = 12;
        grund.Layer.MasksToBounds = true;

        // Non-activating, at status-bar level and joining every Space and full-screen app, so it
        // stays in front without taking focus from the user's work.
        var schild = new NSPanel(CGRect.Empty,
            NSWindowStyle.Borderless | NSWindowStyle.NonactivatingPanel, NSBackingStore.Buffered, false)
        {
            Level = NSWindowLevel.StatusBar,
            CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces | NSWindowCollectionBehavior.FullScreenAuxiliary | NSWindowCollectionBehavior.Stationary,
            HidesOnDeactivate = false,                                                // bleibt sichtbar, auch wenn die App nicht aktiv ist
            ReleasedWhenClosed = false, HasShadow = true, BackgroundColor = NSColor.Clear, IsOpaque = false,
            ContentView = grund,
            Title = T("H.Schild.Sicher") + " – " + string.Join(", ", stand.Helfer.Select(h => h.Name)),
        };
        // Das Schild ist Pflichtanzeige: der Besitzer kann es nicht schließen,
        // nur das interne Schließen beim Neubau bleibt erlaubt.
        schild.WindowShouldClose = _ => _intern || _stand == null;

        var kopf = new NSView(new CGRect(0, 0, breit, 36)) { WantsLayer = true };
        kopf.Layer.BackgroundColor = Farbe(farben.Kopf).CGColor;
        grund.AddSubview(kopf);
        var marke = Programm.Markenbild("elvavik-logo");
        if (marke != null)
            grund.AddSubview(new NSImageView(new CGRect(14, 8, 126, 20)) { Image = marke, ImageScaling = NSImageScale.ProportionallyUpOrDown });
        // The drag strip covers the header except for the rightmost 44 points, where the shrink
        // toggle sits.
        grund.AddSubview(new Ziehleiste(new CGRect(0, 0, breit - 44, 36), schild, bildschirm) { ToolTip = T("H.Schild.Verschieben") });
        var umschalten = Knopf(klein ? "+" : "−", new CGRect(breit - 40, 4, 30, 28), NSColor.Clear, 16);
        umschalten.ToolTip = T(klein ? "H.Schild.Zurueck" : "H.Schild.Verkleinern");
        umschalten.Activated += (_, _) =>
        {
            // Ein Druck, den die Fernsitzung eingespeist hat, verkleinert das Schild nicht:
            // das geht nur vor Ort.
            using var ereignis = AppKit.NSApplication.SharedApplication.CurrentEvent?.GetCGEventObject();
            // Only shrinking is refused for remote input; expanding a shrunk panel is still
            // allowed from either side.
            if (!klein && ereignis?.GetLongValueField(CoreGraphics.CGEventField.EventSourceUserData) == Ferneingabe.Kennung)
            {
                umschalten.ToolTip = T("H.Schild.NurVorOrt");
                return;
            }
            // The toggle only changes Klein; Neu then rebuilds every panel, and this screen's
            // panel is built by BaueKlein.
            if (klein) Klein.Remove(bildschirm); else Klein.Add(bildschirm);
            Neu();
        };
        grund.AddSubview(umschalten);

        // The content view is flipped, so y grows downward; 45 starts the text just below the
        // 36-point header.
        double y = 45;
        if (!klein)
        {
            var punkt = new NSView(new CGRect(14, y + 4, 9, 9)) { WantsLayer = true };
            punkt.Layer.BackgroundColor = Farbe(farben.Gruen).CGColor; punkt.Layer.CornerRadius = 4.5f;
            grund.AddSubview(punkt);
            y += Absatz(T("H.Schild.Titel"), 30, y, breit - 44, 12, false, farben.Schrift) + 6;
        }
        var hinterm = y;   // das Schildbild steht beim Mehrfach-Helfer neben den Namen
        foreach (var h in stand.Helfer)
        {
            // Text width breit − 78 keeps names clear of the icon column that starts at breit −
            // 54.
            y += Absatz(h.Name, 14, y, breit - 78, klein ? 13 : 18, true, farben.Schrift);
            if (!klein)
                y += Absatz(h.Rueckruf ?? T("H.Schild.OhneRueckruf"), 14, y, breit - 78,
                    h.Rueckruf == null ? 12 : 18, h.Rueckruf != null, farben.Akzent);
            y += 4;
        }

        if (!klein)
        {
            y += Absatz(T("H.Schild.Warnung"), 14, y + 4, breit - 78, 12, false, farben.Schrift) + 4;
        }
        var bildgroesse = klein ? 24 : 40;
        // Makes the helper block at least as tall as the icon, so a single short name still leaves
        // room for it.
        y = Math.Max(y, hinterm + bildgroesse);
        // The icon is centred in the helper block. For example, with hinterm 80, y 170 and
        // bildgroesse 40, its top is 80 + (170 − 80 − 40) / 2 = 105.
        grund.AddSubview(new Schildbild(new CGRect(breit - 54, hinterm + Math.Max(0, (y - hinterm - bildgroesse) / 2),
            bildgroesse, bildgroesse), Farbe(farben.Gruen)));
        // The restart notice appears only with stand.Neustart, which is also the case in which
        // Baue ignores a shrunk state.
        if (stand.Neustart) y += Absatz(Hostsprache.Schutztext("neustart-hinweis"), 14, y + 6, breit - 28, 12, true, farben.Gefahr) + 6;
                // Shows the error from the last failed TrenneAsync until the session identifier
                // changes or another separation starts.
                if (_fehler != null) y += Absatz(_fehler, 14, y + 6, breit - 28, 12, false, farben.Gefahr) + 6;

        y += 9;
        var abwurf = Knopf(T("H.Schild.Beenden") + (_trennend ? " …" : ""),
            new CGRect(14, y, breit - 28, 36), Farbe(farben.Gefahr), 13);
        abwurf.Enabled = !_trennend;
        // Called with the default vomBesitzer true, marking this separation as requested by the
        // owner.
        abwurf.Activated += async (_, _) => await TrenneAsync();
        grund.AddSubview(abwurf);

        // 50 points below y hold the 36-point button plus a margin at the bottom.
        var hoehe = y + 50;
        grund.Frame = new CGRect(0, 0, breit, hoehe);
        var frame = schirm.VisibleFrame;
        // For a visible height of 600 and content 700 tall, hoehe becomes 576, the scroll area 516
        // and the button sits at 526.
        if (hoehe > frame.Height - 24)
        {
            // Nie höher als der Bildschirm: der Inhalt läuft dann in einer Scrollfläche,
            // der Abwurf bleibt fest am unteren Rand.
            hoehe = frame.Height - 24;
            abwurf.RemoveFromSuperview();
            abwurf.Frame = new CGRect(14, hoehe - 50, breit - 28, 36);
            var traeger = new Oberflaeche(new CGRect(0, 0, breit, hoehe)) { WantsLayer = true };
            traeger.Layer.BackgroundColor = Farbe(farben.Flaeche).CGColor;
            traeger.Layer.CornerRadius = 12;
            traeger.Layer.MasksToBounds = true;
            // The scroll area takes the top hoehe − 60 points of the flipped carrier; the button
            // keeps the strip below it.
            var lauf = new NSScrollView(new CGRect(0, 0, breit, hoehe - 60)) { DocumentView = grund, HasVerticalScroller = true, DrawsBackground = false };
            traeger.AddSubview(lauf);
            traeger.AddSubview(abwurf);
            schild.ContentView = traeger;
        }
        // Der Schild dort, wo der Besitzer ihn hingezogen hat; sonst unten rechts.
        Schildrechteck lage;
        // A remembered position is reused with the new size; otherwise the panel goes to the
        // bottom-right corner, since screen coordinates start at the bottom left.
        if (Positionen.TryGetValue(bildschirm, out var gespeichert))
            lage = new Schildrechteck(gespeichert.X, gespeichert.Y, breit, hoehe);
        else
            lage = new Schildrechteck(frame.Right - breit - 12, frame.Y + 12, breit, hoehe);
        // Placing it through SetzeLage keeps it within this screen and stores the position before
        // it is shown.
        SetzeLage(schild, bildschirm, lage);
        // Wird das Fenster verschoben, bleibt es auf seinem Bildschirm und die Lage wird gemerkt.
        schild.DidMove += (_, _) => SetzeLage(schild, bildschirm, Rechteck(schild.Frame));
        // OrderFrontRegardless brings the panel to the front even though the app is not active.
        schild.OrderFrontRegardless();
        return schild;

        // Beschriftet eine Zeile und gibt die nötige Höhe zurück: die des Zellenberechners,
        // mindestens das 1,4-Fache der Schriftgröße.
        double Absatz(string text, double x, double oben, double weite, double schrift, bool fett, string farbe)
        {
            var feld = NSTextField.CreateWrappingLabel(text);
            feld.Font = fett ? NSFont.BoldSystemFontOfSize((NFloat)schrift) : NSFont.SystemFontOfSize((NFloat)schrift);
            feld.TextColor = Farbe(farbe);
            feld.ToolTip = text;   // der ganze Text, wo die Zeile wegschneidet
            // The cell measures the wrapped text at the given width against a very tall bound; for
            // a 12-point font the height is at least 16.8.
            var hoehe = System.Math.Ceiling(feld.Cell?.CellSizeForBounds(
                new CGRect(0, 0, weite, 10000)).Height ?? schrift * 1.4);
            feld.Frame = new CGRect(x, oben, weite, System.Math.Max(hoehe, schrift * 1.4));
            grund.AddSubview(feld);
            return feld.Frame.Height;
        }
    }

    /// Eine Fläche, die schon beim ersten Klick wirkt und dann ihre Aktion ausführt.
    internal sealed class Klickflaeche : NSView
    {
        private Action _klick;
        public Klickflaeche(CGRect frame, Action klick) : base(frame) => _klick = klick;
        /// <summary>
        /// Lets the first click act even when the app is inactive, so one press is enough on the
        /// non-activating panel.
        /// </summary>
        public override bool AcceptsFirstMouse(NSEvent e) => true;
        public override void ResetCursorRects() => AddCursorRect(Bounds, NSCursor.PointingHandCursor);
        /// <summary>
        /// The action runs on mouse-up regardless of where the pointer is released.
        /// </summary>
        public override void MouseUp(NSEvent e) => _klick();
    }

    internal sealed class SchildVoll : NSView   // das gefüllte Schild mit Haken, geflippt wie der Client
    {
        private NSColor _gruen;
        public SchildVoll(CGRect frame, NSColor gruen) : base(frame) => _gruen = gruen;
        /// <summary>
        /// Flipping gives the 24-by-24 path a top-left origin; ScaleCTM stretches it to the bounds,
        /// for example by 20/24 for a 20-point view.
        /// </summary>
        public override bool IsFlipped => true;
        public override void DrawRect(CGRect dirtyRect)
        {
            var ctx = NSGraphicsContext.CurrentContext.CGContext;
            ctx.SaveState();
            ctx.ScaleCTM(Bounds.Width / 24, Bounds.Height / 24);
            using var p = new CGPath();
            p.MoveToPoint(12, 1.6f); p.AddLineToPoint(21, 4.8f); p.AddLineToPoint(21, 11);
            p.AddCurveToPoint(21, 16.4f, 17.2f, 20.7f, 12, 22.4f);
            p.AddCurveToPoint(6.8f, 20.7f, 3, 16.4f, 3, 11);
            p.AddLineToPoint(3, 4.8f); p.CloseSubpath();
            ctx.AddPath(p); ctx.SetFillColor(_gruen.CGColor); ctx.FillPath();
            ctx.MoveTo(7.6f, 11.9f); ctx.AddLineToPoint(10.7f, 15); ctx.AddLineToPoint(16.5f, 9.2f);
            ctx.SetStrokeColor(NSColor.White.CGColor); ctx.SetLineWidth(2.2f);
            ctx.SetLineCap(CGLineCap.Round); ctx.SetLineJoin(CGLineJoin.Round); ctx.StrokePath();
            ctx.RestoreState();
        }
    }

    internal sealed class Ziehleiste : NSView   // zieht das ganze Fenster mit und merkt sich den Platz
    {
        private AppKit.NSPanel _schild; private string _kennung;
        public Ziehleiste(CGRect frame, AppKit.NSPanel schild, string kennung) : base(frame) { _schild = schild; _kennung = kennung; }
        public override bool AcceptsFirstMouse(NSEvent e) => true;
        public override void ResetCursorRects() => AddCursorRect(Bounds, NSCursor.OpenHandCursor);
        private CGPoint _anfang; private Schildrechteck _lage; private bool _zieht;
        /// <summary>
        /// Start pointer and start frame are stored in screen coordinates so each drag step is
        /// computed from them.
        /// </summary>
        public override void MouseDown(NSEvent e) { _anfang = NSEvent.CurrentMouseLocation; _lage = Rechteck(_schild.Frame); _zieht = true; }
        public override void MouseDragged(NSEvent e)
        {   // die Mausdifferenz gegen den Anfang, nicht gegen die vorige Meldung: der Schild
            // läuft der Maus nicht hinterher
            if (!_zieht) return;
            var w = NSEvent.CurrentMouseLocation;
            // Pressed at (500, 300) on a frame at X 900, then dragged to (520, 290): the wished
            // frame moves to X 920 and 10 points lower.
            SetzeLage(_schild, _kennung, _lage with { X = _lage.X + w.X - _anfang.X, Y = _lage.Y + w.Y - _anfang.Y });
        }
        public override void MouseUp(NSEvent e) => _zieht = false;
    }

    internal sealed class Oberflaeche : NSView   // Flipped: Ursprung oben, wie der Client
    {
        public Oberflaeche(CGRect frame) : base(frame) { }
        /// <summary>
        /// The panels' content and the scroll document use this top-left origin, so layout y values
        /// count down from the top edge.
        /// </summary>
        public override bool IsFlipped => true;
    }

    /// Das Schild mit Haken als Umriss auf blassem Grün, geflippt wie der Client.
    internal sealed class Schildbild : NSView
    {
        private NSColor _gruen;
        public Schildbild(CGRect frame, NSColor gruen) : base(frame) => _gruen = gruen;
        public override bool IsFlipped => true;
        public override void DrawRect(CGRect dirtyRect)
        {
            var ctx = NSGraphicsContext.CurrentContext.CGContext;
            ctx.SaveState();
            ctx.ScaleCTM(Bounds.Width / 24, Bounds.Height / 24);
            using var p = new CGPath();
            p.MoveToPoint(12, 1.6f); p.AddLineToPoint(21, 4.8f); p.AddLineToPoint(21, 11);
            p.AddCurveToPoint(21, 16.4f, 17.2f, 20.7f, 12, 22.4f);
            p.AddCurveToPoint(6.8f, 20.7f, 3, 16.4f, 3, 11);
            p.AddLineToPoint(3, 4.8f); p.CloseSubpath();
            // The same path is filled at 12 percent opacity and then outlined at full colour; the
            // check mark reuses that stroke colour.
            ctx.AddPath(p); ctx.SetFillColor(_gruen.ColorWithAlphaComponent(0.12f).CGColor); ctx.FillPath();
            ctx.AddPath(p); ctx.SetStrokeColor(_gruen.CGColor); ctx.SetLineWidth(1); ctx.StrokePath();
            ctx.MoveTo(7.6f, 11.9f); ctx.AddLineToPoint(10.7f, 15); ctx.AddLineToPoint(16.5f, 9.2f);
            ctx.SetLineWidth(1.4f); ctx.SetLineCap(CGLineCap.Round); ctx.StrokePath();
            ctx.RestoreState();
        }
    }

    /// Das verkleinerte Schild: Marke und Schild auf einem abgerundeten Fleck;
    /// ein Druck darauf bringt das volle Schild zurück.
    private static NSPanel BaueKlein(NSScreen schirm, string bildschirm, Schildgestaltung.Palette farben, Schildstand stand)
    {
        // A corner radius of half the 34-point height rounds the ends into a pill.
        var grund = new Oberflaeche(new CGRect(0, 0, 132, 34)) { WantsLayer = true };
        grund.Layer.BackgroundColor = Farbe(farben.Kopf).CGColor;
        grund.Layer.CornerRadius = 17; grund.Layer.MasksToBounds = true;
        var schild = new NSPanel(CGRect.Empty,
            NSWindowStyle.Borderless | NSWindowStyle.NonactivatingPanel, NSBackingStore.Buffered, false)
        {
            Level = NSWindowLevel.StatusBar,
            CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces | NSWindowCollectionBehavior.FullScreenAuxiliary | NSWindowCollectionBehavior.Stationary,
            HidesOnDeactivate = false, ReleasedWhenClosed = false, HasShadow = true,
            BackgroundColor = NSColor.Clear, IsOpaque = false, ContentView = grund,
            Title = T("H.Schild.Sicher") + " – " + string.Join(", ", stand.Helfer.Select(h => h.Name)),
        };
        // Like the full panel, it closes only during a rebuild or once no session is shown.
        schild.WindowShouldClose = _ => _intern || _stand == null;   // auch das kleine Schild ist Pflichtanzeige
        grund.AddSubview(new SchildVoll(new CGRect(10, 7, 20, 20), Farbe(farben.Gruen)));
        var marke = NSTextField.CreateLabel("elvavik");
        marke.Font = NSFont.BoldSystemFontOfSize(13); marke.TextColor = NSColor.White;
        marke.Frame = new CGRect(37, 8, 87, 18);
        grund.AddSubview(marke);
        // Die ganze Fläche führt zurück.
        grund.AddSubview(new Klickflaeche(new CGRect(0, 0, 132, 34), () =>
        {
            // Tapping the shrunk panel removes its screen from Klein and rebuilds all panels in
            // full form.
            Klein.Remove(bildschirm); Neu();
        }) { ToolTip = T("H.Schild.Zurueck") });
        var frame = schirm.VisibleFrame;
        // The shrunk panel always sits 8 points from the bottom-right corner; it neither reads nor
        // stores Positionen.
        var lage = DesktopSchildlage.Begrenze(new Schildrechteck(frame.Right - 132 - 8, frame.Y + 8, 132, 34), Rechteck(frame));
        schild.SetFrame(new CGRect(lage.X, lage.Y, lage.Breite, lage.Hoehe), true);
        schild.OrderFrontRegardless();
        return schild;
    }

    private static NSButton Knopf(string text, CGRect frame, NSColor hintergrund, double groesse)
    {
        var knopf = new NSButton(frame) { Bordered = false };
        knopf.WantsLayer = true; knopf.Title = text;
        // The title colour and font come from AttributedTitle, so the plain Title set above is
        // replaced by the white bold version.
        knopf.Layer.BackgroundColor = hintergrund.CGColor; knopf.Layer.CornerRadius = 6;
        knopf.AttributedTitle = new NSAttributedString(text, new NSStringAttributes
        { ForegroundColor = NSColor.White, Font = NSFont.BoldSystemFontOfSize((NFloat)groesse) });
        return knopf;
    }

    /// <summary>
    /// Skips the first character and reads three two-digit hex pairs, so "#1A2B3C" gives red 26,
    /// green 43, blue 60.
    /// </summary>
    private static NSColor Farbe(string hex) => NSColor.FromRgb(
        Convert.ToByte(hex.Substring(1, 2), 16), Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16));

    private static NSScreen[] Bildschirme()
    {
        var s = NSScreen.Screens;
        // Falls back to the main screen when the list is empty, and to an empty array when there
        // is no main screen either.
        return s.Length == 0 ? (NSScreen.MainScreen is { } m ? new[] { m } : Array.Empty<NSScreen>()) : s;
    }

    private static string Kennung(NSScreen screen) =>
        screen.DeviceDescription["NSScreenNumber"]?.ToString() ?? screen.Frame.ToString();

    private static Schildrechteck Rechteck(CGRect r) => new(r.X, r.Y, r.Width, r.Height);

    /// Begrenzt den Schild auf seinen Bildschirm, merkt sich die Lage und
    /// setzt das Fenster dorthin.
    private static void SetzeLage(AppKit.NSPanel schild, string kennung, Schildrechteck wunsch)
    {
        // If the screen has disappeared, the panel is neither moved nor remembered.
        var schirm = Bildschirme().FirstOrDefault(s => Kennung(s) == kennung);
        if (schirm == null) return;
        var lage = DesktopSchildlage.Begrenze(wunsch, Rechteck(schirm.VisibleFrame));
        // At 32 entries a new screen displaces whichever key the dictionary enumerates first.
        if (Positionen.Count >= 32 && !Positionen.ContainsKey(kennung)) Positionen.Remove(Positionen.Keys.First());
        Positionen[kennung] = lage;
        var frame = new CGRect(lage.X, lage.Y, lage.Breite, lage.Hoehe);
        // The frame is set only when it differs, so the DidMove this triggers does not set the
        // same frame again.
        if (schild.Frame != frame) schild.SetFrame(frame, true);
    }
}
