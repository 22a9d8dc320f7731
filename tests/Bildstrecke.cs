/*
 * Tests the desktop picture guard and the capture chooser. The guard reads the current generation
 * through a delegate, so the test moves it by changing a local. The chooser gets a factory that
 * throws for numbers in a set, and a fake capture that records keyframe requests and stops in a
 * shared log.
 */
using ElvaVik.Codec.Abstractions;
using ElvaVik.Probe.MacHost;

namespace ElvaVik.Probe.MacHost.Tests;

public class Bildstrecke
{
    [Fact]
    public void NurBilderDerAktuellenGenerationAbIhremSchluesselbildGehenHinaus()
    {
        long generation = 2;
        var schutz = new DesktopBildschutz(() => generation);
        var p = new EncodedFrame([1], false);
        var i = new EncodedFrame([2], true);
        // A P-frame before any keyframe of the generation is dropped. The keyframe is let through
        // stamped with its generation, and P-frames after it pass.
        Assert.Null(schutz.Markiere(p, 2));
        Assert.Equal(2, schutz.Markiere(i, 2)!.SchutzGeneration);
        Assert.NotNull(schutz.Markiere(p, 2));
        generation = 3;
        // A frame encoded before the change, and a P-frame of the new generation, are dropped.
        Assert.Null(schutz.Markiere(i, 2));
        Assert.Null(schutz.Markiere(p, 3));
        Assert.NotNull(schutz.Markiere(i, 3));

        var pixel = new byte[8];
        // Blackening writes each four-byte BGRA pixel as zero colour with full alpha 255.
        DesktopBildschutz.SchwaerzeBgra(pixel);
        Assert.Equal(new byte[] { 0, 0, 0, 255, 0, 0, 0, 255 }, pixel);
    }

    sealed class Quelle(int nummer, List<string> protokoll) : IDesktopAufnahme
    {
        public int Breite => 0;
        public int Hoehe => 0;
        public int Bilder => 0;
        public uint DisplayId => (uint)nummer;
        public DesktopBildbereich Bereich => default;
        public DesktopBildbereich Desktopbereich => default;
        public void FordereSchluesselbild() => protokoll.Add("schluessel " + nummer);
        public Task StoppeAsync() { protokoll.Add("stopp " + nummer); return Task.CompletedTask; }
    }

    [Fact]
    public async Task EinFehlgeschlagenerWechselKehrtZumVorigenOderZumErstenBildschirmZurueck()
    {
        var protokoll = new List<string>();
        var kaputt = new HashSet<int>();
        var wahl = new DesktopAufnahmewahl((n, _) => kaputt.Contains(n)
                ? throw new InvalidOperationException("kein Bildschirm " + n)
                : Task.FromResult<IDesktopAufnahme>(new Quelle(n, protokoll)),
            _ => { }, (_, _, _) => { }, protokoll.Add);
        await wahl.StarteAsync(99);
        kaputt.Add(1);
        // Switching to a broken display throws and keeps display 99. When 99 also fails on the way
        // back, the chooser falls back to display 0 and logs that the previous capture could not
        // be restored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => wahl.WechsleAsync(1, true));
        Assert.Equal(99, wahl.Nummer);
        kaputt.Add(99);
        await Assert.ThrowsAsync<InvalidOperationException>(() => wahl.WechsleAsync(1, true));
        Assert.Equal(0u, wahl.Aufnahme.DisplayId);
        Assert.Contains("Vorherige Aufnahme nicht wiederherstellbar: InvalidOperationException", protokoll);
    }
}
