using System.Runtime.InteropServices;

using Foundation;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Hält den Mac **wach, solange eine Sitzung verbunden ist**, und gibt ihn danach
/// wieder frei.
/// Zwei IOKit-Zusicherungen, wie Caffeinate: der Bildschirm und das System.
/// Alle 30 Sekunden wird zusätzlich Benutzeraktivität gemeldet — das zählt der
/// Leerlaufwecker als Nutzung.
/// </summary>
public sealed class Wachhalten : IDisposable
{
    private const string IoKit = "/System/Library/Frameworks/IOKit.framework/IOKit";

    /// <summary>IOPMAssertionLevelOn.</summary>
    private const uint An = 255;
    private static readonly NSString Name = new("elvavik: Sitzung verbunden");
    private const int BenutzerAktivHier = 0;

    private readonly Action<string> _melde;
    private readonly List<uint> _zusicherungen = [];
    private readonly Timer _aktiv;
    private uint _aktivKennung;

    public Wachhalten(Action<string> melde)
    {
        _melde = melde;
        foreach (string art in new[] { "PreventUserIdleDisplaySleep", "PreventUserIdleSystemSleep" })
        {
            using NSString name = new(art);
            int fehler = IOPMAssertionCreateWithName(name.Handle, An, Name.Handle, out uint kennung);
            // A failed assertion is only reported. Construction goes on, and Dispose releases only
            // the ids kept here.
            if (fehler == 0)
                _zusicherungen.Add(kennung);
            else
                _melde($"Wachhalten ({art}): Fehler 0x{fehler:X}");
        }
        // TimeSpan.Zero reports activity at once, then every 30 seconds. The callback runs on a
        // thread-pool thread, so _melde can be called off the UI thread.
        _aktiv = new Timer(_ => MeldeAktiv(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        _melde("Mac bleibt wach, solange verbunden");
    }

    /// <summary>Wie <c>caffeinate -u</c>: meldet Benutzeraktivität.</summary>
    public static bool WeckeBildschirm()
    {
        uint kennung = 0;
        return IOPMAssertionDeclareUserActivity(Name.Handle, BenutzerAktivHier, ref kennung) == 0;
    }

    private void MeldeAktiv()
    {
        // Passing the id from the previous tick back in makes every report refer to the same
        // activity assertion, and Dispose releases that one id.
        int fehler = IOPMAssertionDeclareUserActivity(Name.Handle, BenutzerAktivHier, ref _aktivKennung);
        if (fehler != 0)
            _melde($"Wachhalten (Benutzer aktiv): Fehler 0x{fehler:X}");
    }

    public void Dispose()
    {
        // The timer is stopped first, and a tick already running is waited for, so that no tick
        // reports activity or stores a new id once the assertions are released.
        using (var fertig = new ManualResetEvent(false))
            if (_aktiv.Dispose(fertig)) fertig.WaitOne();
        foreach (uint kennung in _zusicherungen)
            IOPMAssertionRelease(kennung);
        _zusicherungen.Clear();
        if (_aktivKennung != 0)
            IOPMAssertionRelease(_aktivKennung);
        _aktivKennung = 0;
        _melde("Mac darf wieder ruhen");
    }

    [DllImport(IoKit, CharSet = CharSet.Ansi)]
    private static extern int IOPMAssertionCreateWithName(nint art, uint stufe, nint name, out uint kennung);

    [DllImport(IoKit)]
    private static extern int IOPMAssertionRelease(uint kennung);

    [DllImport(IoKit, CharSet = CharSet.Ansi)]
    private static extern int IOPMAssertionDeclareUserActivity(nint name, int art, ref uint kennung);
}
