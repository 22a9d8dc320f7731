using ElvaVik.Codec.Abstractions;

namespace ElvaVik.Probe.MacHost;

/// <summary>Endstufe nach dem Kodieren: nur Bilder der aktuellen Generation gehen hinaus.
/// Eine Generation beginnt mit ihrem Schlüsselbild; P-Bilder einer Generation erst danach.</summary>
public sealed class DesktopBildschutz
{
    private Func<long> _generation;
    /// <summary>
    /// -1 means no generation has begun, so every frame is dropped until the first keyframe.
    /// </summary>
    private long _ausgegeben;

    public DesktopBildschutz(Func<long> generation)
    { _generation = generation; _ausgegeben = -1; }

    /// <summary>Füllt einen BGRA-Puffer mit deckendem Schwarz.</summary>
    public static void SchwaerzeBgra(Span<byte> pixel)
    {
        // Each pixel is 4 bytes. An 8-byte buffer is two pixels, with alpha set to 255 at index 3
        // and 7.
        if (pixel.Length % 4 != 0) throw new ArgumentException("BGRA-Puffer unvollständig", nameof(pixel));
        pixel.Clear();
        for (int i = 3; i < pixel.Length; i += 4) pixel[i] = 255;
    }

    public EncodedFrame Markiere(EncodedFrame bild, long eingangsGeneration)
    {
        // Ein während des Kodierens abgelöstes Bild fällt raus.
        if (eingangsGeneration != _generation() || (_ausgegeben != eingangsGeneration && !bild.IsKeyframe))
            return null;
        // A generation starts with its keyframe. For example, once the keyframe of generation 5
        // passes, P-frames of 5 pass too. A P-frame from a new generation 6 is dropped until 6
        // sends its keyframe.
        _ausgegeben = eingangsGeneration;
        return bild with { SchutzGeneration = eingangsGeneration };
    }
}
