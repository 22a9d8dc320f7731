/*
 * Builds sample host state and runs a queued chain of steps, each fired by a one-shot timer, that
 * opens host windows, saves them as PNG images to a target folder and checks that the large QR
 * window closes on focus loss, button click, Escape and app deactivation. Starte fills the static
 * queue Schritte and schedules the first tick. Weiter then runs one step per tick, so each step
 * sees the windows the previous step left behind. Capture and check failures are written to
 * fehler.txt instead of stopping the chain, and the last step terminates the application.
 */
using AppKit;
using Foundation;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Erzeugt Bilder des Mac-Hosts mit Beispieldaten: das Kennungsfenster (ohne
/// und mit Erlaubnissen), die Schutzengel-Seite und das Einstellungsfenster, je
/// Reiter. Dazu wird geprüft, ob sich das große QR-Fenster wieder schließt.
/// </summary>
internal static class Selbstbild
{
    /// <summary>
    /// Set to true when Starte begins and never reset within this class.
    /// </summary>
    internal static bool Aktiv { get; private set; }

    /// <summary>
    /// Schreibt je Fensterzustand ein Bild nach <paramref name="ordner"/> und
    /// beendet das Programm danach wieder. Die Schritte laufen nacheinander,
    /// jeweils über einen Zeitgeber angestoßen.
    /// </summary>
    internal static void Starte(string ordner, string sprache)
    {
        Aktiv = true;
        // The full path is kept in _ordner because every later step and Speichere build their file
        // paths from it.
        _ordner = System.IO.Path.GetFullPath(ordner);
        System.IO.Directory.CreateDirectory(_ordner);

        // A regular activation policy lets the app be activated, so its windows can become key for
        // the focus checks below.
        NSApplication.SharedApplication.ActivationPolicy =
            NSApplicationActivationPolicy.Regular;
        Hostsprache.Bestimme(sprache);

        var datenordner = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "elvavik-selbstbild");
        System.IO.Directory.CreateDirectory(datenordner);
        // The fixed id file is written into the temporary data folder before
        // DeviceIdentity.LoadOrCreate reads that folder.
        System.IO.File.WriteAllText(
            System.IO.Path.Combine(datenordner, "geraete-id.txt"),
            "5e1b5b11-d000-4000-8000-000000000042");

        var identitaet = DeviceIdentity.LoadOrCreate(datenordner);
        var stand = new DesktopUiStand(
            new[] { new Menuepunkt
            {
                Id = "fassung",
                Beschriftung = "elvavik Host " +
                    (typeof(Selbstbild).Assembly.GetName().Version?.ToString(3) ?? "?"),
                Infozeile = true
            } },
            new DesktopEinstellungsstand(false, true, false, "hell", null, true),
            Array.Empty<DesktopPinAnzeige>(), null, null, datenordner);
        // The empty callback is passed as the menu's action. The menu is assigned to
        // Programm.Hostmenue before any step runs, so the later window steps find it.
        var menue = new HostmenueMac(stand, () => { });
        Programm.Hostmenue = menue;

        Schritte.Enqueue(() => Programm.ZeigeFenster(identitaet, false));
        Schritte.Enqueue(() =>
        {
            // The app is activated before the QR window opens so that it has a chance to become
            // key, which the next step inspects.
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            Programm.ZeigeQrGross(
                Hinzufuegelink.Baue(identitaet.ShortId, identitaet.Kopplungscode));
        });
        Schritte.Enqueue(() =>
        {
            Speichere(Programm.QrGrossFenster, "qr-gross.png");
            var pruefung = System.IO.Path.Combine(_ordner, "qr-pruefung.txt");
            System.IO.File.AppendAllText(pruefung,
                $"Vor Fokuswechsel: aktiv={NSApplication.SharedApplication.Active}, " +
                $"QR key={Programm.QrGrossFenster?.IsKeyWindow}, " +
                $"Haupt key={Programm.Kennungsfenster?.IsKeyWindow}\n");
            var qrFenster = Programm.QrGrossFenster;
            // If the QR window never became key, for example when no interactive focus is
            // available, the resign-key notification is posted by hand for that window so the
            // close logic still runs.
            if (qrFenster is not null && !qrFenster.IsKeyWindow)
            {
                System.IO.File.AppendAllText(pruefung,
                    "Interaktiver Fokus nicht verfügbar; DidResignKey-Benachrichtigung isoliert geprüft.\n");
                NSNotificationCenter.DefaultCenter.PostNotificationName(
                    NSWindow.DidResignKeyNotification, qrFenster);
            }
            Programm.Kennungsfenster?.MakeKeyAndOrderFront(null);
        });
        Schritte.Enqueue(() =>
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(_ordner, "qr-pruefung.txt"),
                $"Nach Fokuswechsel: aktiv={NSApplication.SharedApplication.Active}, " +
                $"QR key={Programm.QrGrossFenster?.IsKeyWindow}, " +
                $"Haupt key={Programm.Kennungsfenster?.IsKeyWindow}, " +
                $"QR offen={Programm.QrGrossFenster is not null}\n");
            // Checked one tick after the focus change. The exception goes to Weiter's catch and
            // ends up in fehler.txt.
            if (Programm.QrGrossFenster is not null)
                throw new InvalidOperationException("QR blieb nach Fokuswechsel offen.");
        });
        Schritte.Enqueue(() =>
        {
            Programm.ZeigeQrGross(
                Hinzufuegelink.Baue(identitaet.ShortId, identitaet.Kopplungscode));
            // Single() throws unless the content view holds exactly one NSButton, and that
            // exception is also logged by Weiter.
            var knopf = Programm.QrGrossFenster!.ContentView!.Subviews
                .OfType<NSButton>().Single();
            knopf.PerformClick(knopf);
            // Checked right after the click, so the window must close synchronously inside
            // PerformClick.
            if (Programm.QrGrossFenster is not null)
                throw new InvalidOperationException("QR blieb nach Klick offen.");
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(_ordner, "qr-pruefung.txt"),
                "Nativer Klick: geschlossen.\n");
        });
        Schritte.Enqueue(() =>
        {
            Programm.ZeigeQrGross(
                Hinzufuegelink.Baue(identitaet.ShortId, identitaet.Kopplungscode));
            var qrFenster = Programm.QrGrossFenster!;
            // A synthetic Escape key-down addressed to the QR window's number is delivered
            // straight to its KeyDown, without going through the event queue.
            using var esc = NSEvent.KeyEvent(NSEventType.KeyDown,
                CoreGraphics.CGPoint.Empty, 0, 0d, qrFenster.WindowNumber, null,
                "\u001B", "\u001B", false, 53);
            qrFenster.KeyDown(esc);
            if (Programm.QrGrossFenster is not null)
                throw new InvalidOperationException("QR blieb nach Esc offen.");
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(_ordner, "qr-pruefung.txt"),
                "Natives Esc-Ereignis: geschlossen.\n");
        });
        Schritte.Enqueue(() =>
        {
            Programm.ZeigeQrGross(
                Hinzufuegelink.Baue(identitaet.ShortId, identitaet.Kopplungscode));
            // The default notification center delivers synchronously, so the check on the next
            // line already sees whether the deactivation handler closed the window.
            NSNotificationCenter.DefaultCenter.PostNotificationName(
                NSApplication.DidResignActiveNotification,
                NSApplication.SharedApplication);
            if (Programm.QrGrossFenster is not null)
                throw new InvalidOperationException("QR blieb nach Deaktivierung offen.");
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(_ordner, "qr-pruefung.txt"),
                "Native Deaktivierungsnachricht: geschlossen.\n");
        });
        // The main window is captured only after the QR checks, then closed so the next step opens
        // a fresh one with permissions.
        Schritte.Enqueue(() =>
        {
            Speichere(Programm.Kennungsfenster, "hostfenster.png");
            Programm.Kennungsfenster?.Close();
        });
        Schritte.Enqueue(() => Programm.ZeigeFenster(identitaet, true));
        Schritte.Enqueue(() =>
        {
            Speichere(Programm.Kennungsfenster, "hostfenster-erlaubnisse.png");
            Programm.Kennungsfenster?.Close();
        });
        // The sample contacts cover three statuses, and one has an empty display name.
        Schritte.Enqueue(() => SchutzengelSeiteMac.ZeigeBeispiel(
            new DesktopSchutzengelstand(true, true,
                new[]
                {
                    new FamilienHostkontakt("b1", "Anna Beispiel", "anna@example.org", "aktiv"),
                    new FamilienHostkontakt("b2", "Max Muster", "max.muster@example.org", "eingeladen"),
                    new FamilienHostkontakt("b3", "", "oma@example.org", "abgelaufen")
                })));
        Schritte.Enqueue(() =>
        {
            Speichere(SchutzengelSeiteMac.Fenster, "schutzengel.png");
            // With ganz the whole page view is captured by its frame size rather than the window's
            // visible area.
            Speichere(SchutzengelSeiteMac.Seite, "schutzengel-ganz.png", ganz: true);
            SchutzengelSeiteMac.Fenster?.Close();
        });
        // Opens the settings window one tick before the first tab switch.
        Schritte.Enqueue(menue.Einstellungen);
        (int Index, string Name)[] reiter =
        {
            (0, "zugang"), (1, "rechte"), (2, "schutzengel"), (3, "teilen"), (5, "ueber")
        };
        // Each tab gets two steps, a switch and then a capture one tick later, so the switched tab
        // has been laid out before it is drawn. Each closure captures the index and name of its
        // own pass through the loop.
        foreach (var (index, name) in reiter)
        {
            Schritte.Enqueue(() => menue.ZeigeReiter(index));
            Schritte.Enqueue(() =>
                Speichere(menue.Einstellungsfenster, "einstellungen-" + name + ".png"));
        }
        Schritte.Enqueue(() =>
        {
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(_ordner, "fertig.txt"),
                "Selbstbild " +
                (typeof(Selbstbild).Assembly.GetName().Version?.ToString(3) ?? "?") +
                " " + DateTime.Now.ToString("HH:mm:ss") + "\n");
            // The image run ends here. Any steps still queued after this point would never run.
            NSApplication.SharedApplication.Terminate(null);
        });

        NSTimer.CreateScheduledTimer(0.8, _ => Weiter());
    }

    /// <summary>
    /// Runs one step per call and reschedules itself 0.6 seconds later. It stops rescheduling once
    /// the queue is empty.
    /// </summary>
    private static void Weiter()
    {
        if (Schritte.Count == 0) return;
        try { Schritte.Dequeue()(); }
        catch (Exception fehler)
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(_ordner, "fehler.txt"), fehler + "\n");
        }
        NSTimer.CreateScheduledTimer(0.6, _ => Weiter());
    }

    /// <summary>
    /// Saves a window or a view as a PNG file. Missing views and bitmap failures are logged rather
    /// than thrown.
    /// </summary>
    private static void Speichere(NSObject? ziel, string name, bool ganz = false)
    {
        // For a window, the content view's superview is preferred so the capture includes the
        // window frame around the content. It falls back to the content view, and then to treating
        // the target as a plain view.
        var ansicht = (ziel as NSWindow)?.ContentView?.Superview ??
                      (ziel as NSWindow)?.ContentView ?? ziel as NSView;
        if (ansicht is null)
        {
            System.IO.File.AppendAllText(System.IO.Path.Combine(_ordner, "fehler.txt"),
                name + ": keine Ansicht\n");
            return;
        }
        // Frisches Layout, sonst zeichnen Felder ihren letzten Inhalt.
        ansicht.LayoutSubtreeIfNeeded();
        // Without ganz, the rectangle is the view's bounds. With ganz it starts at zero and uses
        // the frame's width and height.
        var rahmen = ganz
            ? new CoreGraphics.CGRect(0, 0, ansicht.Frame.Width, ansicht.Frame.Height)
            : ansicht.Bounds;
        var bild = ansicht.BitmapImageRepForCachingDisplayInRect(rahmen);
        if (bild is null)
        {
            System.IO.File.AppendAllText(System.IO.Path.Combine(_ordner, "fehler.txt"),
                name + ": kein Bildpuffer\n");
            return;
        }
        ansicht.CacheDisplay(rahmen, bild);
        using var daten = bild.RepresentationUsingTypeProperties(
            NSBitmapImageFileType.Png, new NSDictionary());
        // If no PNG data comes back, nothing is written and no error is logged.
        daten?.Save(System.IO.Path.Combine(_ordner, name), true);
    }

    private static string _ordner = "";
    /// <summary>
    /// The queue is static, so a second call to Starte would add its steps behind any still
    /// pending.
    /// </summary>
    private static readonly Queue<Action> Schritte = new();
}
