/*
 * Sends a file from the exchange folder to the support side on request. A file-fetch message
 * starts SendeAsync on the thread pool, and a semaphore lets only one send run at a time. Each
 * send gets a fresh id, offers the file, and waits up to 90 seconds for an accept. It then streams
 * 12 KiB Base64 chunks paced by a Sendetakt and, after every 16 chunks, waits up to 30 seconds for
 * a file-ack-down. Accept, decline and acknowledgement messages complete TaskCompletionSource
 * objects that SendeAsync awaits, and Beende cancels all of this waiting.
 */
using System.Text.Json;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Liefert eine Datei aus dem Austauschordner an den Support. Nur, was im Austauschordner
/// liegt, kommt in die Hand. Gesendet wird erst nach der Zusage des Betrachters, und alle
/// paar Stücke wird auf eine Erhaltsmeldung gewartet.
/// </summary>
public sealed class DateiVersand
{
    /// <summary>Gemeinsame Obergrenze mit dem Empfang.</summary>
    public const long MaxDateigroesse = 256L * 1024 * 1024;

    /// <summary>Größe eines gesendeten Stücks.</summary>
    private const int StueckBytes = 12 * 1024;

    /// <summary>Die Erhaltsmeldung alle so vielen Stücke.</summary>
    private const int BestaetigungsFenster = 16;

    /// <summary>Wie lange auf eine Erhaltsmeldung gewartet wird.</summary>
    private static readonly TimeSpan Antwortfrist = TimeSpan.FromSeconds(30);

    /// <summary>Wie lange die Zusage des Betrachters abgewartet wird.</summary>
    private static readonly TimeSpan Zusagefrist = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Returns false when a message could not be sent, which ends the running send.
    /// </summary>
    private readonly Func<object, bool> _sende;
    private readonly Action<string> _melde;
    /// <summary>
    /// Set only from a valid offer until the send ends, so that Passt can match answers against it.
    /// </summary>
    private string? _laufendeId;
    /// <summary>
    /// Volatile because the decline handler writes it while the send loop reads it on another
    /// thread.
    /// </summary>
    private volatile bool _abgelehnt;
    private TaskCompletionSource<bool>? _zusage;
    private TaskCompletionSource<bool>? _bestaetigung;
    /// <summary>
    /// Serializes sends so that _zusage, _bestaetigung and _laufendeId belong to one transfer at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _einerNachDemAnderen = new(1, 1);
    private readonly CancellationTokenSource _ende = new();

    public DateiVersand(Func<object, bool> sende, Action<string> melde)
    {
        _sende = sende;
        _melde = melde;
    }

    public bool Bearbeite(string art, JsonElement w)
    {
        switch (art)
        {
            case "file-list":
                Liste();
                return true;

            case "file-open-folder":
                // Creates the folder first so that opening it works even before any file has
                // arrived.
                System.IO.Directory.CreateDirectory(DateiEmpfang.Ordner);
                Plattform.OeffneOrdner(DateiEmpfang.Ordner);
                return true;

            case "file-fetch":
                var name = w.TryGetProperty("name", out var p) ? p.GetString() : null;
                if (!string.IsNullOrWhiteSpace(name))
                    _ = System.Threading.Tasks.Task.Run(() => SendeAsync(name));
                return true;

            case "file-accept":
                // TrySetResult ignores a second answer and does nothing when no offer is waiting.
                if (Passt(w)) _zusage?.TrySetResult(true);
                return true;

            case "file-decline":
                // Also completes a pending acknowledgement wait with false, so the send loop stops
                // at its next check of _abgelehnt.
                if (Passt(w)) { _abgelehnt = true; _zusage?.TrySetResult(false); _bestaetigung?.TrySetResult(false); }
                return true;

            case "file-ack-down":
                _bestaetigung?.TrySetResult(true);
                return true;

            default:
                return false;
        }
    }

    /// <summary>Beendet jedes Warten und bricht einen laufenden Versand ab.</summary>
    public void Beende()
    {
        // Cancelling the token interrupts reads and delays in SendeAsync, which then ends quietly
        // through OperationCanceledException.
        _ende.Cancel();
        _zusage?.TrySetResult(false);
        _bestaetigung?.TrySetResult(false);
    }

    /// <summary>Eine Antwort mit Nummer gilt nur für den laufenden Versand mit derselben Nummer.</summary>
    private bool Passt(JsonElement w)
    {
        // Example: while "abc" runs, an answer with id "xyz" is ignored and one with "abc" counts;
        // an answer without an id, or one that arrives when no send is running, is accepted.
        if (w.TryGetProperty("id", out var id) && id.GetString() is { } gewuenscht && _laufendeId is { } lauft)
            return gewuenscht == lauft;
        return true; // ohne Nummer: einer ist unterwegs
    }

    // ---------- Liste ----------

    /// <summary>Meldet die Dateien des Austauschordners, neueste zuerst, ohne versteckte und
    /// unvollendete Stücke.</summary>
    private void Liste()
    {
        var ordner = DateiEmpfang.Ordner;
        try
        {
            Directory.CreateDirectory(ordner);
            var dateien = new DirectoryInfo(ordner).EnumerateFiles()
                .Where(f => !f.Name.StartsWith('.') && !f.Name.EndsWith(".teil", StringComparison.Ordinal))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new { name = f.Name, size = f.Length, modified = f.LastWriteTimeUtc })
                .ToArray();
            _sende(new { kind = "file-list-result", ordner, dateien });
        }
        catch (Exception ex)
        {
            // On error the peer still gets an empty list together with the error text.
            _sende(new { kind = "file-list-result", ordner, dateien = Array.Empty<object>(), fehler = ex.Message });
        }
    }

    /// <summary>Der Pfad einer Datei, die unmittelbar im Ordner liegt; sonst null.</summary>
    public static string? ZumLesen(string name, string ordner)
    {
        // Only the last path component is used, so "../x.pdf" and "a\x.pdf" both look up "x.pdf"
        // in the folder.
        var blatt = Path.GetFileName(name.Replace('\\', '/'));
        if (blatt.Length == 0 || blatt.Trim('.').Length == 0) return null;
        var pfad = Path.Combine(ordner, blatt);
        // The file must exist, and its full parent directory must equal the folder after a
        // trailing '/' is removed.
        return File.Exists(pfad) && Path.GetDirectoryName(Path.GetFullPath(pfad)) == Path.GetFullPath(ordner).TrimEnd('/')
            ? pfad : null;
    }

    // ---------- Senden ----------

    private async Task SendeAsync(string name)
    {
        await _einerNachDemAnderen.WaitAsync();
        // Created before the checks so that a rejection also carries an id.
        var id = Guid.NewGuid().ToString("N");
        try
        {
            var voll = ZumLesen(name, DateiEmpfang.Ordner);
            var info = voll is null ? null : new FileInfo(voll);
            if (info is null || info.Length <= 0 || info.Length > MaxDateigroesse)
            {
                var grund = info is null ? "Datei nicht gefunden"
                          : info.Length <= 0 ? "Die Datei ist leer (0 Byte)."
                          : $"Die Datei ist größer als {MaxDateigroesse / (1024 * 1024)} MB.";
                _sende(new { kind = "file-result", dir = "down", id, name, ok = false, text = grund });
                return;
            }

            _laufendeId = id;
            _abgelehnt = false;
            // Continuations run asynchronously, so the awaiting send does not run inline inside
            // the message handler that completes the source.
            _zusage = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            if (!_sende(new { kind = "file-offer", id, name = info.Name, size = info.Length })) return;
            if (!await WarteAsync(_zusage, Zusagefrist)) return; // abgelehnt, abgebrochen oder keine Antwort

            await using var strom = info.OpenRead();
            var puffer = new byte[StueckBytes];
            int seitBestaetigung = 0;
            var takt = new ElvaVik.Transport.WebRtc.Sendetakt();
            // Runs until end of file or until a decline sets _abgelehnt; a decline ends the loop
            // without an end message.
            while (!_abgelehnt)
            {
                var gelesen = await strom.ReadAsync(puffer, _ende.Token);
                if (gelesen == 0)
                {
                    _sende(new { kind = "file-end-down", id, name = info.Name, size = info.Length });
                    _melde($"Datei an den Support gesendet ({info.Length} Bytes)");
                    return;
                }

                // Sendetakt decides how long each chunk is held back; a zero wait sends at once.
                var warte = takt.Wartezeit(gelesen);
                if (warte > TimeSpan.Zero) await Task.Delay(warte, _ende.Token);

                // For the 16th chunk of a window, the acknowledgement source is created before
                // sending, so an acknowledgement that arrives right after the chunk finds the
                // current source.
                var bestaetigt = seitBestaetigung + 1 >= BestaetigungsFenster;
                if (bestaetigt) _bestaetigung = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                if (!_sende(new { kind = "file-chunk-down", id, data = Convert.ToBase64String(puffer, 0, gelesen) }))
                    return;

                if (++seitBestaetigung >= BestaetigungsFenster)
                {
                    seitBestaetigung = 0;
                    takt.FensterGesendet();
                    // With no acknowledgement within 30 seconds the send ends; if a decline caused
                    // the false result, the loop condition ends it instead.
                    if (_bestaetigung is { } b && !await WarteAsync(b, Antwortfrist) && !_abgelehnt)
                        return; // Erhaltsmeldung fehlt und keine Ablehnung kam
                    // Reports a full window of 16 × 12288 = 196608 bytes as acknowledged.
                    takt.Quittiert(StueckBytes * BestaetigungsFenster);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _melde("Datei nicht gesendet: " + ex.Message);
            // Any other failure reaches the peer as an end message with ok false.
            _sende(new { kind = "file-end-down", id, ok = false, text = ex.Message });
        }
        finally
        {
            // Cleared in every case, so late answers no longer match a finished send; the
            // semaphore release lets the next fetch start.
            _laufendeId = null;
            _einerNachDemAnderen.Release();
        }
    }

    private async Task<bool> WarteAsync(TaskCompletionSource<bool> warten, TimeSpan frist)
    {
        try
        {
            // Races the completion against a delay; a cancelled delay also completes first and so
            // yields false.
            var zuerst = await Task.WhenAny(warten.Task, Task.Delay(frist, _ende.Token));
            // True only when the source finished first and with true: accept and acknowledgement
            // give true, while decline and Beende give false.
            return zuerst == warten.Task && await warten.Task;
        }
        catch (OperationCanceledException) { return false; }
    }
}
