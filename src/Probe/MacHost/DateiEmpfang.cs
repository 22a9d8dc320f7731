/*
 * Receives a file pushed by the support side as a series of JSON messages and stores it in the
 * exchange folder. Bearbeite dispatches begin, chunk, end and abort messages under the instance
 * lock. Beginne either resumes a kept fragment or creates a fresh ".teil" file, and Stueck appends
 * decoded Base64 chunks and acknowledges every 16 of them. Schliesse checks the byte count before
 * renaming the fragment to its final name. Unterbrechen keeps one fragment in a static slot for 30
 * minutes so that a later begin with the same name and size can continue it.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Nimmt eine angebotene Datei vom Support entgegen und legt sie im Austauschordner ab.
/// Die Datei wird zuerst als „.teil" geschrieben und erst nach vollständigem Empfang
/// unter ihrem Namen abgelegt.
/// </summary>
public sealed class DateiEmpfang
{
    /// <summary>Gemeinsame Obergrenze mit dem Versand.</summary>
    public const long MaxDateigroesse = DateiVersand.MaxDateigroesse;

    /// <summary>Alle so vielen Stücke eine Erhaltsmeldung.</summary>
    private const int BestaetigungsFenster = 16;

    /// <summary>Der eine Austauschordner auf dem Mac-Schreibtisch.</summary>
    public const string OrdnerName = "Austauschordner";

    /// <summary>
    /// Evaluated on every access, so a changed OrdnerQuelle takes effect at once; a source that
    /// returns null also falls back to the Desktop folder in the user profile.
    /// </summary>
    public static string Ordner => OrdnerQuelle?.Invoke()
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop", OrdnerName);

    /// <summary>Wo der Austauschordner liegt; ohne Quelle der Schreibtisch des eigenen Benutzers.</summary>
    public static Func<string?>? OrdnerQuelle { get; set; }

    /// <summary>Wird mit dem Pfad einer fertig abgelegten Datei aufgerufen.</summary>
    public static Action<string>? NachAblage { get; set; }

    private readonly Action<string> _melde;
    private readonly Action<object> _antworte;

    /// <summary>
    /// Per-transfer state, all reset together by Aufraeumen; a null _ziel means no transfer is
    /// running, which Stueck, Schliesse, Abbrechen and Unterbrechen test first.
    /// </summary>
    private FileStream? _ziel;
    /// <summary>
    /// The deduplicated local target path without the ".teil" suffix.
    /// </summary>
    private string? _zielPfad;
    private long _erwartet;
    private long _empfangen;
    private int _seitBestaetigung;
    /// <summary>
    /// The name as the peer announced it, used to match a later resume; it can differ from the file
    /// name in _zielPfad.
    /// </summary>
    private string? _angemeldet;

    public DateiEmpfang(Action<object> antworte, Action<string> melde)
    {
        _antworte = antworte;
        _melde = melde;
    }

    /// <summary>
    /// The lock serializes messages with Unterbrechen and Abbrechen; Monitor locks are reentrant,
    /// so Beginne can call Abbrechen while the lock is already held. Returns false for unknown
    /// kinds.
    /// </summary>
    public bool Bearbeite(string art, JsonElement w)
    {
        lock (this)
        {
            switch (art)
            {
                case "file-begin": Beginne(w); return true;
                case "file-chunk": Stueck(w); return true;
                case "file-end": Schliesse(); return true;
                case "file-abort": Abbrechen("Vom Betrachter abgebrochen."); return true;
                default: return false;
            }
        }
    }

    private static readonly Regex Unsicher = new(@"[\x00-\x1F/\\:]", RegexOptions.Compiled);

    /// <summary>
    /// Der Name, wie er am Ziel erscheint — entschärft (der Name kommt aus dem Netz) und auf
    /// eine freie Stelle gedrückt, „Rechnung (2).pdf". Blickt auch auf unvollendete Stücke
    /// anderer Übertragungen, sonst lägen zwei an derselben Stelle.
    /// </summary>
    public static string ZielFuer(string gewuenscht, string ordner)
    {
        // Backslashes become '/' first so that Path.GetFileName strips Windows-style paths on the
        // Mac too, e.g. "C:\x\Rechnung.pdf" gives "Rechnung.pdf"; control characters, slashes and
        // colons are then replaced by '_'.
        var name = Unsicher.Replace(Path.GetFileName(gewuenscht.Replace('\\', '/')), "_").Trim();
        // A name made only of dots, such as "..", is replaced, as is an empty one.
        if (name.Length == 0 || name.Trim('.').Length == 0) name = "unbenannt";
        var pfad = Path.Combine(ordner, name);
        var stamm = Path.GetFileNameWithoutExtension(name);
        var endung = Path.GetExtension(name);
        // Numbering starts at 2: if "Rechnung.pdf" is taken, the loop tries "Rechnung (2).pdf",
        // then "Rechnung (3).pdf", until no file, directory or ".teil" fragment uses the path.
        for (int n = 2; File.Exists(pfad) || Directory.Exists(pfad) || File.Exists(pfad + ".teil"); n++)
            pfad = Path.Combine(ordner, $"{stamm} ({n}){endung}");
        return pfad;
    }

    /// <summary>Wie lange ein unterbrochenes Bruchstück aufbewahrt bleibt.</summary>
    private static readonly TimeSpan Fortsetzungsfrist = TimeSpan.FromMinutes(30);

    /// <summary>Was von einem unterbrochenen Empfang zum Fortsetzen bereitliegt.</summary>
    private static Fortsetzung? _fortsetzung;

    /// <summary>Die Sperre um _fortsetzung allein.</summary>
    private static readonly object FortsetzungSperre = new();

    /// <summary>
    /// Groesse is the announced total size, not the bytes already written; BisUtc is the deadline
    /// after which SetzeFort refuses the state.
    /// </summary>
    private sealed record Fortsetzung(string Name, long Groesse, string ZielPfad, DateTime BisUtc);

    /// <summary>
    /// Bricht die laufende Abladung ab, ohne das Bruchstück zu löschen: es bleibt für die
    /// Fortsetzungsfrist stehen und wird danach geräumt.
    /// </summary>
    public void Unterbrechen()
    {
        lock (this)
        {
            if (_ziel is null || _zielPfad is null || _angemeldet is null) return;

            // Flushes and closes so the fragment on disk holds every received byte; a failure here
            // is only logged and the state is still kept.
            try { try { _ziel.Flush(); } finally { _ziel.Dispose(); } }
            catch (Exception ex) { _melde($"Bruchstück nicht sauber geschlossen: {ex.Message}"); }

            var stand = new Fortsetzung(_angemeldet, _erwartet, _zielPfad,
                DateTime.UtcNow + Fortsetzungsfrist);
            lock (FortsetzungSperre)
            {
                // Replacing the slot deletes any older fragment first, so at most one fragment
                // waits at a time.
                Verwirf(); // nur ein Vorgang
                _fortsetzung = stand;
            }

            _melde($"Datei unterbrochen bei {_empfangen} von {_erwartet} Bytes — Bruchstück bleibt {Fortsetzungsfrist.TotalMinutes:0} min");
            // Started without awaiting, so Unterbrechen returns at once and does not hold the lock
            // for the 30 minutes.
            RaeumeSpaeterAufAsync(stand);
            // Clears the fields but, unlike Abbrechen, leaves the ".teil" file on disk.
            Aufraeumen();
        }
    }

    /// <summary>Nach der Frist wird der Stand geräumt, falls inzwischen nichts Neueres liegt.</summary>
    private static async Task RaeumeSpaeterAufAsync(Fortsetzung stand)
    {
        await Task.Delay(Fortsetzungsfrist);
        lock (FortsetzungSperre)
        {
            // The reference check spares a state that SetzeFort has since taken over or a newer
            // interruption has replaced.
            if (ReferenceEquals(_fortsetzung, stand)) Verwirf();
        }
    }

    /// <summary>Unter der Sperre aufzurufen.</summary>
    private static void Verwirf()
    {
        var fortsetzung = _fortsetzung;
        if (fortsetzung is not null)
        {
            // Deletion errors are ignored; the slot is emptied in any case.
            try { File.Delete(fortsetzung.ZielPfad + ".teil"); } catch (Exception) { }
        }
        _fortsetzung = null;
    }

    /// <summary>Nimmt ein bereitliegendes Bruchstück wieder auf, wenn Name und Größe noch stimmen
    /// und die Gegenstelle das Fortsetzen wünscht; sonst wird es verworfen.</summary>
    private bool SetzeFort(string name, long groesse, bool gewuenscht)
    {
        Fortsetzung? fortsetzung;
        lock (FortsetzungSperre)
        {
            fortsetzung = _fortsetzung;
            if (fortsetzung is null) return false;

            // Every condition must hold: the peer asked to resume, the announced name and size
            // match, the deadline has not passed, the fragment still exists and no finished file
            // occupies the target path; otherwise the fragment is deleted.
            var passt = gewuenscht && fortsetzung.Name == name && fortsetzung.Groesse == groesse && fortsetzung.BisUtc > DateTime.UtcNow
                && File.Exists(fortsetzung.ZielPfad + ".teil") && !File.Exists(fortsetzung.ZielPfad);
            if (!passt) { Verwirf(); return false; }

            // Emptying the slot inside the lock keeps the pending cleanup and any other begin from
            // deleting the fragment that is now in use.
            _fortsetzung = null; // vergeben
        }

        try
        {
            _ziel = new FileStream(fortsetzung.ZielPfad + ".teil", FileMode.Open, FileAccess.Write, FileShare.None);
            // Writing continues at the end of the fragment.
            _ziel.Seek(0, SeekOrigin.End);
            _angemeldet = fortsetzung.Name;
            _zielPfad = fortsetzung.ZielPfad;
            _erwartet = fortsetzung.Groesse;
            // The fragment length is the resume offset: a 300000-byte fragment sends offset 300000
            // in file-ready.
            _empfangen = _ziel.Length;
            _seitBestaetigung = 0;
            _melde($"Datei wird fortgesetzt ab {_empfangen} von {_erwartet} Bytes");
            _antworte(new { kind = "file-ready", offset = _empfangen });
            return true;
        }
        catch (Exception ex)
        {
            _melde($"Fortsetzen nicht möglich, beginne neu: {ex.Message}");
            // If reopening fails, the fragment is discarded and Beginne goes on with a fresh
            // start.
            try { _ziel?.Dispose(); File.Delete(fortsetzung.ZielPfad + ".teil"); } catch (Exception) { }
            Aufraeumen();
            return false;
        }
    }

    private void Beginne(JsonElement w)
    {
        // Closes and deletes a fragment still open from an earlier transfer, without sending a
        // result for it.
        Abbrechen(null); // was auch immer vorher hing

        var name = w.TryGetProperty("name", out var n) ? n.GetString() ?? "unbenannt" : "unbenannt";
        // A missing or non-integer size becomes 0 and is rejected below, as is anything above 256
        // MB.
        var groesse = w.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var m) ? m : 0L;
        // Only a JSON true requests resuming.
        var gewuenscht = w.TryGetProperty("resume", out var res) && res.ValueKind == JsonValueKind.True;
        if (groesse <= 0 || groesse > MaxDateigroesse)
        {
            // Sizes are shown in whole MB by integer division, e.g. 300000000 bytes shows as 286
            // MB against a limit of 256 MB.
            Ergebnis(false, $"Datei abgelehnt: {groesse / 1048576} MB überschreiten die Grenze von {MaxDateigroesse / 1048576} MB für den vermittelten Weg.");
            return;
        }
        if (SetzeFort(name, groesse, gewuenscht)) return;
        try
        {
            _angemeldet = name;
            Directory.CreateDirectory(Ordner);
            _zielPfad = ZielFuer(name, Ordner);
            _erwartet = groesse;
            _empfangen = 0;
            _seitBestaetigung = 0;
            // CreateNew throws if a fragment of that name already exists; that and any other
            // failure is reported to the peer and the state is cleared.
            _ziel = new FileStream(_zielPfad + ".teil", FileMode.CreateNew, FileAccess.Write, FileShare.None);
            _melde($"Datei kommt: {groesse} Bytes");
            _antworte(new { kind = "file-ready" });
        }
        catch (Exception ex)
        {
            Ergebnis(false, $"Datei konnte am Zielrechner nicht angelegt werden: {ex.Message}");
            Aufraeumen();
        }
    }

    private void Stueck(JsonElement w)
    {
        // Chunks that arrive with no open transfer, e.g. after an abort, are dropped without
        // reply.
        if (_ziel is null) return;
        try
        {
            var daten = w.TryGetProperty("data", out var d) ? d.GetString() : null;
            // Empty data is skipped and does not count toward the acknowledgement.
            if (string.IsNullOrEmpty(daten)) return;

            var bytes = Convert.FromBase64String(daten);
            // Checked before writing, so the file never grows past the announced size; the
            // transfer is aborted and its fragment deleted.
            if (_empfangen + bytes.LongLength > _erwartet)
            {
                Abbrechen("Mehr Daten als angekündigt — Übertragung abgebrochen.");
                return;
            }

            _ziel.Write(bytes);
            _empfangen += bytes.LongLength;

            // Counts chunks, not bytes: after every 16th written chunk the peer gets the running
            // byte total.
            if (++_seitBestaetigung >= BestaetigungsFenster)
            {
                _seitBestaetigung = 0;
                _antworte(new { kind = "file-ack", received = _empfangen });
            }
        }
        catch (FormatException) { Abbrechen("Unlesbares Datenstück — Übertragung abgebrochen."); }
        catch (Exception ex) { Abbrechen($"Schreibfehler am Zielrechner: {ex.Message}"); }
    }

    private void Schliesse()
    {
        // An end message without a running transfer is ignored.
        if (_ziel is null || _zielPfad is null) return;
        var name = Path.GetFileName(_zielPfad);
        try
        {
            // The stream is closed before the size check and the rename.
            try { _ziel.Flush(); } finally { _ziel.Dispose(); } _ziel = null;

            // A short file is deleted, not kept for resuming.
            if (_empfangen != _erwartet)
            {
                File.Delete(_zielPfad + ".teil");
                Ergebnis(false, $"{name}: unvollständig ({_empfangen} von {_erwartet} Bytes).");
                return;
            }
            // No overwrite: if a file of that name appeared after ZielFuer chose the path, Move
            // throws and the peer gets a failure result.
            File.Move(_zielPfad + ".teil", _zielPfad, overwrite: false);
            // Called only after a successful rename, with the final path.
            NachAblage?.Invoke(_zielPfad);
            _melde($"Datei empfangen ({_empfangen} Bytes)");
            Ergebnis(true, string.Format(ElvaVik.Host.Windows.Hostsprache.Text("H.Datei.Empfangen"), name));
        }
        catch (Exception ex) { Ergebnis(false, $"{name} konnte nicht abgeschlossen werden: {ex.Message}"); }
        finally { Aufraeumen(); }
    }

    /// <summary>
    /// Also callable from outside; with a null reason it sends no result message.
    /// </summary>
    public void Abbrechen(string? grund)
    {
        lock (this)
        {
            if (_ziel is null) return;
            try
            {
                _ziel.Dispose();
                if (_zielPfad is not null && File.Exists(_zielPfad + ".teil")) File.Delete(_zielPfad + ".teil");
            }
            catch (Exception ex) { _melde("Aufräumen nach Abbruch: " + ex.Message); }

            if (grund is not null) Ergebnis(false, grund);
            Aufraeumen();
        }
    }

    private void Aufraeumen()
    {
        // Resets fields only; no file is touched.
        _ziel = null; _zielPfad = null; _angemeldet = null; _erwartet = 0; _empfangen = 0; _seitBestaetigung = 0;
    }

    private void Ergebnis(bool ok, string text)
    {
        // Only failures are logged locally; both outcomes go to the peer with direction "up".
        if (!ok) _melde("Datei: " + text);
        _antworte(new { kind = "file-result", dir = "up", ok, text });
    }
}
