using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;

namespace ElvaVik.Shell.Windows;

/// <summary>
/// Misst Download und Upload über HTTPS gegen einen Geschwindigkeitsserver mit den Endpunkten
/// <c>__down?bytes=N</c> und <c>__up</c>.
/// </summary>
public sealed class HttpsDurchsatzprobe
{
    /// <summary>The address comes from ELVAVIK_DURCHSATZPROBE, else the public speed-test server.</summary>
    public static HttpsDurchsatzprobe Gemeinsam { get; } = new(
        Environment.GetEnvironmentVariable("ELVAVIK_DURCHSATZPROBE") is { Length: > 0 } adresse
            ? adresse : "https://speed.cloudflare.com/");

    /// <summary>Shorter transfers say more about the start of the connection than about its rate.</summary>
    private static readonly TimeSpan Mindestdauer = TimeSpan.FromSeconds(0.2);

    private static long _netzstand;

    static HttpsDurchsatzprobe()
        => NetworkChange.NetworkAddressChanged += (_, _) => Interlocked.Increment(ref _netzstand);

    /// <summary>Steigt, sobald sich die Netzadressen des Rechners ändern.</summary>
    public static long Netzstand => Interlocked.Read(ref _netzstand);

    private readonly Uri? _basis;
    private readonly HttpClient _http = new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.None })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    public HttpsDurchsatzprobe(string adresse)
        => _basis = Uri.TryCreate(adresse.TrimEnd('/') + "/", UriKind.Absolute, out var basis) ? basis : null;

    /// <summary>Megabit je Sekunde; null, wenn die Übertragung zu kurz war, um zu zählen.</summary>
    public static double? Mbit(long bytes, TimeSpan dauer)
        => bytes > 0 && dauer >= Mindestdauer ? bytes * 8 / dauer.TotalSeconds / 1_000_000 : null;

    /// <summary>Ein Download, dann ein Upload, jeder höchstens so lange, wie die Grenzen erlauben.</summary>
    public async Task<Durchsatzmessung?> MissAsync(Durchsatzgrenzen grenzen, CancellationToken ct)
    {
        if (_basis is null) return null;
        var beginn = DateTimeOffset.UtcNow;
        var download = await RichtungAsync(grenzen.Zeit, ct, async (frist, gezaehlt) =>
        {
            using var antwort = await _http.GetAsync(new Uri(_basis, "__down?bytes=" + grenzen.DownloadBytes),
                HttpCompletionOption.ResponseHeadersRead, frist);
            antwort.EnsureSuccessStatusCode();
            await using var strom = await antwort.Content.ReadAsStreamAsync(frist);
            var puffer = new byte[64 * 1024];
            int gelesen;
            while ((gelesen = await strom.ReadAsync(puffer, frist)) > 0) gezaehlt(gelesen);
        });
        var upload = await RichtungAsync(grenzen.Zeit, ct, async (frist, gezaehlt) =>
        {
            using var antwort = await _http.PostAsync(new Uri(_basis, "__up"), new Sendeinhalt(grenzen.UploadBytes, gezaehlt), frist);
            antwort.EnsureSuccessStatusCode();
        });
        return new Durchsatzmessung(beginn, DateTimeOffset.UtcNow, _basis.Host, download, upload);
    }

    /// <summary>
    /// The rate counts from the first byte on; the total time includes the request's start. A
    /// transfer cut by the time limit is measured up to there.
    /// </summary>
    private static async Task<Durchsatzrichtung> RichtungAsync(TimeSpan zeit, CancellationToken ct,
        Func<CancellationToken, Action<int>, Task> uebertrage)
    {
        using var frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
        frist.CancelAfter(zeit);
        var uhr = Stopwatch.StartNew();
        long bytes = 0;
        TimeSpan? erstes = null;
        var status = "gemessen";
        try
        {
            await uebertrage(frist.Token, n => { erstes ??= uhr.Elapsed; Interlocked.Add(ref bytes, n); });
        }
        catch (Exception) when (ct.IsCancellationRequested) { status = "abgebrochen"; }
        catch (Exception) when (frist.IsCancellationRequested) { }
        catch (Exception ausnahme) when (ausnahme is HttpRequestException or IOException) { status = "fehler"; }
        var gesamt = uhr.Elapsed;
        var dauer = gesamt - (erstes ?? gesamt);
        var mbit = status == "gemessen" ? Mbit(bytes, dauer) : null;
        return new Durchsatzrichtung(mbit is null && status == "gemessen" ? "zu-kurz" : status, mbit, bytes,
            dauer.TotalSeconds, gesamt.TotalSeconds);
    }

    /// <summary>Nullbytes in Stücken, jedes gezählt, sobald es geschrieben ist.</summary>
    private sealed class Sendeinhalt(long laenge, Action<int> gezaehlt) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream ziel, TransportContext? kontext, CancellationToken ct)
        {
            var puffer = new byte[64 * 1024];
            for (long rest = laenge; rest > 0;)
            {
                var stueck = (int)Math.Min(rest, puffer.Length);
                await ziel.WriteAsync(puffer.AsMemory(0, stueck), ct);
                gezaehlt(stueck);
                rest -= stueck;
            }
        }

        protected override Task SerializeToStreamAsync(Stream ziel, TransportContext? kontext)
            => SerializeToStreamAsync(ziel, kontext, CancellationToken.None);

        protected override bool TryComputeLength(out long length)
        {
            length = laenge;
            return true;
        }
    }
}
