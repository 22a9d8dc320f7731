/*
 * Measures throughput against a local throttled server and checks when the automatic measurement
 * is due and how measurements are averaged. The class shares one server instance as a fixture. The
 * clock is a TimeProvider that the test moves by hand, and the results file lives in a fresh
 * temporary folder, so each run starts with nothing stored.
 */
using System.Net;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost.Tests;

/// <summary>A speed-test server on this machine that sends and takes 4 KB every 10 ms.</summary>
public sealed class Geschwindigkeitsserver : IDisposable
{
    readonly HttpListener _hoerer = new();
    public string Adresse { get; }

    public Geschwindigkeitsserver()
    {
        Adresse = Start.FreieAdresse();
        _hoerer.Prefixes.Add(Adresse);
        _hoerer.Start();
        _ = Task.Run(async () =>
        {
            while (_hoerer.IsListening)
            {
                var k = await _hoerer.GetContextAsync();
                // Each request runs on its own task, so a slow transfer does not hold up the
                // accept loop. At 4096 bytes per 10 ms, both directions are capped near 409,600
                // bytes a second, about 3.3 Mbit/s.
                _ = Task.Run(async () =>
                {
                    var puffer = new byte[4096];
                    if (k.Request.Url!.AbsolutePath == "/__down")
                        for (long rest = long.Parse(k.Request.QueryString["bytes"]!); rest > 0; rest -= puffer.Length)
                        {
                            await k.Response.OutputStream.WriteAsync(puffer.AsMemory(0, (int)Math.Min(rest, puffer.Length)));
                            await Task.Delay(10);
                        }
                    else
                        while (await k.Request.InputStream.ReadAsync(puffer) > 0) await Task.Delay(10);
                    k.Response.Close();
                });
            }
        });
    }

    public void Dispose() => _hoerer.Close();
}

public class Durchsatz : IClassFixture<Geschwindigkeitsserver>
{
    static readonly Durchsatzgrenzen Klein = new(100_000, 100_000, TimeSpan.FromSeconds(5));
    readonly Geschwindigkeitsserver _server;
    public Durchsatz(Geschwindigkeitsserver server) => _server = server;

    sealed class Uhr : TimeProvider
    {
        public DateTimeOffset Jetzt = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Jetzt;
    }

    [Fact]
    public async Task DieAutomatikMisstSpeichertUndWartetBisZurNaechstenFaelligkeit()
    {
        var datei = Path.Combine(Directory.CreateTempSubdirectory().FullName, "durchsatz.json");
        var uhr = new Uhr();
        var probe = new HttpsDurchsatzprobe(_server.Adresse);
        // Each call builds a fresh automatic on the same file and clock, so a second instance must
        // learn the last measurement from the file.
        Durchsatzautomatik Neu() => new(datei, () => new Durchsatznetz("netz", false, true), (_, ct) => probe.MissAsync(Klein, ct), uhr, () => 0);

        var messung = await Neu().MissFallsFaelligAsync();
        Assert.Equal("gemessen", messung!.Download.Status);
        // The download stops at the 100_000 bytes of Klein. The upload rate falls within 0.1 to 10
        // Mbit/s, around the server's roughly 3.3 Mbit/s.
        Assert.Equal(100_000, messung.Download.Bytes);
        Assert.Equal("gemessen", messung.Upload.Status);
        Assert.InRange(messung.Upload.Mbit!.Value, 0.1, 10);

        // A new instance finds the stored measurement, and nothing is due for six hours.
        var zweite = Neu();
        Assert.Null(await zweite.MissFallsFaelligAsync());
        Assert.Equal(messung, zweite.Aktuell);
        Assert.NotNull(await zweite.MissFallsFaelligAsync(erzwingen: true));

        // A corrupt or oversized file is taken as an attempt now.
        File.WriteAllText(datei, "{kaputt");
        // Seven hours would make a measurement due, yet the corrupt file counts as an attempt now,
        // so nothing runs. The oversized file does the same, and a measurement runs again only six
        // hours later.
        uhr.Jetzt = uhr.Jetzt.AddHours(7);
        Assert.Null(await zweite.MissFallsFaelligAsync());
        File.WriteAllText(datei, new string(' ', 70_000));
        Assert.Null(await zweite.MissFallsFaelligAsync());
        uhr.Jetzt = uhr.Jetzt.AddHours(6);
        Assert.NotNull(await zweite.MissFallsFaelligAsync());
    }

    [Fact]
    public async Task EineAbgebrocheneProbeMeldetAbgebrochen()
    {
        // At about 400 KB/s the 100_000-byte download needs some 250 ms, so the 100 ms
        // cancellation cuts it short.
        using var abbruch = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        var messung = await new HttpsDurchsatzprobe(_server.Adresse).MissAsync(Klein, abbruch.Token);
        Assert.Equal("abgebrochen", messung!.Download.Status);
        Assert.Null(messung.Download.Mbit);
        Assert.Equal("abgebrochen", messung.Upload.Status);

        // Port 1 refuses the connection, which counts as an error for each direction. An
        // unparsable address gives no measurement at all.
        var verweigert = await new HttpsDurchsatzprobe("http://127.0.0.1:1/").MissAsync(Klein, default);
        Assert.Equal("fehler", verweigert!.Download.Status);
        Assert.Null(await new HttpsDurchsatzprobe("kein url").MissAsync(Klein, default));
    }

    [Fact]
    public void FaelligkeitUndMittelwert()
    {
        var jetzt = DateTimeOffset.UtcNow;
        Assert.True(Durchsatzautomatik.Faellig(jetzt, null, null, true));
        // Five hours after the second argument nothing is due, and six hours after it a
        // measurement is. With the final flag set, a third argument 20 hours back holds the
        // measurement off, while one 25 hours back does not.
        Assert.False(Durchsatzautomatik.Faellig(jetzt, jetzt.AddHours(-5), null, false));
        Assert.True(Durchsatzautomatik.Faellig(jetzt, jetzt.AddHours(-6), null, false));
        Assert.False(Durchsatzautomatik.Faellig(jetzt, jetzt.AddHours(-25), jetzt.AddHours(-20), true));
        Assert.True(Durchsatzautomatik.Faellig(jetzt, jetzt.AddHours(-25), jetzt.AddHours(-25), true));

        Durchsatzmessung M(string status, long bytes, double s) => new(jetzt, jetzt.AddSeconds(s), "x",
            new Durchsatzrichtung(status, null, bytes, s, s), new Durchsatzrichtung("gemessen", null, bytes, s, null));
        // The status is gemessen even though one input was too short, while any fehler input makes
        // the average fehler. The upload's total seconds stay null because every input had none,
        // and an empty list throws.
        var mittel = Durchsatzautomatik.Mittelwert([M("zu-kurz", 100_000, 0.1), M("gemessen", 150_000, 0.4)]);
        // Total bytes over total seconds: 250 KB in half a second are 4 Mbit/s.
        Assert.Equal(4.0, mittel.Download.Mbit!.Value, 6);
        Assert.Equal("gemessen", mittel.Download.Status);
        Assert.Null(mittel.Upload.GesamtSekunden);
        Assert.Equal("fehler", Durchsatzautomatik.Mittelwert([M("fehler", 1, 1), M("gemessen", 1, 1)]).Download.Status);
        Assert.Throws<ArgumentOutOfRangeException>(() => Durchsatzautomatik.Mittelwert([]));
    }
}
