// Stand-in for the display, mouse and keyboard (devices): windows and menus are printed as text on
// standard output, and lines on standard input act on the main thread.
using System.Text;
using CoreGraphics;
using Foundation;
using ScreenCaptureKit;

namespace AppKit
{
    internal static partial class Bildschirm
    {
        static readonly HashSet<NSWindow> Geaenderte = [];

        /// <summary>Something in a window changed: once the main queue gets to it, the window is printed again if visible.</summary>
        internal static void Geaendert(NSWindow? fenster)
        {
            if (fenster is null) return;
            lock (Schloss) if (!Geaenderte.Add(fenster) || Geaenderte.Count > 1) return;
            NSApplication.Hauptschleife.Add(() =>
            {
                NSWindow[] alle;
                lock (Schloss) { alle = [.. Geaenderte]; Geaenderte.Clear(); }
                foreach (var f in alle.Where(f => f.IsVisible)) Zeige(f);
            });
        }

        internal static void Zeige(NSWindow fenster)
        {
            lock (Schloss) Geaenderte.Remove(fenster);
            var text = new StringBuilder($"=== Fenster: {fenster.Title} ===\n");
            Zeichne(fenster.ContentView, text, "  ");
            Schreibe(text.Append("===").ToString());
        }

        static void Zeichne(NSView? ansicht, StringBuilder text, string rand)
        {
            switch (ansicht)
            {
                case null: return;
                case NSButton { Art: 1 } k: text.Append($"{rand}[{(k.State == NSCellStateValue.On ? "x" : " ")}] {k.Title}{Aus(k)}\n"); return;
                case NSButton { Art: 2 } k: text.Append($"{rand}({(k.State == NSCellStateValue.On ? "•" : " ")}) {k.Title}{Aus(k)}\n"); return;
                case NSButton k when k.Title.Length > 0 || k.AttributedTitle is not null:
                    text.Append($"{rand}[{(k.Title.Length > 0 ? k.Title : k.AttributedTitle!.Value)}]{Aus(k)}\n"); return;
                case NSTextField { Bearbeitbar: true } f: text.Append($"{rand}«{f.PlaceholderString}: {f.StringValue}»{Aus(f)}\n"); return;
                case NSTextField f when !string.IsNullOrEmpty(f.StringValue): text.Append($"{rand}{f.StringValue.TrimEnd().Replace("\n", "\n" + rand)}\n"); return;
                case NSImageView { Image: { } bild }: text.Append($"{rand}[Bild {bild.Size.Width}×{bild.Size.Height}]\n"); return;
                case { ToolTip: { Length: > 0 } tipp } when Klickbar(ansicht): text.Append($"{rand}<{tipp}>\n"); break;
                case NSTextView t when t.TextStorage.Value.Length > 0: text.Append($"{rand}{t.TextStorage.Value.TrimEnd().Replace("\n", "\n" + rand)}\n"); return;
            }
            foreach (var unter in ansicht.Subviews) Zeichne(unter, text, rand);
        }

        /// <summary>A plain view that handles mouse-up itself is a place to click, named by its tooltip.</summary>
        internal static bool Klickbar(NSView ansicht)
            => ansicht is not NSControl && ansicht.GetType().GetMethod(nameof(NSResponder.MouseUp))!.DeclaringType != typeof(NSResponder);

        static string Aus(NSControl c) => c.Enabled ? "" : " (gesperrt)";

        internal static void ZeigeMenue(string name, NSMenu? menue)
        {
            var text = new StringBuilder($"--- {name} ---\n");
            Menue(menue, text, "  ");
            Schreibe(text.Append("---").ToString());
        }

        static void Menue(NSMenu? menue, StringBuilder text, string rand)
        {
            foreach (var p in menue?.Items ?? [])
            {
                if (p.Trenner) { text.Append(rand + "----\n"); continue; }
                var haken = p.State == NSCellStateValue.On ? "✓ " : "";
                text.Append(rand + haken + (p.Enabled ? p.Title : $"({p.Title})") + (p.Submenu is null ? "" : " ▸") + "\n");
                Menue(p.Submenu, text, rand + "    ");
            }
        }

        internal static NSWindow[] Sichtbare()
        {
            lock (NSWindow.Alle) return NSWindow.Alle.Where(f => f.IsVisible).Reverse().OrderByDescending(f => f.IsKeyWindow).ToArray();
        }
    }

    /// <summary>
    /// The input lines: zeige, klick TITEL, tippe PLATZHALTER=TEXT, taste esc, halte TITEL SEKUNDEN,
    /// fenster TITEL, fenster-zu TITEL, ablage TEXT.
    /// </summary>
    internal static class Eingabezeilen
    {
        static int _gestartet;
        static uint _fensternummer = 100;

        internal static void Starte()
        {
            if (Interlocked.Exchange(ref _gestartet, 1) != 0) return;
            new Thread(() =>
            {
                string? zeile;
                while ((zeile = Console.ReadLine()) is not null)
                {
                    var z = zeile;
                    NSApplication.Hauptschleife.Add(() => Verarbeite(z.Trim()));
                }
            }) { IsBackground = true, Name = "Eingabezeilen" }.Start();
        }

        internal static void Verarbeite(string zeile)
        {
            var teile = zeile.Split(' ', 2);
            var rest = teile.Length > 1 ? teile[1] : "";
            switch (teile[0])
            {
                case "": return;
                case "zeige":
                    foreach (var f in Bildschirm.Sichtbare()) Bildschirm.Zeige(f);
                    Bildschirm.ZeigeMenue("Statusmenü", NSStatusBar.Symbol?.Menu);
                    Bildschirm.ZeigeMenue("App-Menü", NSApplication.SharedApplication.MainMenu);
                    return;
                case "klick":
                    if (!Klicke(rest)) Bildschirm.Schreibe($"Nichts zu klicken: {rest}");
                    return;
                case "tippe" when rest.Split('=', 2) is [var platzhalter, var text]:
                    if (Finde<NSTextField>(f => f.Bearbeitbar && f.Enabled && f.PlaceholderString == platzhalter) is { } feld) feld.StringValue = text;
                    else Bildschirm.Schreibe($"Kein Feld: {platzhalter}");
                    return;
                case "taste" when rest == "esc":
                    foreach (var art in new[] { NSEventType.KeyDown, NSEventType.KeyUp })
                    {
                        var e = new NSEvent { Type = art, KeyCode = 53, CharactersIgnoringModifiers = "\u001B", Window = NSWindow.Schluesselfenster };
                        Sende(e, () => { if (art == NSEventType.KeyDown) e.Window?.KeyDown(e); else e.Window?.KeyUp(e); });
                    }
                    return;
                case "halte" when rest.LastIndexOf(' ') is var i and > 0 && double.TryParse(rest[(i + 1)..], System.Globalization.CultureInfo.InvariantCulture, out var sekunden):
                    Halte(rest[..i], sekunden);
                    return;
                case "fenster":
                    lock (SCShareableContent.Fremdfenster) SCShareableContent.Fremdfenster.Add(new SCWindow(++_fensternummer, rest));
                    Bildschirm.Schreibe($"Fremdes Fenster offen: {rest}");
                    return;
                case "fenster-zu":
                    lock (SCShareableContent.Fremdfenster) SCShareableContent.Fremdfenster.RemoveAll(w => w.Title == rest);
                    Bildschirm.Schreibe($"Fremdes Fenster zu: {rest}");
                    return;
                case "ablage":
                    NSPasteboard.GeneralPasteboard.ClearContents();
                    NSPasteboard.GeneralPasteboard.SetStringForType(rest, NSPasteboard.NSPasteboardTypeString);
                    return;
                default:
                    Bildschirm.Schreibe($"Unbekannte Eingabe: {zeile}");
                    return;
            }
        }

        /// <summary>
        /// A posted event is printed in one line (kind, point or key, the button it hit, its source tag) and
        /// reaches the app's monitors: keys then go to the key window; a left button goes to the enabled
        /// button under its point in the topmost visible window there.
        /// </summary>
        internal static void Liefere(CGEvent cg)
        {
            // Only key and left-button events reach the app. Scroll-wheel and all other posted
            // events are only printed, whereas macOS would deliver them.
            var art = cg.Art switch
            {
                CGEventType.KeyDown => NSEventType.KeyDown, CGEventType.KeyUp => NSEventType.KeyUp,
                CGEventType.LeftMouseDown => NSEventType.LeftMouseDown, CGEventType.LeftMouseUp => NSEventType.LeftMouseUp,
                _ => (NSEventType?)null,
            };
            NSButton? knopf = null;
            if (art is NSEventType.LeftMouseDown or NSEventType.LeftMouseUp)
            {
                // AppKit's screen points have their origin at the bottom left of the main screen.
                var ort = new CGPoint(cg.Ort.X, (NSScreen.MainScreen?.Frame.Height ?? 1080) - cg.Ort.Y);
                NSWindow[] fenster;
                lock (NSWindow.Alle) fenster = [.. NSWindow.Alle.Where(f => f.IsVisible).Reverse().OrderByDescending(f => f.Level)];
                if (fenster.FirstOrDefault(f => f.Frame.Contains(ort)) is { } oben)
                    knopf = Suche<NSButton>(oben.ContentView, k => k.Enabled && oben.ConvertRectToScreen(k.ConvertRectToView(k.Bounds, null)).Contains(ort));
            }
            var was = cg.Art switch
            {
                CGEventType.KeyDown or CGEventType.KeyUp => $"Taste {cg.Taste}" + (cg.Zeichen is { } z ? $" \"{z}\"" : ""),
                CGEventType.ScrollWheel => $"Rad {string.Join(",", cg.Rad)}",
                _ => $"bei {cg.Ort.X},{cg.Ort.Y}" + (knopf is null ? "" : $" auf [{knopf.Title}]"),
            };
            Bildschirm.Schreibe($"Gepostet: {cg.Art} {was}, Quelle {cg.GetLongValueField(CGEventField.EventSourceUserData)}");
            if (art is not { } typ) return;
            var e = new NSEvent { Type = typ, KeyCode = cg.Taste, CharactersIgnoringModifiers = cg.Zeichen, Gepostet = cg,
                Window = knopf?.Window ?? (typ is NSEventType.KeyDown or NSEventType.KeyUp ? NSWindow.Schluesselfenster : null) };
            Sende(e, () =>
            {
                if (typ == NSEventType.KeyDown) e.Window?.KeyDown(e);
                else if (typ == NSEventType.KeyUp) e.Window?.KeyUp(e);
                else if (typ == NSEventType.LeftMouseDown) knopf?.MouseDown(e);
                else knopf?.MouseUp(e);
            });
        }

        /// <summary>A running alert first, then the windows front to back, then the status menu, then the app menu.</summary>
        static bool Klicke(string titel)
        {
            if (NSAlert.Laufend?.Klicke(titel) == true) return true;
            if (Finde<NSButton>(k => k.Enabled && k.Title == titel) is { } knopf)
            {
                knopf.Window?.MakeKeyWindow();
                // A click runs PerformClick with only a mouse-up as the current event, so no
                // mouse-down reaches the button on this path.
                Ereignis(new NSEvent { Type = NSEventType.LeftMouseUp, Window = knopf.Window }, () => knopf.PerformClick(knopf));
                return true;
            }
            if (Finde<NSView>(v => v.ToolTip == titel && Bildschirm.Klickbar(v)) is { } flaeche)
            {
                var e = new NSEvent { Type = NSEventType.LeftMouseDown, Window = flaeche.Window };
                Ereignis(e, () => flaeche.MouseDown(e));
                var hoch = new NSEvent { Type = NSEventType.LeftMouseUp, Window = flaeche.Window };
                Ereignis(hoch, () => flaeche.MouseUp(hoch));
                return true;
            }
            var punkt = Punkt(NSStatusBar.Symbol?.Menu, titel) ?? Punkt(NSApplication.SharedApplication.MainMenu, titel);
            punkt?.Ausloesen();
            return punkt is not null;
        }

        static NSMenuItem? Punkt(NSMenu? menue, string titel)
            => menue?.Items.Select(p => p.Enabled && p.Title == titel && p.Submenu is null ? p : Punkt(p.Submenu, titel)).FirstOrDefault(p => p is not null);

        static T? Finde<T>(Func<T, bool> passt) where T : NSView
            => Bildschirm.Sichtbare().Select(f => Suche(f.ContentView, passt)).FirstOrDefault(v => v is not null);

        static T? Suche<T>(NSView? ansicht, Func<T, bool> passt) where T : NSView
            => ansicht is T t && passt(t) ? t : ansicht?.Subviews.Select(u => Suche(u, passt)).FirstOrDefault(v => v is not null);

        /// <summary>A local event: the app's monitors see it, then the view or window it is for.</summary>
        static void Sende(NSEvent e, Action ziel)
        {
            (NSEventMask Maske, Func<NSEvent, NSEvent?> Aktion)[] monitore;
            lock (NSEvent.Lokal) monitore = [.. NSEvent.Lokal];
            var bit = (NSEventMask)(1UL << (int)e.Type);
            foreach (var (maske, aktion) in monitore)
                if ((maske & bit) != 0 && aktion(e) is null) return;
            Ereignis(e, ziel);
        }

        static void Ereignis(NSEvent e, Action ziel)
        {
            NSApplication.SharedApplication.CurrentEvent = e;
            try { ziel(); } finally { NSApplication.SharedApplication.CurrentEvent = null; }
        }

        /// <summary>Mouse down on the button with the pointer kept at its centre, mouse up after the seconds.</summary>
        static void Halte(string titel, double sekunden)
        {
            if (Finde<NSButton>(k => k.Enabled && k.Title == titel) is not { Window: { } fenster } knopf)
            {
                Bildschirm.Schreibe($"Nichts zu halten: {titel}");
                return;
            }
            fenster.MakeKeyWindow();
            var ort = fenster.ConvertRectToScreen(knopf.ConvertRectToView(knopf.Bounds, null));
            NSEvent.CurrentMouseLocation = new CGPoint(ort.X + ort.Width / 2, ort.Y + ort.Height / 2);
            NSEvent.CurrentPressedMouseButtons = 1;
            Sende(new NSEvent { Type = NSEventType.LeftMouseDown, Window = fenster }, () => knopf.MouseDown(NSApplication.SharedApplication.CurrentEvent!));
            NSTimer.CreateScheduledTimer(sekunden, _ =>
            {
                NSEvent.CurrentPressedMouseButtons = 0;
                Sende(new NSEvent { Type = NSEventType.LeftMouseUp, Window = fenster }, () => knopf.MouseUp(NSApplication.SharedApplication.CurrentEvent!));
            });
        }
    }
}
