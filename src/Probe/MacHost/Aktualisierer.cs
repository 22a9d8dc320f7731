/*
 * Runs a background loop that replaces the installed app with a newer desktop build and restarts
 * it through launchd. Two minutes after Starte, and then on each ten-minute tick, it asks
 * Kern.Desktopangebot for an offer for this architecture and the running assembly version,
 * downloads it, and hands the disk image to a detached shell script. The script swaps the app
 * bundle and restarts the service, which ends this process. The check is skipped, and the swap
 * abandoned after download, while the service reports an active session. Failures are only
 * reported through melde and retried on the next tick.
 */
namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Die Selbstaktualisierung der Host-App.
/// </summary>
/// <remarks>
/// <para>
/// Nur die ausgelieferte Hülle aktualisiert sich selbst. Zwei Minuten nach dem Start und
/// danach alle zehn Minuten holt sie das Desktopangebot der Vermittlung; ist es höher als der
/// laufende Stand, wird das Abbild geladen, die App getauscht und neu gestartet.
/// </para>
/// </remarks>
internal static class Aktualisierer
{
    public static void Starte(Vermittlungsdienst dienst, string vermittlung, Action<string> melde)
    {
        var paket = Foundation.NSBundle.MainBundle;
        // Only an app bundle with this identifier and a known bundle path continues; pfad is the
        // bundle that the script later replaces.
        if (paket.BundleIdentifier != "at.elvavik.host" || paket.BundlePath is not { } pfad)
            return; // nur die ausgelieferte Hülle, nicht laufendes `dotnet`

        var schluessel = $"host-mac-{Kern.Desktopangebot.Architektur("dmg")}-dmg";
        // Without an assembly version the running build counts as 0.0.0.
        var eigene = typeof(Aktualisierer).Assembly.GetName().Version ?? new Version(0, 0, 0);
        var ablage = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Caches", "elvavik");

        // The task is not awaited, so Starte returns at once and exceptions outside the try are
        // not observed.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(2));
            using var wecker = new PeriodicTimer(TimeSpan.FromMinutes(10));
            // With do-while, the first check runs right after the two-minute delay, before the
            // first timer tick.
            do
            {
                // Eine laufende Sitzung wird nicht unterbrochen: geprüft und getauscht wird
                // nur, solange keine besteht.
                if (!dienst.HatSitzung)
                    try
                    {
                        // A null result means there is nothing to install for this key and
                        // version, and the loop simply waits for the next tick.
                        if (await Kern.Desktopangebot.HoleAsync(vermittlung, schluessel, eigene) is { } angebot)
                        {
                            melde($"Selbstaktualisierung: {eigene.ToString(3)} → {angebot.Fassung}");
                            var datei = await Kern.Desktopangebot.LadeAsync(angebot, ablage);
                            // Checked again because a session may have started while the download
                            // was running.
                            if (!dienst.HatSitzung)
                            {
                                // Abbild ($1), geladene Datei ($2) und App ($3) gehen als
                                // Argumente an die Shell.
                                var bild = "/tmp/elvavik-host-aktualisierung";
                                // Every path is quoted, so the space in "elvavik Host.app" and in
                                // the bundle path is kept; if the attach fails, the script exits
                                // before anything is moved.
                                var skript = string.Join("; ",
                                    "hdiutil detach \"$1\" -quiet 2>/dev/null",
                                    "hdiutil attach -nobrowse -readonly -mountpoint \"$1\" \"$2\" -quiet || exit 1",
                                    // Der alte Stand bleibt als `.alt` stehen, bis die neue Hülle
                                    // kopiert ist; schlägt ditto fehl, kommt er zurück.
                                    "rm -rf \"$3.alt\"",
                                    "mv \"$3\" \"$3.alt\"",
                                    "ditto \"$1/elvavik Host.app\" \"$3\" || mv \"$3.alt\" \"$3\"",
                                    "hdiutil detach \"$1\" -quiet",
                                    "rm -rf \"$3.alt\" \"$2\"",
                                    // kickstart -k beendet diesen Prozess. Ist der Dienst danach
                                    // nicht geladen, wird er aus dem LaunchAgent neu eingebunden.
                                    "launchctl kickstart -k gui/$(id -u)/at.elvavik.host",
                                    "sleep 8",
                                    @"launchctl print gui/$(id -u)/at.elvavik.host >/dev/null 2>&1 || launchctl bootstrap gui/$(id -u) ""$HOME/Library/LaunchAgents/at.elvavik.host.plist""");
                                melde("Selbstaktualisierung: tausche die App und starte neu");
                                // perl löst /bin/sh per setsid aus der Sitzung dieses Prozesses,
                                // damit der Tausch den Neustart überlebt.
                                var start = new System.Diagnostics.ProcessStartInfo("/usr/bin/perl")
                                {
                                    UseShellExecute = false,
                                };
                                foreach (var teil in new[] { "-MPOSIX", "-e", "POSIX::setsid(); exec @ARGV", "/bin/sh" })
                                    start.ArgumentList.Add(teil);
                                start.ArgumentList.Add("-c");
                                start.ArgumentList.Add(skript);
                                // With sh -c, the first argument after the script becomes $0, so
                                // this placeholder makes the image, file and app paths arrive as
                                // $1, $2 and $3.
                                start.ArgumentList.Add("sh");
                                start.ArgumentList.Add(bild);
                                start.ArgumentList.Add(datei);
                                start.ArgumentList.Add(pfad);
                                // The process handle is disposed without waiting, because the
                                // script is meant to terminate this process.
                                using (System.Diagnostics.Process.Start(start)) { }
                                // Returning ends the loop, so no further checks run in this
                                // process after the swap has been started.
                                return;
                            }
                        }
                    }
                    catch (Exception vorfall)
                    {
                        // Only the message is reported, and the loop continues with the next tick.
                        melde("Selbstaktualisierung: " + vorfall.Message);
                    }
            } while (await wecker.WaitForNextTickAsync());
        });
    }
}
