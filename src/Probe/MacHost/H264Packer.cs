using System.Buffers.Binary;
using CoreMedia;
using CoreVideo;
using Foundation;
using VideoToolbox;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Kodiert Bilder mit VideoToolbox zu H.264 und gibt jede Zugriffseinheit im Annex-B-Format aus,
/// vor jedem Schlüsselbild mit SPS und PPS.
/// </summary>
internal sealed class H264Packer : IDisposable
{
    private static readonly byte[] Startcode = [0, 0, 0, 1];

    private readonly VTCompressionSession _sitzung;
    private readonly Action<byte[], bool> _paket;
    private readonly Action<byte[], bool, long> _ausgabe;
    private int _schluesselGewuenscht;

    /// <param name="paket">Every access unit with its keyframe flag.</param>
    /// <param name="ausgabe">Every access unit with its keyframe flag and the generation of its frame.</param>
    internal H264Packer(int breite, int hoehe, Action<byte[], bool> paket, int bitrate, int bildrate,
        Action<byte[], bool, long> ausgabe)
    {
        _paket = paket;
        _ausgabe = ausgabe;
        _sitzung = VTCompressionSession.Create(breite, hoehe, CMVideoCodecType.H264, Fertig)
            ?? throw new InvalidOperationException($"Kein H.264-Kodierer für {breite}×{hoehe}");
        // At least one keyframe every 30 seconds, no reordering, so each frame leaves as it comes.
        _sitzung.SetCompressionProperties(new VTCompressionProperties
        {
            RealTime = true,
            AllowFrameReordering = false,
            AverageBitRate = bitrate,
            ExpectedFrameRate = bildrate,
            MaxKeyFrameIntervalDuration = 30,
        });
        _sitzung.PrepareToEncodeFrames();
    }

    /// <summary>Das nächste gepackte Bild wird ein Schlüsselbild.</summary>
    internal void FordereSchluesselbild() => Interlocked.Exchange(ref _schluesselGewuenscht, 1);

    /// <summary>The generation travels with the frame through the encoder as its source reference.</summary>
    internal void Packe(CVPixelBuffer bild, CMTime zeit, long generation)
    {
        var optionen = Interlocked.Exchange(ref _schluesselGewuenscht, 0) != 0
            ? new NSDictionary { [VTEncodeFrameOptionKey.ForceKeyFrame] = new NSNumber(1) }
            : null;
        var status = _sitzung.EncodeFrame(bild, zeit, new CMTime(1, 30), optionen, (nint)generation, out _);
        // A frame that could not be encoded keeps a requested keyframe pending.
        if (status != VTStatus.Ok && optionen is not null) FordereSchluesselbild();
    }

    internal void Abschliessen() => _sitzung.CompleteFrames(CMTime.Invalid);

    private void Fertig(nint quelle, VTStatus status, VTEncodeInfoFlags info, CMSampleBuffer? puffer)
    {
        if (status != VTStatus.Ok || puffer?.GetDataBuffer() is not { } daten) return;
        var schluessel = puffer.GetSampleAttachments(false).FirstOrDefault()?.NotSync != true;
        var roh = new byte[(int)daten.DataLength];
        daten.CopyDataBytes(0, daten.DataLength, roh);
        using var einheit = new MemoryStream(roh.Length + 64);
        if (schluessel && puffer.GetVideoFormatDescription() is { } format)
        {
            // SPS and PPS first, so a viewer can start decoding at any keyframe.
            for (nuint i = 0; format.GetH264ParameterSet(i, out var anzahl, out _, out _) is { } satz; i++)
            {
                einheit.Write(Startcode);
                einheit.Write(satz);
                if (i + 1 >= anzahl) break;
            }
        }
        // Each NAL unit's 4-byte length becomes a start code.
        for (var stelle = 0; stelle + 4 <= roh.Length;)
        {
            var laenge = BinaryPrimitives.ReadInt32BigEndian(roh.AsSpan(stelle));
            if (laenge <= 0 || stelle + 4 + laenge > roh.Length) break;
            einheit.Write(Startcode);
            einheit.Write(roh, stelle + 4, laenge);
            stelle += 4 + laenge;
        }
        var bytes = einheit.ToArray();
        _paket(bytes, schluessel);
        _ausgabe(bytes, schluessel, quelle);
    }

    public void Dispose()
    {
        _sitzung.Invalidate();
        _sitzung.Dispose();
    }
}
