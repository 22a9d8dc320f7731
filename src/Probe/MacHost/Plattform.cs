/*
 * Handles clipboard access, program launches and folder opening for the macOS host menu, routing
 * every AppKit call through AufHauptfadenAsync, which queues it on the main thread and returns a
 * task. The clipboard methods work with the pasteboard change count, so callers can compare a
 * known counter and skip unchanged content. Program launches open an app by its bundle identifier,
 * wait a fixed delay, then check on the main thread whether an instance is running. While
 * Bildschutz reports a lock or a changed generation, each call yields its fallback value instead
 * of doing the work.
 */
using System.Diagnostics;
using AppKit;
using Foundation;
using ElvaVik.Codec.Abstractions;
using ScreenCaptureKit;
using SkiaSharp;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Die macOS-Fassung der leichten Hostmenü-Funktionen: Zwischenablage, Programmaktionen und das Öffnen von Ordnern.
/// </summary>
internal static class Plattform
{
    /// <summary>
    /// Die Aktionsfläche: Kennung und Bezeichnung. Eine unbekannte Kennung ist ein Rückweis.
    /// </summary>
    public static readonly (string Kennung, string Bezeichnung)[] Aktionen =
    [
        ("terminal", "H.Aktion.Terminal"),
        ("einstellungen", "H.Aktion.Systemeinstellungen"),
        ("dateien", "H.Aktion.Finder"),
        ("systemmonitor", "H.Aktion.Aktivitaetsanzeige"),
    ];

    public const string Taskverwaltung = "Aktivitätsanzeige";

    /// <summary>
    /// Der Systemname dieser Plattform.
    /// </summary>
    public const string Systemname = "macos";

    /// <summary>
    /// Returns the pasteboard change count, or 0 while locked.
    /// </summary>
    public static Task<long> AblageZaehlerAsync() => AufHauptfadenAsync<long>(() => NSPasteboard.GeneralPasteboard.ChangeCount, 0);

    /// <summary>
    /// Allows cheap polling, because the text is read only when the counter differs from bekannt.
    /// For example, with bekannt 5 a count of 5 yields (5, null) and a count of 6 yields (6,
    /// current text). When locked, default gives (0, null).
    /// </summary>
    public static Task<(long Zaehler, string? Text)> AblagePruefenAsync(long bekannt) =>
        AufHauptfadenAsync<(long Zaehler, string? Text)>(() =>
        {
            var brett = NSPasteboard.GeneralPasteboard;
            var zaehler = (long)brett.ChangeCount;
            return zaehler == bekannt
                ? (zaehler, (string?)null)
                : (zaehler, brett.GetStringForType(NSPasteboard.NSPasteboardTypeString));
        }, default);

    public static Task<string> AblageLesenAsync() => AufHauptfadenAsync(
        () => NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString) ?? "", "");

    public static Task<long?> AblageSetzenAsync(string text, Func<bool>? erlaubt = null) => AufHauptfadenAsync<long?>(() =>
    {
        // Only an explicit false from the callback aborts. A null callback allows writing.
        if (erlaubt?.Invoke() == false) return null;
        var brett = NSPasteboard.GeneralPasteboard;
        // Writing identical text is skipped and returns null, so no new change count arises that a
        // poller would take for a fresh change.
        if (brett.GetStringForType(NSPasteboard.NSPasteboardTypeString) == text) return null;
        // AppKit requires the pasteboard to be cleared before new contents are written.
        brett.ClearContents();
        brett.SetStringForType(text, NSPasteboard.NSPasteboardTypeString);
        // The returned counter lets the caller recognise its own write when it later polls
        // AblagePruefenAsync.
        return (long)brett.ChangeCount;
    }, null);

    /// <summary>
    /// Die Aktivitätsanzeige ist der nächste Nachbar der Taskverwaltung unter macOS. Sie wird über ihre Bundle-Kennung geöffnet.
    /// </summary>
    public static async Task<bool> OeffneTaskverwaltungAsync()
    {
        var geoeffnet = await AufHauptfadenAsync(() =>
        {
            var arbeitsplatz = NSWorkspace.SharedWorkspace;
            // A null URL means no app with this bundle identifier is found, and that is reported
            // as false.
            var pfad = arbeitsplatz.UrlForApplication("com.apple.ActivityMonitor");
            if (pfad == null) return false;
            arbeitsplatz.OpenUrl(pfad);
            return true;
        }, false);
        // The delay gives the launched app time to appear as running. It also runs when opening
        // failed, and the && then returns false without the running check.
        await Task.Delay(1500);
        return geoeffnet && await AufHauptfadenAsync(
            () => NSRunningApplication.GetRunningApplications("com.apple.ActivityMonitor").Length != 0, false);
    }

    /// <summary>
    /// Öffnet ein in der Aktionsfläche zugelassenes Programm: Terminal, Systemeinstellungen, den Benutzerordner, die Aktivitätsanzeige.
    /// </summary>
    public static Task<bool> AktionAsync(string name) => name switch
    {
        "terminal" => OeffneProgrammAsync("com.apple.Terminal"),
        "einstellungen" => OeffneProgrammAsync("com.apple.systempreferences"),
        "dateien" => AufHauptfadenAsync(() =>
            NSWorkspace.SharedWorkspace.OpenUrl(NSUrl.FromFilename(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))), false),
        "systemmonitor" => OeffneTaskverwaltungAsync(),
        _ => Task.FromResult(false),
    };

    private static async Task<bool> OeffneProgrammAsync(string kennung)
    {
        var geoeffnet = await AufHauptfadenAsync(() =>
        {
            var arbeitsplatz = NSWorkspace.SharedWorkspace;
            var pfad = arbeitsplatz.UrlForApplication(kennung);
            if (pfad == null) return false;
            arbeitsplatz.OpenUrl(pfad);
            return true;
        }, false);
        // Follows the same open, wait and check pattern as the activity monitor path, with a 1.2
        // second wait.
        await Task.Delay(1200);
        return geoeffnet && await AufHauptfadenAsync(
            () => NSRunningApplication.GetRunningApplications(kennung).Length != 0, false);
    }

    private static async Task<string> LiesAsync(string programm, string argumente)
    {
        using var p = Process.Start(new ProcessStartInfo(programm, argumente)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The read and the wait for exit share the ten-second token, so a program that does not
        // finish ends in an OperationCanceledException.
        var text = await p.StandardOutput.ReadToEndAsync(frist.Token);
        await p.WaitForExitAsync(frist.Token);
        return text;
    }

    /// <summary>
    /// The returned task is not awaited, so this returns before the folder opens and the caller
    /// gets no result.
    /// </summary>
    public static void OeffneOrdner(string ordner) =>
        AufHauptfadenAsync(() => NSWorkspace.SharedWorkspace.OpenUrl(NSUrl.FromFilename(ordner)), false);

    /// <summary>
    /// AppKit läuft auf dem Hauptfaden: Die Arbeit wird dorthin eingereiht. Ist der Bildschutz gesperrt oder hat sich seine Generation
    /// seit dem Aufruf geändert, wird statt der Arbeit der Sperrwert geliefert.
    /// </summary>
    private static Task<T> AufHauptfadenAsync<T>(Func<T> arbeit, T gesperrt = default!)
    {
        // The generation is captured on the calling thread, so work queued before a generation
        // change is dropped when it finally runs.
        var generation = Bildschutz.Generation;
        // RunContinuationsAsynchronously keeps awaiting code from resuming inline on the main
        // thread inside the queued block.
        var fertig = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            // The lock check runs on the main thread just before the work. Exceptions from arbeit
            // are passed to the task instead of escaping into the main loop.
            try { fertig.TrySetResult(Bildschutz.Gesperrt || generation != Bildschutz.Generation ? gesperrt : arbeit()); }
            catch (Exception x) { fertig.TrySetException(x); }
        });
        return fertig.Task;
    }
}
