/*
 * Tests for the Mac host's video path: an H264Packer fed one blank BGRA pixel buffer is checked
 * for keyframe flags, passed-through generations and NAL unit layout. A DesktopAufnahmewahl is
 * then started, switched and stopped while live frames flow into a concurrent queue. The second
 * test shares a generation counter with the capture through Interlocked, so changing it mid-run
 * must show up in the frames that follow.
 */
using System.Collections.Concurrent;
using CoreMedia;
using CoreVideo;
using ElvaVik.Probe.MacHost;

namespace ElvaVik.Probe.MacHost.Tests;

public class Video
{
    /// <summary>The NAL unit types of an access unit, each behind its start code (the blank picture holds none of its own).</summary>
    static int[] Arten(byte[] einheit) => Enumerable.Range(0, einheit.Length - 4)
        .Where(i => einheit.AsSpan(i, 4).SequenceEqual(new byte[] { 0, 0, 0, 1 })).Select(i => einheit[i + 4] & 0x1F).ToArray();

    [Fact]
    public void DerPackerSetztSpsUndPpsVorSchluesselbilderUndGibtDieGenerationWeiter()
    {
        var aus = new List<(byte[] Bytes, bool Schluessel, long Generation)>();
        using var packer = new H264Packer(64, 32, (_, _) => { }, 1000, 30, (b, s, g) => aus.Add((b, s, g)));
        using var bild = new CVPixelBuffer(64, 32, CVPixelFormatType.CV32BGRA);
        packer.Packe(bild, new CMTime(0, 30), 4);
        packer.Packe(bild, new CMTime(1, 30), 4);
        // The request forces the third frame to be a keyframe, giving flags true, false, true,
        // while each frame keeps the generation handed to Packe (4, 4, 5).
        packer.FordereSchluesselbild();
        packer.Packe(bild, new CMTime(2, 30), 5);
        Assert.Equal([true, false, true], aus.Select(a => a.Schluessel));
        Assert.Equal([4L, 4, 5], aus.Select(a => a.Generation));
        // Each keyframe carries SPS and PPS before its IDR slice; other frames only their slice.
        Assert.Equal([[7, 8, 5], [1], [7, 8, 5]], aus.Select(a => Arten(a.Bytes)));
    }

    [Fact]
    public async Task DieWahlSchaltetZwischenBildschirmenUndVerbundUndVerwirftAbgeloesteBilder()
    {
        long generation = 0;
        var aus = new ConcurrentQueue<(byte[] Bytes, bool Schluessel, long Generation)>();
        var wahl = new DesktopAufnahmewahl((n, a) => Aufnahme.StarteDesktopAsync(n, a, () => Interlocked.Read(ref generation), _ => { }),
            _ => { }, (b, s, g) => aus.Enqueue((b, s, g)), _ => { });
        // Runs a step, then clears the queue so frames from before and during the step are
        // dropped, and snapshots what arrives in the next 300 ms.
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
            // Index 0 gives display id 1, and 300 ms of capture must yield between 3 and 20
            // frames.
            Assert.InRange(erster.Length, 3, 20);

            await Nach(() => wahl.WechsleAsync(1, true));
            Assert.Equal(2u, wahl.Aufnahme.DisplayId);
            // Index 99 switches to the composite capture, reported here as 1920 by 540.
            var verbund = await Nach(() => wahl.WechsleAsync(99, true));
            Assert.True(wahl.Aufnahme.IstVerbund);
            Assert.Equal((1920, 540), (wahl.Aufnahme.Breite, wahl.Aufnahme.Hoehe));
            Assert.NotEmpty(verbund);

            // Protection turns the generation odd: the next frame is a keyframe of that generation.
            var geschuetzt = await Nach(() => { Interlocked.Exchange(ref generation, 1); return Task.CompletedTask; });
            var erstes = geschuetzt.First(a => a.Generation == 1);
            Assert.True(erstes.Schluessel);
        }
        finally { await wahl.StoppeAsync(); }
        // After stopping, one pause lets frames already in flight land, the queue is cleared, and
        // a second pause must bring no new frame.
        await Task.Delay(100);
        aus.Clear();
        await Task.Delay(100);
        Assert.Empty(aus);
    }
}
