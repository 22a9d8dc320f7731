/*
 * Runs a macOS guard for an active remote session. Event monitors watch local clicks and keys, and
 * a 0.4 s poll reports window titles recognised as bank windows to the service's guard state.
 * While that state is locked, a modal panel asks the local user to press and hold a confirm
 * button. A 50 ms tick checks that the hold is still physically held and passes its token to the
 * guard, closing the panel once the guard accepts. All static state is shared between the timers,
 * the event monitors and the panel callbacks.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Host.Windows;
using ObjCRuntime;
using ScreenCaptureKit;
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

internal static class SchutzengelMac
{
    private static Vermittlungsdienst? _dienst;
    private static NSTimer? _takt;
    private static NSTimer? _halteTakt;
    private static NSObject? _global;
    private static NSObject? _lokal;
    private static NSPanel? _frage;
    private static Halteknopf? _ja;
    private static DesktopSchutzstand? _angezeigt;
    /// <summary>
    /// Token of the hold in progress; null means no hold, and every release path sets it back to
    /// null.
    /// </summary>
    private static string? _halten;
    /// <summary>
    /// Guards against overlapping polls, because a poll awaits ScreenCaptureKit and can outlast the
    /// 0.4 s timer interval.
    /// </summary>
    private static bool _poll;
    /// <summary>
    /// Set only while Schliesse closes the panel, so WindowShouldClose can tell a programmatic
    /// close from the user's close button.
    /// </summary>
    private static bool _intern;
    private static bool _tastatur;
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGEventSourceKeyState(int state, ushort key);
    private static string T(string key) => Hostsprache.Text(key);
    public static void Starte(Vermittlungsdienst dienst)
    {
        _dienst = dienst;
        // Each NSEventType value is a bit position in the mask, so this ORs together left mouse
        // up, key down and key up.
        const ulong maske = (1UL << (int)NSEventType.LeftMouseUp) | (1UL << (int)NSEventType.KeyDown) | (1UL << (int)NSEventType.KeyUp);
        _global = NSEvent.AddGlobalMonitorForEventsMatchingMask((NSEventMask)maske, Taste);
        _lokal = NSEvent.AddLocalMonitorForEventsMatchingMask((NSEventMask)maske, e => { Taste(e); return e; });
        // Both timers go into the Common run loop mode, so they keep firing during menu or scroll
        // tracking on the main run loop.
        _takt = NSTimer.CreateRepeatingTimer(0.4, _ => PruefeAsync());
        _halteTakt = NSTimer.CreateRepeatingTimer(0.05, _ => Halte());
        NSRunLoop.Main.AddTimer(_takt, NSRunLoopMode.Common);
        NSRunLoop.Main.AddTimer(_halteTakt, NSRunLoopMode.Common);
    }
    /// <summary>
    /// Treats an event as local only when its CG source user data differs from Ferneingabe.Kennung,
    /// so injected remote input can neither trigger Escape nor start a hold.
    /// </summary>
    private static bool Lokal(NSEvent e)
    {
        using var cg = e.GetCGEventObject();
        return cg is not null && cg.GetLongValueField(CGEventField.EventSourceUserData) != Ferneingabe.Kennung;
    }
    private static void Taste(NSEvent e)
    {
        if (_dienst is not { HatSitzung: true } || !Lokal(e)) return;
        // Any local left mouse release anywhere ends a running hold.
        if (e.Type == NSEventType.LeftMouseUp) { _halten = null; return; }
        // Key code 53 is Escape; auto-repeats are ignored, and the guard decides from each press
        // and release whether all connections are dropped.
        if (e.KeyCode == 53 && !e.IsARepeat && _dienst.Schutz.Esc(e.Type == NSEventType.KeyDown, true)) _dienst.TrenneAlleAsync(trenneSessions: true, pruefeAbbauverweigerung: true);
        // Key code 49 is Space; in the panel a Space press starts a keyboard hold only while the
        // confirm button has focus, and its release ends the hold.
        if (ReferenceEquals(e.Window, _frage) && e.KeyCode == 49)
        {
            if (e.Type == NSEventType.KeyUp) { _halten = null; return; }
            if (!e.IsARepeat && ReferenceEquals(_frage?.FirstResponder, _ja)) Beginne(e, true);
        }
    }
    private static async Task PruefeAsync()
    {
        if (_dienst is null || _poll) return;
        _poll = true;
        // The identifier is read before the await, so the finding is filed under the state that
        // was current when the scan began.
        var kennung = _dienst.Schutz.Stand.Kennung;
        try
        {
            // Returning early still runs the finally block, so the flag is cleared and the panel
            // is refreshed.
            if (kennung.Length == 0) return;
            using var inhalt = await SCShareableContent.GetShareableContentAsync(false, true);
            // Takes at most 129 matching windows; a title-less window is tested as an empty title.
            var bankfenster = inhalt.Windows.Where(w => BankfensterErkennung.IstBanktitel(w.Title ?? "")).Take(129).Select(w => BankfensterErkennung.Kennung(w.WindowId.ToString(), w.Title ?? "")).ToArray();
            _dienst.Schutz.Befund(kennung, bankfenster, complete: true, eventtap: _global is not null && _lokal is not null && Eingabe.Erlaubt(), "bankfenster");
        }
        catch (Exception) { _dienst.Schutz.Befund(kennung, Array.Empty<string>(), complete: false, eventtap: false, "bankfenster"); }
        finally { _poll = false; NSApplication.SharedApplication.BeginInvokeOnMainThread(AktualisiereFenster); }
    }
    private static void AktualisiereFenster()
    {
        if (_dienst is null) return;
        var s = _dienst.Schutz.Stand;
        if (s.Kennung.Length == 0 || !s.Gesperrt) { Schliesse(); return; }
        // Rebuilds only when the guard state differs from the one the panel was built for, or the
        // panel is no longer visible.
        if (_angezeigt == s && _frage?.IsVisible == true) return;
        Schliesse();
        _angezeigt = s;
        try
        {
            var grund = new Flaeche(new CGRect(0, 0, 460, 300)); double y = 20;
            void Zeile(string text, double groesse)
            {
                var feld = NSTextField.CreateWrappingLabel(text);
                feld.Font = NSFont.SystemFontOfSize((NFloat)groesse);
                // Measures the wrapped label at the 420-point width; a row is at least 1.5 times
                // the font size, e.g. 31.5 points for a 21-point title.
                var messung = feld.Cell?.CellSizeForBounds(new CGRect(0, 0, 420, 3000)).Height ?? 60;
                var hoch = Math.Max(groesse * 1.5, messung);
                feld.Frame = new CGRect(20, y, 420, hoch);
                grund.AddSubview(feld); y += hoch + 14;
            }
            var namen = string.Join(", ", _dienst.AktuellerSchildstand?.Helfer.Select(h => h.Name).Take(4) ?? Enumerable.Empty<string>());
            Zeile(Hostsprache.Text("H.Schutz.Frage", namen), 21);
            Zeile(T(s.Bereit ? "H.Schutz.Info" : "H.Schutz.ErkennungFehlt"), 14);
            if (!s.EscBereit) Zeile(T("H.Schutz.EscFehlt"), 13);
            _ja = new Halteknopf(new CGRect(20, y, 420, 44)) { Title = T("H.Schutz.Ja"), Enabled = s.Bereit };
            grund.AddSubview(_ja); y += 54;
            var nein = new NSButton(new CGRect(20, y, 420, 44)) { Title = T("H.Schild.Beenden"), BezelStyle = NSBezelStyle.Rounded };
            nein.Activated += (_, _) => _dienst?.TrenneAlleAsync(trenneSessions: true, pruefeAbbauverweigerung: true);
            grund.AddSubview(nein); y += 54;
            var alarmdienst = _dienst; var alarmkennung = alarmdienst.AktuellerSchildstand?.Kennung; var familie = new NSButton(new CGRect(20, y, 420, 44)) { Title = DesktopSchutzengeltexte.T("senden"), BezelStyle = NSBezelStyle.Rounded }; grund.AddSubview(familie); y += 54; var rueck = NSTextField.CreateWrappingLabel(""); rueck.Frame = new CGRect(20, y, 420, 80); grund.AddSubview(rueck); y += 94;
            // The alarm callback captures the service and identifier from when the panel was
            // built, and writes its result only if that same panel and state are still shown.
            familie.Activated += async (_, _) => { var ausloeser = _frage; familie.Enabled = false; var ergebnis = alarmkennung is null ? "fehler" : await alarmdienst.AlarmiereSchutzengelAsync(alarmkennung); NSApplication.SharedApplication.BeginInvokeOnMainThread(() => { if (_angezeigt != s || _frage is null || !ReferenceEquals(_frage, ausloeser)) return; rueck.StringValue = DesktopSchutzengeltexte.T(ergebnis); familie.Enabled = true; }); };
            grund.Frame = new CGRect(0, 0, 460, y);
            // Caps the panel at the visible screen height minus 80, using 768 when there is no
            // main screen; taller content scrolls.
            var hoehe = Math.Min(y, (double)(NSScreen.MainScreen?.VisibleFrame.Height ?? 768) - 80);
            var rollbereich = new NSScrollView(new CGRect(0, 0, 460, hoehe)) { DocumentView = grund, HasVerticalScroller = true };
            _frage = new NSPanel(new CGRect(0, 0, 460, hoehe), NSWindowStyle.Titled | NSWindowStyle.Closable, NSBackingStore.Buffered, false)
            {
                Title = T("H.Schutz.Titel"), ContentView = rollbereich, Level = NSWindowLevel.ModalPanel, HidesOnDeactivate = false,
                ReleasedWhenClosed = false,
                CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces | NSWindowCollectionBehavior.FullScreenAuxiliary
            };
            // Closing by the user refuses the close and drops all connections instead; only
            // Schliesse, through _intern, can really close the panel.
            _frage.WindowShouldClose = fenster => { if (_intern) return true; _dienst.TrenneAlleAsync(trenneSessions: true, pruefeAbbauverweigerung: true); return false; };
            _frage.DidResignKey += (_, _) => _halten = null;
            _frage.Center(); _frage.MakeKeyAndOrderFront(null); NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        }
        catch (Exception) { _dienst.TrenneAlleAsync(trenneSessions: true, pruefeAbbauverweigerung: false); }
    }
    private static void Beginne(NSEvent e, bool tastatur)
    {
        if (!Lokal(e) || _angezeigt?.Bereit != true || _ja?.Enabled != true) return;
        _tastatur = tastatur;
        // Each hold gets a fresh random token.
        _halten = Guid.NewGuid().ToString("N");
        _frage?.MakeFirstResponder(_ja);
    }
    private static void Halte()
    {
        if (_dienst is null) return;
        _dienst.Schutz.PruefeFrische();
        var stand = _dienst.Schutz.Stand;
        // Refreshes the panel when a shown panel's state has changed or a lock has just appeared.
        if (_angezeigt is not null || stand.Gesperrt) { if (stand != _angezeigt) AktualisiereFenster(); }
        var angezeigt = _angezeigt;
        if (angezeigt is null) return;
        // A keyboard hold is checked against the live hardware state of Space (key code 49, state 1:
        // the HID system, without posted events) on every 50 ms tick, so a missed KeyUp cannot
        // leave the hold running.
        if (_tastatur && !CGEventSourceKeyState(1, 49)) _halten = null;
        // A mouse hold needs the left button down (bit 0) and the cursor inside the button's
        // rectangle in screen coordinates; any hold also needs the panel to stay the key window.
        if (_frage?.IsKeyWindow != true || _ja is null || !_tastatur && ((NSEvent.CurrentPressedMouseButtons & 1) == 0 || !_frage.ConvertRectToScreen(_ja.ConvertRectToView(_ja.Bounds, null)).Contains(NSEvent.CurrentMouseLocation))) _halten = null;
        if (_dienst.Schutz.Halten(angezeigt.Kennung, angezeigt.Revision, _halten, true, long.MaxValue))
        {
            Schliesse();
            return;
        }
        // If the guard did not accept the hold, a changed state still rebuilds the panel.
        if (_dienst.Schutz.Stand != angezeigt) AktualisiereFenster();
    }
    private static void Schliesse()
    {
        _halten = null; _angezeigt = null; _intern = true;
        try { _frage?.Close(); _frage?.Dispose(); _frage = null; _ja = null; } finally { _intern = false; }
    }
    internal sealed class Flaeche : NSView
    {
        public Flaeche(CGRect r) : base(r) { }
        /// <summary>
        /// Flipped coordinates let the rows be laid out top-down with y growing downward.
        /// </summary>
        public override bool IsFlipped => true;
    }
    internal sealed class Halteknopf : NSButton
    {
        public Halteknopf(CGRect r) : base(r) { }
        /// <summary>
        /// Mouse down starts a hold without calling the base class, so the hold is tracked by Halte
        /// rather than by a normal button click.
        /// </summary>
        public override void MouseDown(NSEvent e) => Beginne(e, false);
        public override void MouseUp(NSEvent e) => _halten = null;
    }
}
