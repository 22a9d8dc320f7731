/*
 * Measures network throughput in the background and stores the latest result per network in a
 * small JSON file. MissFallsFaelligAsync identifies the current network, holds a lock file, reads
 * the stored state and decides with Faellig whether a run is due. It records the attempt before
 * probing, runs one or several probes and writes and publishes the result. LaufeAsync drives this
 * once a minute and marks user activity through a ".aktiv" file, which Beschaeftigt tests across
 * processes. Aktuell shows a result only while the generation it was published under still matches
 * the current one.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElvaVik.Shell.Windows;

public sealed class Durchsatzautomatik
{
    /// <summary>
    /// Shared instance whose state lives in an ElvaVik folder under the local application data
    /// directory.
    /// </summary>
    public static Durchsatzautomatik Gemeinsam { get; } = Erzeuge(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElvaVik",
        "durchsatz-v1.json"));
    /// <summary>
    /// Small probe sizes used on cost-sparing networks; the sparse loop derives a doubled variant
    /// from it.
    /// </summary>
    public static readonly Durchsatzgrenzen KleineProbe = new(524_288, 262_144, TimeSpan.FromSeconds(8));
    private string _datei;
    private readonly TimeProvider _uhr;
    private readonly Func<long> _generation;
    private Func<Durchsatznetz> _netz;
    private Durchsatzmessung? _aktuell;
    private long _netzstand;
    private Func<Durchsatzgrenzen, CancellationToken, Task<Durchsatzmessung?>> _messen;

    public Durchsatzautomatik(string datei, Func<Durchsatznetz> netz,
        Func<Durchsatzgrenzen, CancellationToken, Task<Durchsatzmessung?>> messen, TimeProvider? uhr = null,
        Func<long>? netzstand = null)
    {
        _datei = datei;
        _netz = netz;
        _messen = messen;
        _uhr = uhr ?? TimeProvider.System;
        _generation = netzstand ?? (() => HttpsDurchsatzprobe.Netzstand);
        // -1 marks that nothing has been published yet, which the generation check in
        // MissFallsFaelligAsync relies on.
        _netzstand = -1;
    }

    public static Durchsatzautomatik Erzeuge(string datei) => new(datei, Systemnetz,
        (g, ct) => HttpsDurchsatzprobe.Gemeinsam.MissAsync(g, ct));

    /// <summary>
    /// Reads the generation first and the value second, the reverse of the write order in
    /// Publiziere, so a value is handed out only while its generation still matches the current
    /// one.
    /// </summary>
    public Durchsatzmessung? Aktuell => Interlocked.Read(ref _netzstand) == _generation()
        ? Volatile.Read(ref _aktuell)
        : null;

    // Ist ein neuer Lauf fällig.
    public static bool Faellig(DateTimeOffset jetzt, DateTimeOffset? versuch, DateTimeOffset? sparversuch, bool sparsam)
    {
        // A null age makes the comparison below false, but that branch is only reached when an
        // attempt exists. Example: an attempt 5 h ago on a normal network gives 5 h < 6 h, so the
        // method returns false.
        var alter = versuch == null ? null : jetzt - versuch;
        if (versuch != null && !(alter >= TimeSpan.FromHours(sparsam ? 24 : 6))) return false;
        // With no earlier attempt, or on a normal network, it is due. On a sparing network the
        // separate sparse attempt must also be at least 24 h old: 10 h returns false.
        if (!sparsam || sparversuch == null) return true;
        var sparalter = jetzt - sparversuch;
        return sparalter >= TimeSpan.FromHours(24);
    }

    // Genau ein Programm schreibt den Stand vor und nach der Probe.
    public async Task<Durchsatzmessung?> MissFallsFaelligAsync(bool erzwingen = false, CancellationToken ct = default,
        bool nurLaden = false)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var netz = _netz();
            var netzstand = _generation();
            // The ".sperre" file is opened without sharing and held until the method returns,
            // including while probing; a second caller gets an IOException and ends in the catch
            // below.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_datei))!);
            using var sperre = new FileStream(_datei + ".sperre", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            Ablage? von;
            try { von = Lies(); }
            catch (JsonException)
            {
                // Ein defekter Messstand ist reproduzierbarer Rohdatenverlust:
                // einmalig verbrauchen, nicht bei jedem künftigen Start streng sperren.
                var verbraucht = _uhr.GetUtcNow();
                // Both attempt times are set to now, so Faellig treats the corrupt state as a
                // fresh attempt and waits 6 h or 24 h instead of probing on every start.
                von = new Ablage(netz.Kennung, verbraucht, verbraucht, null);
                Schreibe(von);
            }
            // Runs only after an earlier publish; a changed generation since then drops the stored
            // measurement.
            if (von != null && Interlocked.Read(ref _netzstand) >= 0 && _netzstand != netzstand)
            {
                von = von with { Messung = null }; // vorheriges WLAN nie als aktuell zeigen
                Schreibe(von);
            }
            // A stored result counts only for the same network ID; otherwise null is published,
            // which still refreshes the generation.
            Publiziere(von?.Netz == netz.Kennung ? von.Messung : null, netzstand);
            if (nurLaden) return null;
            if (!netz.Erlaubt)
                return erzwingen ? Status("kosten") : null;
            if (!erzwingen && (Beschaeftigt() ||
                !Faellig(_uhr.GetUtcNow(), von?.VersuchUtc, von?.SparversuchUtc, netz.Sparsam)))
                return null;
            var jetzt = _uhr.GetUtcNow();
            // Eine noch laufende oder gleichzeitige Service-Probe belegt dasselbe
            // Messfenster; die nachfolgende UI-Anzeige darf dafür nicht negativ
            // bis zum nächsten Lauf aussehen.
            var stand = new Ablage(netz.Kennung, jetzt, netz.Sparsam ? jetzt : von?.SparversuchUtc,
                von?.Netz == netz.Kennung ? von.Messung : null);
            Schreibe(stand);
            var proben = new List<Durchsatzmessung>(3);
            // Sparing networks get up to three small probes; other networks get one normal probe.
            int maxprobe = netz.Sparsam ? 3 : 1;
            var grenzen = netz.Sparsam ? KleineProbe : Durchsatzgrenzen.Normal;
            for (int i = 0; i < maxprobe; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Each round stops if the network, its generation or the activity state changed.
                if (_netz() != netz || netzstand != _generation() || (!erzwingen && Beschaeftigt()))
                    return null;
                var einzel = await _messen(grenzen, ct).ConfigureAwait(false);
                if (einzel == null) return null;
                proben.Add(einzel);
                // An aborted direction ends the series, keeping the probes collected so far.
                if (einzel.Download.Status == "abgebrochen" || einzel.Upload.Status == "abgebrochen") break;
                if (netz.Sparsam && i == 0 && (einzel.Download.Status == "zu-kurz" ||
                                               einzel.Upload.Status == "zu-kurz"))
                {
                    // If the first small probe was too short, sizes double to 1,048,576 and
                    // 524,288 bytes, and maxprobe 2 allows exactly one more probe.
                    grenzen = KleineProbe with
                    {
                        DownloadBytes = 2 * KleineProbe.DownloadBytes,
                        UploadBytes = 2 * KleineProbe.UploadBytes,
                    };
                    maxprobe = 2;
                }
            }
            ct.ThrowIfCancellationRequested();
            if (_netz() != netz || netzstand != _generation()) return null;
            // At least one probe exists here, since every path that adds none returns earlier.
            var messung = netz.Sparsam ? Mittelwert(proben) : proben[0];
            Schreibe(stand with { Messung = messung });
            Publiziere(messung, netzstand);
            return messung;
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException or JsonException)
        {
            // Eine hintergrundseitige Eintragung darf den Start unter keinem
            // Windows-Zugriffs-, Storagebus-, Volume- oder Security-Zustand scheitern.
            return erzwingen ? Status("fehler") : null;
        }
    }

    /// <summary>
    /// Placeholder result carrying the reason code in both directions, with zero bytes and seconds.
    /// </summary>
    private Durchsatzmessung Status(string code) => new(_uhr.GetUtcNow(), _uhr.GetUtcNow(),
        "speed.cloudflare.com", new Durchsatzrichtung(code, null, 0, 0, null),
        new Durchsatzrichtung(code, null, 0, 0, null));

    private void Publiziere(Durchsatzmessung? wert, long generation)
    {
        Volatile.Write(ref _aktuell, wert);
        Interlocked.Exchange(ref _netzstand, generation);
    }

    private sealed record Ablage(string Netz, DateTimeOffset VersuchUtc, DateTimeOffset? SparversuchUtc,
        Durchsatzmessung? Messung);

    private Ablage? Lies()
    {
        if (!File.Exists(_datei)) return null;
        // Files over 64,000 bytes, like empty ones, are treated as corrupt and handled by the
        // caller.
        if (new FileInfo(_datei).Length > 64_000)
            throw new JsonException("Messstand zu groß");
        return JsonSerializer.Deserialize<Ablage>(File.ReadAllText(_datei))
            ?? throw new JsonException("Messstand leer");
    }

    private void Schreibe(Ablage stand)
    {
        // Journal zuerst stabil ablegen, erst danach atomar umbenennen. Sonst
        // kann ein früher Start den verbrauchten 24-h/6-h-Versuch verlieren.
        var temp = _datei + ".neu";
        // Writes to ".neu" and forces it to disk before renaming over the real file, so a reader
        // sees either the old or the complete new state.
        using (var datei = new FileStream(temp,
            FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(datei, stand);
            datei.Flush(true);
        }
        File.Move(temp, _datei, overwrite: true);
    }

    public static Durchsatzmessung Mittelwert(IReadOnlyList<Durchsatzmessung> proben)
    {
        // Accepts 1 to 3 probes, matching the sparse loop's maximum.
        if (proben.Count is < 1 or > 3) throw new ArgumentOutOfRangeException(nameof(proben));
        // Spans from the first probe's start to the last probe's end. Bytes and seconds are
        // summed, so 1,000,000 bytes in 1 s plus 3,000,000 bytes in 3 s become 4,000,000 bytes in
        // 4 s for one rate.
        return new Durchsatzmessung(proben[0].BeginnUtc, proben[^1].EndeUtc,
            "speed.cloudflare.com",
            Summe(proben.Select(p => p.Download)), Summe(proben.Select(p => p.Upload)));
    }

    /// <summary>
    /// Prüft jede Sekunde den Ruhezustand und startet höchstens einmal je Minute
    /// einen Lauf; "ruhig" meldet, ob gemessen werden darf.
    /// </summary>
    public async Task LaufeAsync(Func<Task<bool>> ruhig, CancellationToken ct)
    {
        using var takt = new PeriodicTimer(TimeSpan.FromSeconds(1), _uhr);
        CancellationTokenSource? messabbruch = null;
        Task<Durchsatzmessung?>? lauf = null;
        FileStream? arbeitszug = null;
        DateTimeOffset naechste = DateTimeOffset.MinValue;
        try
        {
            while (true)
            {
                var ruhe = await ruhig().ConfigureAwait(false);
                if (ruhe)
                {
                    // While quiet, the ".aktiv" handle is released so Beschaeftigt can open it
                    // exclusively again.
                    arbeitszug?.Dispose(); arbeitszug = null;
                }
                else if (arbeitszug == null) arbeitszug = MarkiereAktiv();
                var frei = ruhe && !Beschaeftigt();
                // Loss of quiet cancels a running probe through its linked token.
                if (!frei) messabbruch?.Cancel();
                if (lauf != null && lauf.IsCompleted)
                {
                    await Beobachte(lauf).ConfigureAwait(false);
                    lauf = null;
                    messabbruch?.Dispose();
                    messabbruch = null;
                }
                if (lauf == null && _uhr.GetUtcNow() >= naechste)
                {
                    // Runs start at most once per minute; when not free they only load and publish
                    // stored state.
                    naechste = _uhr.GetUtcNow().AddMinutes(1);
                    messabbruch = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    lauf = Task.Run(() => MissFallsFaelligAsync(false, messabbruch.Token, !frei), ct);
                }
                if (!await takt.WaitForNextTickAsync(ct).ConfigureAwait(false)) break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ausnahme)
        {
            Trace.WriteLine("Durchsatzautomatik beendet: " + ausnahme.GetType().Name);
        }
        finally
        {
            messabbruch?.Cancel();
            // Waits for a started run during shutdown so the lock and state file are released
            // before returning.
            if (lauf != null) await Beobachte(lauf).ConfigureAwait(false);
            messabbruch?.Dispose();
            arbeitszug?.Dispose();
        }
    }

    private static async Task Beobachte(Task lauf)
    {
        // Cancellations are expected here; other failures are only traced, so the loop keeps
        // running.
        try { await lauf.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ausnahme) { Trace.WriteLine("Durchsatzmessung beendet: " + ausnahme.GetType().Name); }
    }

    private FileStream? MarkiereAktiv()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_datei))!);
            return new FileStream(_datei + ".aktiv", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.ReadWrite);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            // Without the marker the loop retries on its next tick, since arbeitszug stays null.
            return null;
        }
    }

    private bool Beschaeftigt()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_datei))!);
            // An exclusive open succeeds only when no one holds the marker; any IO or access
            // failure counts as busy.
            using var _ = new FileStream(_datei + ".aktiv", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Any cost value other than 1, or a mobile interface, counts as cost-sparing; the value 0 from
    /// Kosten is therefore sparing.
    /// </summary>
    public static bool Kostensparsam(uint kosten, bool mobil) => mobil || kosten != 1;

    internal static Durchsatzrichtung Summe(IEnumerable<Durchsatzrichtung> werte)
    {
        var liste = werte.ToArray();
        long bytes = liste.Sum(r => r.Bytes);
        double sekunden = liste.Sum(r => r.Sekunden);
        // The first status other than "gemessen" or "zu-kurz" becomes the overall status and
        // suppresses the rate.
        var fehler = liste.FirstOrDefault(r => r.Status is not ("gemessen" or "zu-kurz"));
        var mbit = fehler == null ? HttpsDurchsatzprobe.Mbit(bytes, TimeSpan.FromSeconds(sekunden)) : null;
        // A total is given only when every entry has a positive, finite value.
        double? gesamt = liste.All(r => r.GesamtSekunden is double wert && wert > 0 && double.IsFinite(wert))
            ? liste.Sum(r => r.GesamtSekunden!.Value) : null;
        return new Durchsatzrichtung(fehler?.Status ?? (mbit == null ? "zu-kurz" : "gemessen"),
            mbit, bytes, sekunden, gesamt);
    }

    /// <summary>
    /// Allowed only when none of the masked bits are set; 0 always passes.
    /// </summary>
    public static bool KostenErlauben(uint kosten) =>
        (kosten & 0xD0000u) == 0;

    private static Durchsatznetz Systemnetz()
    {
        try
        {
            // Sorting by ID keeps the hash input stable across calls.
            var netze = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) &&
                            n.GetIPProperties().GatewayAddresses.Count > 0)
                .OrderBy(n => n.Id, StringComparer.Ordinal)
                .ToArray();
            // Without a usable interface there is an empty ID, cost-sparing, and not allowed, so
            // no probe runs.
            if (netze.Length == 0) return new Durchsatznetz("", true, false);
            bool mobil = netze.Any(n => n.NetworkInterfaceType is NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2);
            // Nur Schnittstelle, Gateway und Adresse einbeziehen. Ein
            // neuer DNS-Server zum vorhandenen Router ist kein neues Netz.
            var roh = string.Join("|", netze.Select(n => n.Id + ":" +
                string.Join(",", n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString())) + ":" +
                string.Join(",", n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).Order(StringComparer.Ordinal))));
            // Die Netzkennung ist nur ein lokaler Digest.
            string kennung = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(roh)));
            var kosten = Kosten();
            return new Durchsatznetz(kennung, Kostensparsam(kosten, mobil), KostenErlauben(kosten));
        }
        catch (Exception ausnahme) when (ausnahme is NetworkInformationException or InvalidOperationException)
        {
            return new Durchsatznetz("", true, false);
        }
    }

    // COM-Lebensdauer eines einmaligen Lesers liegt ausschließlich hier.
    private static uint Kosten()
    {
        // Off Windows the cost is 0, which counts as allowed and sparing.
        if (!OperatingSystem.IsWindows()) return 0;
        object? manager = null;
        try
        {
            manager = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true)!);
            ((INetworkCostManager)manager!).GetCost(out var werte, IntPtr.Zero);
            return werte;
        }
        catch (Exception ausnahme) when (ausnahme is COMException or InvalidCastException or PlatformNotSupportedException)
        {
            return 0;
        }
        finally
        {
            // The COM object is released here whether GetCost succeeded or failed.
            if (manager != null && Marshal.IsComObject(manager)) Marshal.ReleaseComObject(manager);
        }
    }

    /// <summary>
    /// Minimal COM view; Kosten calls only GetCost and passes IntPtr.Zero as the second argument.
    /// </summary>
    [ComImport, Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        void GetCost(out uint kosten, nint ziel);
    }
}
