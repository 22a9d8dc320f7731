/*
 * Counts disconnects per device in a sliding window and turns the third one inside it into a
 * temporary lock. Merke does the counting: it prunes stale entries, finds or creates the entry,
 * drops old disconnects, adds the new one and saves the whole list. The read methods only look and
 * run under the same lock. The file is read once in the constructor.
 */
using System.Text.Json;

namespace ElvaVik.Host.Windows.Access;

/// <summary>Trennt jemand dreimal innerhalb von dreißig Minuten, wird er für fünf Minuten gesperrt. Die Liste liegt in einer Datei und überlebt so einen Neustart. Der Zeitgeber ist austauschbar.</summary>
public sealed class Widerrufsliste
{
    /// <summary>
    /// Stored record per device, read and written by JsonSerializer through its public setters.
    /// TrennungenUtc is pruned on each Merke and emptied when a lock starts.
    /// </summary>
    public sealed class Eintrag
    {
        public string ViewerId { get; set; } = "";
        public string? Schluessel { get; set; }
        public string? Name { get; set; }
        public string? Rueckruf { get; set; }
        public List<DateTime> TrennungenUtc { get; set; } = [];
        public DateTime? GesperrtBisUtc { get; set; }
    }

    /// <summary>
    /// Example: disconnects at 10:00, 10:10 and 10:20 lock until 10:25. Disconnects at 10:00, 10:31
    /// and 10:40 do not, because 10:00 lies more than 30 minutes before 10:31 and is dropped then.
    /// </summary>
    public const int TrennungenBisSperre = 3;
    public static readonly TimeSpan Trennfenster = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan Sperrdauer = TimeSpan.FromMinutes(5);
    // Eine Trennung, die höchstens so lange zurückliegt, gilt noch als Widerruf.
    public static readonly TimeSpan Abbruchfenster = TimeSpan.FromSeconds(30);

    /// <summary>Ob gesperrt ist, bis wann, und der Eintrag, zu dem die Sperre gehört.</summary>
    public readonly record struct Urteil(bool Gesperrt, DateTime? GesperrtBisUtc, Eintrag? Wer);

    private readonly string _pfad;
    private readonly Lock _schloss = new();
    private readonly Func<DateTime> _uhr;
    private List<Eintrag> _eintraege = [];

    public Widerrufsliste(string pfad, Func<DateTime>? uhr = null)
    {
        _pfad = pfad;
        _uhr = uhr ?? (() => DateTime.UtcNow);
        Lade();
    }

    /// <summary>Sagt, ob der Eintrag zu Schlüssel oder Viewer-Kennung gerade gesperrt ist.</summary>
    public Urteil Pruefe(string viewerId, string schluessel)
    {
        lock (_schloss)
        {
            var eintrag = Finde(viewerId, schluessel);
            // Wer is set whenever an entry is found, so Gesperrt false with Wer set means a known
            // device whose lock is absent or over.
            return eintrag?.GesperrtBisUtc is { } bis && bis > _uhr()
                ? new(true, bis, eintrag)
                : new(false, null, eintrag);
        }
    }

    public bool IstWiderrufen(string viewerId, string schluessel)
    {
        lock (_schloss)
        {
            var jetzt = _uhr();
            var eintrag = Finde(viewerId, schluessel);
            if (eintrag is not null)
            {
                if (eintrag.GesperrtBisUtc is { } bis && bis > jetzt) return true;
                // Without an active lock, only a disconnect between 0 and 30 seconds ago counts.
                // One at 12:00:00 gives true at 12:00:20 and false at 12:00:31.
                return eintrag.TrennungenUtc.Any(t => jetzt - t >= TimeSpan.Zero && jetzt - t <= Abbruchfenster);
            }

            return false;
        }
    }

    /// <summary>Zählt eine Trennung. Erreicht die Zahl im Trennfenster die Grenze, wird gesperrt und das Ende der Sperre zurückgegeben.</summary>
    public DateTime? Merke(string viewerId, string schluessel, string? name = null, string? rueckruf = null)
    {
        if (string.IsNullOrWhiteSpace(viewerId) && string.IsNullOrWhiteSpace(schluessel)) return null;
        lock (_schloss)
        {
            var jetzt = _uhr();
            // Removes entries with no running lock and only out-of-window disconnects, including
            // ones emptied by an expired lock, so their name and callback vanish too.
            Aufraeumen(jetzt);
            var eintrag = Finde(viewerId, schluessel);
            if (eintrag is null)
            {
                eintrag = new Eintrag { ViewerId = viewerId };
                _eintraege.Add(eintrag);
            }

            // Blank ids never overwrite stored ones. Name and callback keep their old value only
            // for null; an empty string replaces them.
            eintrag.ViewerId = string.IsNullOrWhiteSpace(viewerId) ? eintrag.ViewerId : viewerId;
            eintrag.Schluessel = string.IsNullOrWhiteSpace(schluessel) ? eintrag.Schluessel : schluessel;
            eintrag.Name = name ?? eintrag.Name;
            eintrag.Rueckruf = rueckruf ?? eintrag.Rueckruf;

            eintrag.TrennungenUtc.RemoveAll(t => jetzt - t > Trennfenster);
            eintrag.TrennungenUtc.Add(jetzt);
            DateTime? gesperrt = null;
            // A new lock replaces any earlier end time. Clearing the list restarts counting from
            // zero.
            if (eintrag.TrennungenUtc.Count >= TrennungenBisSperre)
            {
                eintrag.GesperrtBisUtc = gesperrt = jetzt + Sperrdauer;
                eintrag.TrennungenUtc.Clear();
            }

            Speichere();
            return gesperrt;
        }
    }

    public DateTime? GesperrtBis(string viewerId, string schluessel)
    {
        lock (_schloss)
        {
            var bis = Finde(viewerId, schluessel)?.GesperrtBisUtc;
            return bis is { } b && b > _uhr() ? b : null;
        }
    }

    /// <summary>Die Geräte, die gerade gesperrt sind.</summary>
    public IReadOnlyList<Eintrag> Gesperrte()
    {
        lock (_schloss)
        {
            var jetzt = _uhr();
            return _eintraege.Where(e => e.GesperrtBisUtc is { } b && b > jetzt).ToList();
        }
    }

    /// <summary>Alle Geräte in der Liste, gesperrt oder nicht.</summary>
    public IReadOnlyList<Eintrag> Alle()
    {
        lock (_schloss) return _eintraege.ToList();
    }

    /// <summary>Entfernt Einträge, alle oder die einer Viewer-Kennung. Mit keinem Treffer bleibt die Datei unberührt.</summary>
    public int HebeAuf(string? viewerId = null)
    {
        lock (_schloss)
        {
            // A null argument clears everything. Otherwise only exact ViewerId matches go, so an
            // entry with the same key but another viewer id stays.
            var zahl = viewerId is null
                ? _eintraege.RemoveAll(_ => true)
                : _eintraege.RemoveAll(e => string.Equals(e.ViewerId, viewerId, StringComparison.Ordinal));
            if (zahl > 0) Speichere();
            return zahl;
        }
    }

    private void Aufraeumen(DateTime jetzt) => _eintraege.RemoveAll(e =>
        !(e.GesperrtBisUtc is { } b && b > jetzt) && e.TrennungenUtc.All(t => jetzt - t > Trennfenster));

    private Eintrag? Finde(string viewerId, string schluessel)
    {
        // Der Schlüssel gewinnt, sonst zählt die Viewer-Kennung.
        if (!string.IsNullOrWhiteSpace(schluessel) &&
            _eintraege.FirstOrDefault(e => string.Equals(e.Schluessel, schluessel, StringComparison.Ordinal)) is { } nachSchluessel) return nachSchluessel;
        return string.IsNullOrWhiteSpace(viewerId) ? null :
            _eintraege.FirstOrDefault(e => string.Equals(e.ViewerId, viewerId, StringComparison.Ordinal));
    }

    private void Lade()
    {
        try
        {
            // A missing file, unreadable text, invalid JSON or JSON null all leave an empty list.
            if (File.Exists(_pfad))
                _eintraege = JsonSerializer.Deserialize<List<Eintrag>>(File.ReadAllText(_pfad)) ?? [];
        }
        catch (Exception) { _eintraege = []; }
    }

    private void Speichere()
    {
        try
        {
            var ordner = Path.GetDirectoryName(_pfad);
            if (string.IsNullOrEmpty(ordner)) return;
            Directory.CreateDirectory(ordner);
            // The full text goes to a side file that then replaces the target. Any failure is
            // swallowed, leaving the in-memory list unsaved.
            var neu = _pfad + ".neu";
            File.WriteAllText(neu, JsonSerializer.Serialize(_eintraege));
            File.Move(neu, _pfad, overwrite: true);
        }
        catch (Exception) { }
    }
}
