/*
 * Switches which screen a session captures, so that frames from a replaced capture never reach the
 * output. StarteAsync gives each capture a new generation from a counter. The capture's frame
 * callback forwards a frame only while that generation is the active one, and it checks this under
 * a lock it shares with StoppeAsync and the error path. WechsleAsync stops the current capture and
 * then starts the requested screen; if that fails, it tries the previous screen and then screen 0,
 * and rethrows the first error. The handover callback receives each new capture, and it receives
 * null whenever capture stops.
 */
namespace ElvaVik.Probe.MacHost;

/// <summary>Wechselt die Bildquelle einer laufenden Sitzung. Bilder einer abgelösten
/// Aufnahme werden verworfen; eine neue Aufnahme fordert sofort ein Schlüsselbild an.</summary>
internal sealed class DesktopAufnahmewahl
{
    private Func<int, Action<byte[], bool, long>, Task<IDesktopAufnahme>> _starte;
    private Action<IDesktopAufnahme> _uebernehme;
    private Action<byte[], bool, long> _ausgabe;
    private Action<string> _melde;
    /// <summary>
    /// _zaehler hands out generations starting at 1; _aktiv holds the one whose frames may pass,
    /// and 0 means none.
    /// </summary>
    private long _zaehler, _aktiv;
    private readonly object _bildschloss;
    public DesktopAufnahmewahl(Func<int, Action<byte[], bool, long>, Task<IDesktopAufnahme>> starte,
        Action<IDesktopAufnahme> uebernehme, Action<byte[], bool, long> ausgabe,
        Action<string> melde)
    { _starte = starte; _uebernehme = uebernehme; _ausgabe = ausgabe; _melde = melde; _bildschloss = new(); }
    internal IDesktopAufnahme Aufnahme { get; private set; }
    /// <summary>Nummer des Bildschirms, der gerade aufgenommen wird.</summary>
    internal int Nummer { get; private set; }

    /// <summary>Baut die Bildquelle eines Bildschirms auf.</summary>
    internal async Task StarteAsync(int nummer)
    {
        // Does nothing while a capture exists; WechsleAsync stops the old capture before it calls
        // this.
        if (Aufnahme != null) return;
        long generation = Interlocked.Increment(ref _zaehler);
        // Each frame is checked against _aktiv at the moment it arrives, so frames sent before
        // activation or after a stop are dropped.
        var neu = await _starte(nummer, (bild, schluessel, schutzGeneration) =>
        {
            lock (_bildschloss)
                if (_aktiv == generation) _ausgabe(bild, schluessel, schutzGeneration);
        });
        try
        {
            _uebernehme(neu);
            Aufnahme = neu;
            Nummer = nummer;
            lock (_bildschloss) _aktiv = generation;
            // The key frame is requested only after activation, so the key frame itself passes the
            // filter.
            neu.FordereSchluesselbild();
        }
        catch (Exception ex)
        {
            // On failure, state is cleared and the new capture stopped, then the original
            // exception is rethrown with its stack trace.
            lock (_bildschloss) _aktiv = 0;
            Aufnahme = null;
            _uebernehme(null);
            await neu.StoppeAsync();
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    internal async Task WechsleAsync(int nummer, bool aufnehmen)
    {
        // Asking for the running screen again does nothing, except for number 99, which always
        // restarts.
        if (nummer == Nummer && nummer != 99 && Aufnahme != null) return;
        int vorher = Nummer;
        bool lief = Aufnahme != null;
        await StoppeAsync();
        if (!aufnehmen)
        {
            Nummer = nummer;
            return;
        }

        try
        {
            await StarteAsync(nummer);
        }
        catch
        {
            // The old screen is restored only if capture was running; errors from these retries
            // are only reported through _melde.
            if (lief)
            {
                try { await StarteAsync(vorher); }
                catch (Exception zweit) { _melde($"Vorherige Aufnahme nicht wiederherstellbar: {zweit.GetType().Name}"); }
            }
            // Screen 0 is the last fallback, skipped when the previous screen already was 0.
            if (lief && Aufnahme == null && vorher != 0)
            {
                try { await StarteAsync(0); }
                catch (Exception dritt) { _melde($"Erster Bildschirm nicht wiederherstellbar: {dritt.GetType().Name}"); }
            }
            throw;
        }
    }

    internal async Task StoppeAsync()
    {
        lock (_bildschloss) _aktiv = 0;
        var alt = Aufnahme;
        Aufnahme = null;
        _uebernehme(null);
        if (alt != null) await alt.StoppeAsync();
    }
}
