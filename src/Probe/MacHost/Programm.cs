/*
 * Starts the Mac host: it reads the mediation address, runs one of two probe modes when the
 * arguments ask for one, and otherwise loads the device identity and settings. It then wires the
 * mediation service to the window, session and chat helpers, builds the app menu, shows the start
 * window and enters the AppKit run loop. The start window and the large QR window are held in
 * static properties, so opening either one again first closes the previous instance. Their
 * WillClose handlers clear the property only while it still points at the closing window. The
 * service sits in a static field because the menu's quit entry needs it after Main has set it.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using AppKit;
using CoreGraphics;
using ElvaVik.Desktop;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Host.Windows;
using ElvaVik.Shell.Windows;
using Foundation;
using QRCoder;

namespace ElvaVik.Probe.MacHost;

/// <summary>Der Start des elvavik Hosts, sein Startfenster und das App-Menü.</summary>
internal static class Programm
{
    /// <summary>
    /// Null until Main has passed the probe switch; the quit action dereferences it with !, and the
    /// menu is only built after this field is assigned.
    /// </summary>
    private static Vermittlungsdienst? _dienst;
    /// <summary>
    /// Assigned in Main before the service exists, so ZeigeFenster can use it with ! whenever the
    /// service reports an account.
    /// </summary>
    private static string? _datenordner;
    /// <summary>
    /// Observers belonging to the current large QR window; ZeigeQrGross replaces the array, and
    /// that window's WillClose removes every entry in it.
    /// </summary>
    private static NSObject[] _qrBeobachter = [];

    internal static HostmenueMac? Hostmenue { get; set; }

    /// <summary>Das Startfenster mit Kennung, Kopplungscode und QR-Code, solange es besteht.</summary>
    internal static NSWindow? Kennungsfenster { get; private set; }

    internal static NSWindow? QrGrossFenster { get; private set; }

    /// <summary>
    /// Asks CoreGraphics whether the process already holds screen-capture permission; the native
    /// bool is marshalled as one byte.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGPreflightScreenCaptureAccess();

    private static string T(string schluessel, params object?[] werte) => Hostsprache.Text(schluessel, werte);

    internal static void Main(string[] args)
    {
        // AppKit must be initialised before any NS type is created, including those in the probe
        // modes below.
        NSApplication.Init();
        // The mediation address comes with the program, in appsettings.json beside it.
        var vermittlung = (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))?["ElvaVik"]?["Vermittlung"]
            ?? throw new InvalidOperationException("appsettings.json nennt keine Vermittlung");
        // Hinzufuegelink.Baue later builds the add link on this base, so it must be set before any
        // window shows a link.
        Hinzufuegelink.Basis = vermittlung;
        // List patterns select the probe modes. aufnahme needs exactly two more arguments, and a
        // seconds value that is not a number throws FormatException. selbstbild takes a folder and
        // an optional language that defaults to de. Any other arguments fall through to the normal
        // host start.
        switch (args)
        {
            // The capture probe: records the main screen for the given seconds into a file.
            case ["aufnahme", var sekunden, var ziel]:
                Aufnahme.LaufeAsync(int.Parse(sekunden), ziel, Console.WriteLine).GetAwaiter().GetResult();
                return;
            case ["selbstbild", var ordner, ..]:
                Selbstbild.Starte(ordner, args.Length > 2 ? args[2] : "de");
                // Run blocks, so the self-image mode never reaches the host setup below.
                NSApplication.SharedApplication.Run();
                return;
        }

        _datenordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik");
        var identitaet = DeviceIdentity.LoadOrCreate(_datenordner);
        var einstellungen = new DesktopEinstellungen(_datenordner, AppContext.BaseDirectory);
        einstellungen.Lade();
        // The language is fixed from the loaded settings before any text is produced through T.
        Hostsprache.Bestimme(einstellungen.Stand.Sprache);
        var dienst = _dienst = new Vermittlungsdienst(vermittlung, identitaet, einstellungen, _datenordner);
        // The key is passed as a delegate, so the client reads identitaet.Schluessel each time it
        // calls it, not once here.
        new Fensterdienst(dienst, new FamilienHostclient(vermittlung, identitaet.ShortId, () => identitaet.Schluessel)).Starte();
        Vermittlungsdienst.Melde($"elvavik Host {typeof(Programm).Assembly.GetName().Version?.ToString(3)} startet als {identitaet.ShortId}");

        // The permissions block shows only when input control or screen capture is missing; with
        // both granted, erlaubnisse is false.
        void Startfenster() => ZeigeFenster(identitaet, !(Eingabe.Erlaubt() && CGPreflightScreenCaptureAccess()));
        // The language-change hook rebuilds the app menu, because each build creates its entry
        // titles once.
        Hostmenue = new HostmenueMac(Startfenster) { MenuespracheGeaendert = BaueAppMenue };
        BaueAppMenue();
        // A newly learnt account shows in an open start window.
        dienst.KontoGeaendert += () => NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            // KontoGeaendert is raised on the receive task, so the window is rebuilt on the main
            // thread. It is rebuilt only when already visible, so learning an account never opens
            // it.
            if (Kennungsfenster?.IsVisible == true) Startfenster();
        });
        Sitzungsschild.Verbinde(dienst);
        dienst.Sitzungsstand += Sitzungsschild.Zeige;
        Chatfenster.Verbinde(dienst);
        Aktualisierer.Starte(dienst, vermittlung, Vermittlungsdienst.Melde);
        dienst.Starte();
        // The throughput is measured while no session runs.
        _ = Durchsatzautomatik.Gemeinsam.LaufeAsync(() => Task.FromResult(!dienst.HatSitzung), CancellationToken.None);
        // Everything must be wired before Run, which blocks until the app terminates.
        Startfenster();
        NSApplication.SharedApplication.Run();
    }

    /// <summary>Ein Markenbild, das mit dem Programm ausgeliefert wird; ohne Datei keines.</summary>
    internal static NSImage? Markenbild(string name)
        => Path.Combine(AppContext.BaseDirectory, "Marken", name + ".png") is var pfad && File.Exists(pfad) ? new NSImage(pfad) : null;

    /// <summary>Das App-Menü in der Sprache des Menüs: Über, Einstellungen, Aktualisierung, Beenden.</summary>
    private static void BaueAppMenue()
    {
        // Before Main creates the menu, there is nothing to build from.
        if (Hostmenue is not { } menue) return;
        var sprache = menue.Menuesprache;
        var eintraege = new NSMenu(MacMenueTexte.Text(sprache, "ueber"));
        foreach (var (schluessel, aktion) in new (string, Action)[]
                 {
                     ("ueber", () => { menue.Einstellungen(); menue.ZeigeReiter(5); }),
                     ("einstellungen", menue.Einstellungen),
                     ("update", menue.SucheAktualisierung),
                     // Quitting lets the family alarm send its last end reports first.
                     ("beenden", () => _dienst!.BeendeAsync().AsTask().ContinueWith(_ =>
                         NSApplication.SharedApplication.BeginInvokeOnMainThread(() => NSApplication.SharedApplication.Terminate(null)))),
                 })
        {
            var punkt = new NSMenuItem(MacMenueTexte.Text(sprache, schluessel));
            punkt.Activated += (_, _) => aktion();
            eintraege.AddItem(punkt);
        }
        var app = new NSMenu();
        app.AddItem(new NSMenuItem("elvavik Host") { Submenu = eintraege });
        // Replacing MainMenu as a whole is what makes a language change visible.
        NSApplication.SharedApplication.MainMenu = app;
    }

    private static NSImage QrBild(string link, int punkte)
    {
        // Uses error-correction level M. The PNG is rendered at 8 pixels per module and only its
        // display size is set to the requested points, so one rendering serves both the 200- and
        // 500-point uses.
        using var daten = new QRCodeGenerator().CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
        var bild = new NSImage(NSData.FromArray(new PngByteQRCode(daten).GetGraphic(8)));
        bild.Size = new CGSize(punkte, punkte);
        return bild;
    }

    /// <summary>
    /// Das Startfenster: dunkle Kopfzeile mit Logo, Kennung, Kopplungscode, der QR-Code zum Hinzufügen,
    /// die Kontozeile, die Mail, die Fassung und auf Wunsch die Erlaubnisse.
    /// </summary>
    internal static void ZeigeFenster(DeviceIdentity identitaet, bool erlaubnisse)
    {
        // Closing an open start window first keeps only one on screen; its WillClose clears
        // Kennungsfenster before the new window is assigned.
        Kennungsfenster?.Close();
        const double breite = 460;
        // The page starts with height 0 and gets its real frame once y holds the total height.
        var seite = new HostmenueMac.Flaeche(new CGRect(0, 0, breite, 0));
        var kopf = new HostmenueMac.Flaeche(new CGRect(0, 0, breite, 72)) { WantsLayer = true };
        kopf.Layer!.BackgroundColor = NSColor.FromRgb(11, 18, 32).CGColor;
        if (Markenbild("elvavik-logo") is { } logo)
            kopf.AddSubview(new NSImageView(new CGRect(24, 20, 170, 32)) { Image = logo, ImageScaling = NSImageScale.ProportionallyUpOrDown });
        seite.AddSubview(kopf);
        // y is the next row's offset, starting 16 points past the 72-point header; each Zeile adds
        // its height plus 8, and each Knopf adds its height plus 12.
        double y = 88;
        void Zeile(string text, double groesse = 13, bool fett = false)
        {
            var feld = NSTextField.CreateWrappingLabel(text);
            feld.Font = fett ? NSFont.BoldSystemFontOfSize(groesse) : NSFont.SystemFontOfSize(groesse);
            feld.Selectable = true;
            // Takes the larger of 1.5 times the font size and the wrapped text's measured height
            // at the row width of 412 (460 minus 24 on each side). For the 28-point id, that is at
            // least 42.
            var hoehe = Math.Max(groesse * 1.5, (double)(feld.Cell?.CellSizeForBounds(new CGRect(0, 0, breite - 48, 1000)).Height ?? 20));
            feld.Frame = new CGRect(24, y, breite - 48, hoehe);
            seite.AddSubview(feld);
            y += hoehe + 8;
        }
        NSButton Knopf(string titel, double hoehe, Action aktion)
        {
            var knopf = new NSButton(new CGRect(24, y, breite - 48, hoehe)) { Title = titel, BezelStyle = NSBezelStyle.Rounded };
            knopf.Activated += (_, _) => aktion();
            seite.AddSubview(knopf);
            y += hoehe + 12;
            return knopf;
        }

        Zeile(T("H.Kennung.Titel"));
        Zeile(identitaet.ShortId, 28, true);
        Zeile(T("H.Kennung.Code"));
        Zeile(identitaet.Kopplungscode, 20, true);
        var link = Hinzufuegelink.Baue(identitaet.ShortId, identitaet.Kopplungscode);
        // The button is 212 high around a 200-point QR image; clicking it opens a 500-point
        // version of the same link.
        Knopf(T("H.Kennung.QrGross"), 212, () => ZeigeQrGross(link)).Image = QrBild(link, 200);
        Zeile(T("H.Kennung.QrHinweis"), 12);
        Zeile(link, 11);
        // The account row appears only once the service knows an account, either from
        // kontozuordnung.txt or from the relay.
        if (_dienst?.Konto is { } konto) Zeile(DesktopKennungsanzeige.Aufgenommen(konto, _datenordner!), 13, true);
        Knopf(T("H.Kennung.Mail"), 32, () =>
        {
            // If the mail address does not parse as a URL, the button does nothing.
            if (NSUrl.FromString(DesktopKennungsanzeige.Mailadresse(identitaet.ShortId, identitaet.Kopplungscode)) is { } mail)
                NSWorkspace.SharedWorkspace.OpenUrl(mail);
        });
        // Prefers the menu's version; without a menu it shows the assembly's three-part version,
        // or ? if the assembly has none.
        Zeile(Hostmenue?.Fassung ?? typeof(Programm).Assembly.GetName().Version?.ToString(3) ?? "?", 11);
        if (erlaubnisse)
        {
            Zeile(T("H.Kennung.Erlaubnisse"), 15, true);
            // The permission states are queried again here; the caller only decides whether the
            // block appears.
            Zeile(T("H.Kennung.Bildschirmaufnahme", T(CGPreflightScreenCaptureAccess() ? "H.Kennung.Erlaubt" : "H.Kennung.Fehlt")));
            Zeile(T("H.Kennung.Bedienungshilfen", T(Eingabe.Erlaubt() ? "H.Kennung.Erlaubt" : "H.Kennung.Fehlt")));
        }
        seite.Frame = new CGRect(0, 0, breite, y + 12);

        // The window is exactly as high as its content (last y plus 12). ReleasedWhenClosed is
        // false, so closing hides the window without AppKit releasing it.
        var fenster = new NSWindow(new CGRect(0, 0, breite, y + 12), NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable,
            NSBackingStore.Buffered, false)
        {
            Title = T("H.Zugang.Fenstertitel"),
            ReleasedWhenClosed = false,
            BackgroundColor = NSColor.FromRgb(242, 245, 248),
            ContentView = seite,
        };
        // The identity check keeps a stale window's close from clearing a newer window.
        fenster.WillClose += (_, _) => { if (Kennungsfenster == fenster) Kennungsfenster = null; };
        Kennungsfenster = fenster;
        fenster.Center();
        fenster.MakeKeyAndOrderFront(null);
        // Activating while ignoring other apps brings the window forward even when another
        // application is frontmost.
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
    }

    /// <summary>Der große QR-Code; er schließt sich auf Klick, Esc, wenn die App inaktiv wird oder das Fenster den Fokus verliert.</summary>
    internal static void ZeigeQrGross(string link)
    {
        // Closing the old window here runs its WillClose, which removes the old observers before
        // _qrBeobachter is replaced below.
        QrGrossFenster?.Close();
        var fenster = new QrFenster(new CGRect(0, 0, 520, 520)) { Title = T("H.Kennung.QrGross") };
        // The whole window is one borderless button showing the code, so a click anywhere on it
        // closes the window.
        var knopf = new NSButton(new CGRect(10, 10, 500, 500)) { Title = T("H.Kennung.QrSchliessen"), Bordered = false, Image = QrBild(link, 500) };
        knopf.Activated += (_, _) => fenster.Close();
        fenster.ContentView = new NSView(new CGRect(0, 0, 520, 520));
        fenster.ContentView.AddSubview(knopf);
        var mitte = NSNotificationCenter.DefaultCenter;
        // The window closes as soon as it stops being key or the app deactivates. The first
        // observer is filtered to this window and the second to the shared application.
        _qrBeobachter =
        [
            mitte.AddObserver(NSWindow.DidResignKeyNotification, _ => fenster.Close(), fenster),
            mitte.AddObserver(NSApplication.DidResignActiveNotification, _ => fenster.Close(), NSApplication.SharedApplication),
        ];
        fenster.WillClose += (_, _) =>
        {
            // Observers are removed on every close path, whether a click, key code 53 or a resign
            // notification triggered it.
            foreach (var beobachter in _qrBeobachter) mitte.RemoveObserver(beobachter);
            if (QrGrossFenster == fenster) QrGrossFenster = null;
        };
        QrGrossFenster = fenster;
        fenster.Center();
        fenster.MakeKeyAndOrderFront(null);
    }

    private sealed class QrFenster(CGRect rahmen) : NSWindow(rahmen, NSWindowStyle.Titled | NSWindowStyle.Closable, NSBackingStore.Buffered, false)
    {
        public override void KeyDown(NSEvent e)
        {
            // Only key code 53 closes the window; other keys end here, because the base KeyDown is
            // not called.
            if (e.KeyCode == 53) Close();
        }
    }
}
