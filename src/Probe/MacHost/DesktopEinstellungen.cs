/*
 * Builds one settings state from up to three JSON files and writes changes back to the app's own
 * file. Lade reads appsettings.json and appsettings.vorgaben.json from the base folder, then
 * einstellungen.json from its own folder. Each file replaces only the keys present in its ElvaVik
 * section. zugang.json supplies RequirePin if the app's own file has none. Speichere validates a
 * state, merges it into the own file and writes through Schreibe, via a temporary file and a move.
 * Both share one lock, and Stand changes only inside it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElvaVik.Probe.MacHost;

/// <summary>Was unter "Einstellungen" zur Wahl steht.</summary>
internal sealed record DesktopEinstellungsstand(
    bool RequirePin = false, bool Diagnose = true, bool Geraetebild = false,
    string Thema = "hell", string Sprache = null, bool AnfragenVonFremden = true);

/// <summary>Liest die Einstellungen aus den Vorgabedateien und der eigenen Datei
/// und schreibt Änderungen in die eigene Datei.</summary>
internal sealed class DesktopEinstellungen
{
    /// <summary>
    /// Own folder, holding einstellungen.json and zugang.json; _basis holds the appsettings files.
    /// </summary>
    private string _ordner;
    private string _basis;
    private readonly object _schloss;

    public DesktopEinstellungen(string ordner, string basis)
    {
        _ordner = ordner; _basis = basis; _schloss = new();
        // Until Lade runs, Stand holds the record defaults.
        Stand = new();
    }
    internal string Ordner => _ordner;

    internal DesktopEinstellungsstand Stand { get; private set; }

    /// <summary>Alle Quellen zu einem Stand; spätere Quellen überschreiben nur,
    /// was sie wirklich enthalten.</summary>
    internal void Lade()
    {
        lock (_schloss)
        {
            var stand = new DesktopEinstellungsstand();
            // If any source raises one of the caught errors, the security flags are forced to
            // RequirePin true and the rest false. Thema and Sprache keep whatever was merged
            // before the error.
            try
            {
                foreach (var quelle in new[] {
                    Path.Combine(_basis, "appsettings.json"), Path.Combine(_basis, "appsettings.vorgaben.json"),
                    Path.Combine(_ordner, "einstellungen.json") })
                {
                    // A missing file gives null and is skipped; a missing key keeps the earlier
                    // value. If appsettings.json sets Thema "dunkel" and einstellungen.json sets
                    // only Sprache, the result is Thema "dunkel".
                    var abschnitt = Lies(quelle)?["ElvaVik"];
                    if (abschnitt != null)
                        stand = stand with {
                            RequirePin = abschnitt["RequirePin"]?.GetValue<bool>() ?? stand.RequirePin,
                            AnfragenVonFremden = abschnitt["AnfragenVonFremden"]?.GetValue<bool>()
                                ?? stand.AnfragenVonFremden,
                            Diagnose = abschnitt["DiagnoseVorgabe"]?.GetValue<bool>() ?? stand.Diagnose,
                            Geraetebild = abschnitt["Geraetebild"]?.GetValue<bool>() ?? stand.Geraetebild,
                            Thema = abschnitt["Thema"]?.GetValue<string>() ?? stand.Thema,
                            Sprache = abschnitt["Sprache"]?.GetValue<string>() ?? stand.Sprache };
                }
                // Ohne eigenen Eintrag gilt die PIN-Vorgabe der Zugangsdatei.
                if (Lies(Path.Combine(_ordner, "einstellungen.json"))?["ElvaVik"]?["RequirePin"] == null)
                    stand = stand with {
                        RequirePin = Lies(Path.Combine(_ordner, "zugang.json"))?["RequirePin"]?.GetValue<bool>()
                            ?? stand.RequirePin };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or JsonException or InvalidOperationException)
            {
                // Fehlerhafte Datei: auf den sicheren Stand zurückfallen.
                stand = stand with { RequirePin = true, Diagnose = false, Geraetebild = false, AnfragenVonFremden = false };
            }
            // Assigned once at the end, so Stand never shows a half-merged state.
            Stand = stand;
        }
    }

    /// <summary>Speichert den Stand, wenn seine Felder gültig sind.</summary>
    internal bool Speichere(DesktopEinstellungsstand stand)
    {
        // Thema must be one of three words, and Sprache null or at most 8 characters; otherwise
        // the file is not touched.
        if (stand.Thema is not ("hell" or "dunkel" or "tuerkis")
            || stand.Sprache?.Length > 8) return false;
        lock (_schloss)
            try
            {
                string pfad = Path.Combine(_ordner, "einstellungen.json");
                // The own file keeps its other content, and only the keys in the ElvaVik section
                // are replaced.
                var wurzel = Lies(pfad) ?? new JsonObject();
                // If ElvaVik is missing or not an object, a fresh object is used; the next line
                // attaches it only when it is new.
                var eigene = wurzel["ElvaVik"] as JsonObject ?? new JsonObject();
                if (eigene.Parent == null) wurzel["ElvaVik"] = eigene;
                eigene["RequirePin"] = stand.RequirePin;
                eigene["DiagnoseVorgabe"] = stand.Diagnose;
                eigene["AnfragenVonFremden"] = stand.AnfragenVonFremden;
                eigene["Geraetebild"] = stand.Geraetebild;
                eigene["Thema"] = stand.Thema;
                eigene["Sprache"] = stand.Sprache;
                Schreibe(pfad, wurzel);
                // Stand changes only after the write succeeded.
                Stand = stand;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or JsonException or InvalidOperationException)
            {
                // The lock is re-entrant, so Lade can run here to realign Stand with what is on
                // disk.
                Lade();
                return false;
            }
    }

    /// <summary>
    /// Returns null for a missing file. A file over 64 KiB throws IOException, and a root that is
    /// not an object throws JsonException; both are among the caught errors.
    /// </summary>
    private static JsonObject Lies(string pfad)
        => File.Exists(pfad)
           ? (new FileInfo(pfad).Length <= 64 * 1024
               ? JsonNode.Parse(File.ReadAllText(pfad)) as JsonObject ?? throw new JsonException()
               : throw new IOException("Einstellungen zu groß"))
           : null;

    /// <summary>Schreibt in eine neue Datei (0600) im selben Ordner und ersetzt
    /// das Ziel danach in einem Schritt.</summary>
    internal static void Schreibe(string pfad, JsonObject wert)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pfad));
        // The random temporary name lies in the target's folder, so the move stays within one
        // directory.
        string neu = pfad + "." + Guid.NewGuid().ToString("N") + ".neu";
        try
        {
            // CreateNew fails instead of overwriting if that name already exists.
            var optionen = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            // Outside Windows, only the owner may read and write the file.
            if (!OperatingSystem.IsWindows()) optionen.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var f = new FileStream(neu, optionen))
                JsonSerializer.Serialize(f, wert);
            // After a successful move the temporary file no longer exists; if anything earlier
            // fails, finally removes it.
            File.Move(neu, pfad, overwrite: true);
        }
        finally
        {
            // Eine übrig gebliebene Zwischendatei wird entfernt.
            if (File.Exists(neu)) File.Delete(neu);
        }
    }
}
