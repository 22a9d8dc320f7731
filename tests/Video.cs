using System.Collections.Concurrent;
using CoreMedia;
using CoreVideo;
using ElvaVik.Probe.MacHost;

namespace ElvaVik.Probe.MacHost.Tests;

public class Video
{
    static bool MitSps(byte[] einheit) => einheit.AsSpan(0, 5).SequenceEqual(new byte[] { 0, 0, 0, 1, 0x67 });

    /// <summary>Width and height as the stand-in encoder writes them into its SPS.</summary>
    static (int, int) Mass(byte[] einheit) => (einheit[8] << 8 | einheit[9], einheit[10] << 8 | einheit[11]);

    [Fact]
    public void DerPackerSetztSpsUndPpsVorSchluesselbilderUndGibtDieGenerationWeiter()
    {
        var aus = new List<(byte[] Bytes, bool Schluessel, long Generation)>();
        using var packer = new H264Packer(64, 32, (_, _) => { }, 1000, 30, (b, s, g) => aus.Add((b, s, g)));
        using var bild = new CVPixelBuffer(64, 32, CVPixelFormatType.CV32BGRA);
        packer.Packe(bild, new CMTime(0, 30), 4);
        packer.Packe(bild, new CMTime(1, 30), 4);
        packer.FordereSchluesselbild();
        packer.Packe(bild, new CMTime(2, 30), 5);
        Assert.Equal([true, false, true], aus.Select(a => a.Schluessel));
        Assert.Equal([4L, 4, 5], aus.Select(a => a.Generation));
        Assert.True(MitSps(aus[0].Bytes));
        Assert.Equal((64, 32), Mass(aus[0].Bytes));
        // SPS, PPS, then the IDR slice, each behind a start code.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x68 }, aus[0].Bytes[12..17]);
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x41 }, aus[1].Bytes[..5]);
        Assert.True(MitSps(aus[2].Bytes));
    }

    [Fact]
    public async Task DieWahlSchaltetZwischenBildschirmenUndVerbundUndVerwirftAbgeloesteBilder()
    {
        long generation = 0;
        var aus = new ConcurrentQueue<(byte[] Bytes, bool Schluessel, long Generation)>();
        var wahl = new DesktopAufnahmewahl((n, a) => Aufnahme.StarteDesktopAsync(n, a, () => Interlocked.Read(ref generation), _ => { }),
            _ => { }, (b, s, g) => aus.Enqueue((b, s, g)), _ => { });
        async Task<(byte[] Bytes, bool Schluessel, long Generation)[]> Nach(Func<Task> schritt)
        {
            await schritt();
            aus.Clear();
            await Task.Delay(300);
            return aus.ToArray();
        }
        try
        {
            var erster = await Nach(() => wahl.StarteAsync(0));
            Assert.Equal(1u, wahl.Aufnahme.DisplayId);
            Assert.InRange(erster.Length, 3, 20);

            await Nach(() => wahl.WechsleAsync(1, true));
            Assert.Equal(2u, wahl.Aufnahme.DisplayId);
            var verbund = await Nach(() => wahl.WechsleAsync(99, true));
            Assert.True(wahl.Aufnahme.IstVerbund);
            Assert.Equal((1920, 540), (wahl.Aufnahme.Breite, wahl.Aufnahme.Hoehe));
            // Every keyframe after a switch is the new source's: the joint picture is 1920×540.
            Assert.All(verbund.Where(a => a.Schluessel), a => Assert.Equal((1920, 540), Mass(a.Bytes)));
            Assert.NotEmpty(verbund);

            // Protection turns the generation odd: the next frame is a keyframe of that generation.
            var geschuetzt = await Nach(() => { Interlocked.Exchange(ref generation, 1); return Task.CompletedTask; });
            var erstes = geschuetzt.First(a => a.Generation == 1);
            Assert.True(erstes.Schluessel);
        }
        finally { await wahl.StoppeAsync(); }
        await Task.Delay(100);
        aus.Clear();
        await Task.Delay(100);
        Assert.Empty(aus);
    }
}
