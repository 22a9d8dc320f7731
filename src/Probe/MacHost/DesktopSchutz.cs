namespace ElvaVik.Probe.MacHost;

/// <summary>Der Stand des Schutzengels für eine Sitzung; jede Änderung zählt die Revision weiter.</summary>
internal sealed record DesktopSchutzstand(string Kennung, bool Gesperrt, bool Bereit, bool EscBereit, long Revision);

/// <summary>
/// Der Schutzengel: sperrt den Bildschirm, solange während einer Sitzung ein Bankfenster offen ist,
/// das der Besitzer nicht durch drei Sekunden Halten bestätigt hat, oder solange die Fenster nicht
/// vollständig geprüft sind.
/// </summary>
internal sealed class DesktopSchutz
{
    /// <summary>So long a hold confirms the bank windows shown.</summary>
    internal static readonly TimeSpan Haltedauer = TimeSpan.FromSeconds(3);

    /// <summary>A session without a finding for so long counts as not checked.</summary>
    internal static readonly TimeSpan Frische = TimeSpan.FromSeconds(2);

    private readonly object _sperre = new();
    private readonly Func<long> _uhr;
    private readonly HashSet<string> _bestaetigt = new(StringComparer.Ordinal);
    private string[] _gelistet = [], _zuletzt = [];
    private bool _vollstaendig = true, _eventtap;
    private long _befundZeit;
    private string? _halteMarke;
    private long _halteBeginn;

    /// <param name="uhr">Milliseconds of a monotonic clock; Environment.TickCount64 unless a test gives one.</param>
    internal DesktopSchutz(Func<long>? uhr = null)
    {
        _uhr = uhr ?? (() => Environment.TickCount64);
        Stand = new DesktopSchutzstand("", false, false, false, 0);
    }

    internal DesktopSchutzstand Stand { get; private set; }

    /// <summary>Eine neue Sitzung, oder keine (""): bestätigte Fenster und Befunde gelten nur je Sitzung.</summary>
    internal void Sitzung(string kennung)
    {
        lock (_sperre)
        {
            if (kennung == Stand.Kennung) return;
            _bestaetigt.Clear();
            _gelistet = [];
            _vollstaendig = true;
            _eventtap = false;
            _befundZeit = _uhr();
            _halteMarke = null;
            Setze(kennung);
        }
    }

    /// <summary>What a scan of the windows found for that session: the ids of its bank windows.</summary>
    internal void Befund(string kennung, string[] bankfenster, bool complete, bool eventtap, string quelle)
    {
        lock (_sperre)
        {
            if (kennung.Length == 0 || kennung != Stand.Kennung) return;
            _befundZeit = _uhr();
            _vollstaendig = complete;
            _eventtap = eventtap;
            // Confirmations of windows that have closed are forgotten, so a window that opens again locks again.
            _bestaetigt.IntersectWith(bankfenster);
            _gelistet = bankfenster;
            Setze(kennung);
        }
    }

    /// <summary>Ohne Befund seit zwei Sekunden gilt die Prüfung als unvollständig.</summary>
    internal void PruefeFrische()
    {
        lock (_sperre)
        {
            if (Stand.Kennung.Length == 0 || _uhr() - _befundZeit < Frische.TotalMilliseconds || !_vollstaendig) return;
            _vollstaendig = false;
            Setze(Stand.Kennung);
        }
    }

    /// <summary>
    /// A local hold with the same token at the same revision, for three seconds, confirms the bank
    /// windows shown; then true. A null token, another revision or a hold past its deadline resets.
    /// </summary>
    internal bool Halten(string kennung, long revision, string? marke, bool lokal, long bis)
    {
        lock (_sperre)
        {
            var jetzt = _uhr();
            if (marke is null || !lokal || jetzt > bis || kennung != Stand.Kennung || revision != Stand.Revision || !Stand.Bereit)
            {
                _halteMarke = null;
                return false;
            }
            if (marke != _halteMarke)
            {
                _halteMarke = marke;
                _halteBeginn = jetzt;
                return false;
            }
            if (jetzt - _halteBeginn < Haltedauer.TotalMilliseconds) return false;
            _bestaetigt.UnionWith(_gelistet);
            _halteMarke = null;
            Setze(kennung);
            return true;
        }
    }

    /// <summary>Esc gedrückt, vor Ort, in einer Sitzung.</summary>
    internal bool Esc(bool gedrueckt, bool lokal)
    {
        lock (_sperre) return gedrueckt && lokal && Stand.Kennung.Length > 0;
    }

    /// <summary>Under the lock: a changed state gets the next revision and sets the screen's protection.</summary>
    private void Setze(string kennung)
    {
        var gesperrt = kennung.Length > 0 && (!_vollstaendig || _gelistet.Any(f => !_bestaetigt.Contains(f)));
        var bereit = kennung.Length > 0 && _vollstaendig && _eventtap;
        var neu = new DesktopSchutzstand(kennung, gesperrt, bereit, kennung.Length > 0 && _eventtap, Stand.Revision);
        if (neu != Stand || !_gelistet.SequenceEqual(_zuletzt))
            Stand = neu with { Revision = Stand.Revision + 1 };
        _zuletzt = _gelistet;
        Bildschutz.Setze(gesperrt);
    }
}
