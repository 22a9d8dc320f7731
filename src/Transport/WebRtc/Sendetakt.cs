using System.Diagnostics;

namespace ElvaVik.Transport.WebRtc;

/// <summary>
/// Verteilt gesendete Stücke gleichmäßig über die Zeit, nach der Rate, mit der die Gegenstelle
/// zuletzt quittiert hat.
/// </summary>
public sealed class Sendetakt
{
    private readonly Stopwatch _uhr = Stopwatch.StartNew();
    private TimeSpan _fensterBeginn;
    private TimeSpan _frei;
    private double _bytesJeSekunde;

    /// <summary>
    /// How long to wait before sending so many bytes. Nothing is waited for before the first
    /// acknowledgment has given a rate.
    /// </summary>
    public TimeSpan Wartezeit(int bytes)
    {
        var jetzt = _uhr.Elapsed;
        if (_bytesJeSekunde <= 0) return TimeSpan.Zero;
        if (_frei < jetzt) _frei = jetzt;
        var warte = _frei - jetzt;
        _frei += TimeSpan.FromSeconds(bytes / _bytesJeSekunde);
        return warte;
    }

    /// <summary>Ein Fenster ist hinaus; bis zur Quittung wird ohnehin gewartet.</summary>
    public void FensterGesendet() => _frei = TimeSpan.Zero;

    /// <summary>
    /// The window's bytes over the time from its start to its acknowledgment give the delivered
    /// rate. Pacing at twice that rate lets the rate grow until the wait for acknowledgments, not
    /// the pacing, is what limits it.
    /// </summary>
    public void Quittiert(long bytes)
    {
        var jetzt = _uhr.Elapsed;
        var dauer = (jetzt - _fensterBeginn).TotalSeconds;
        _fensterBeginn = jetzt;
        if (dauer > 0) _bytesJeSekunde = 2 * bytes / dauer;
    }
}
