// Stand-in for VideoToolbox's hardware H.264 encoder (a device). Each frame comes back as length-prefixed
// NAL units: an IDR slice for the first frame, forced and interval keyframes, else a non-IDR slice, whose
// payload is a few sampled bytes of the frame. The format description holds an SPS and a PPS. Not a real codec.
using System.Buffers.Binary;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace VideoToolbox
{
    public enum VTStatus { Ok = 0, Parameter = -12902, InvalidSession = -12903 }

    [Flags]
    public enum VTEncodeInfoFlags : uint { None = 0, Asynchronous = 1, FrameDropped = 2 }

    public static class VTEncodeFrameOptionKey
    {
        public const string ForceKeyFrame = "ForceKeyFrame";
    }

    public sealed class VTCompressionProperties
    {
        public bool RealTime { get; set; }
        public bool AllowFrameReordering { get; set; }
        public int AverageBitRate { get; set; }
        public double ExpectedFrameRate { get; set; }
        public double MaxKeyFrameIntervalDuration { get; set; }
    }

    public sealed unsafe class VTCompressionSession : NSObject
    {
        public delegate void VTCompressionOutputCallback(nint sourceFrame, VTStatus status, VTEncodeInfoFlags flags, CMSampleBuffer? buffer);

        readonly VTCompressionOutputCallback _rueckruf;
        readonly CMVideoFormatDescription _format;
        VTCompressionProperties _eigenschaften = new();
        double? _letzterSchluessel;
        bool _ungueltig;

        VTCompressionSession(int breite, int hoehe, VTCompressionOutputCallback rueckruf)
        {
            _rueckruf = rueckruf;
            // SPS: NAL type 7, profile Main (77), level 4.0, then width and height in 16-bit words.
            var sps = new byte[] { 0x67, 77, 0, 40, 0, 0, 0, 0 };
            BinaryPrimitives.WriteUInt16BigEndian(sps.AsSpan(4), (ushort)breite);
            BinaryPrimitives.WriteUInt16BigEndian(sps.AsSpan(6), (ushort)hoehe);
            _format = new CMVideoFormatDescription([sps, [0x68, 0xCE, 0x3C, 0x80]]);
        }

        public static VTCompressionSession? Create(int breite, int hoehe, CMVideoCodecType codec, VTCompressionOutputCallback rueckruf)
            => breite > 0 && hoehe > 0 && codec == CMVideoCodecType.H264 ? new(breite, hoehe, rueckruf) : null;

        public VTStatus SetCompressionProperties(VTCompressionProperties eigenschaften)
        {
            _eigenschaften = eigenschaften;
            return VTStatus.Ok;
        }

        public VTStatus PrepareToEncodeFrames() => _ungueltig ? VTStatus.InvalidSession : VTStatus.Ok;

        public VTStatus EncodeFrame(CVImageBuffer bild, CMTime zeit, CMTime dauer, NSDictionary? optionen, nint quelle, out VTEncodeInfoFlags info)
        {
            info = VTEncodeInfoFlags.None;
            if (_ungueltig) return VTStatus.InvalidSession;
            if (bild is not CVPixelBuffer pixel || pixel.BaseAddress == 0) return VTStatus.Parameter;
            var sekunden = zeit.Seconds;
            var schluessel = _letzterSchluessel is not { } letzter
                || optionen?[VTEncodeFrameOptionKey.ForceKeyFrame] is NSNumber { BoolValue: true }
                || _eigenschaften.MaxKeyFrameIntervalDuration > 0 && sekunden - letzter >= _eigenschaften.MaxKeyFrameIntervalDuration;
            if (schluessel) _letzterSchluessel = sekunden;

            // One slice: its NAL header, then 16 bytes sampled evenly across the frame.
            var groesse = (int)(pixel.BytesPerRow * pixel.Height);
            var nal = new byte[4 + 1 + 16];
            BinaryPrimitives.WriteInt32BigEndian(nal, nal.Length - 4);
            nal[4] = (byte)(schluessel ? 0x65 : 0x41);
            var pixelbytes = new ReadOnlySpan<byte>((void*)pixel.BaseAddress, groesse);
            for (var i = 0; i < 16; i++) nal[5 + i] = pixelbytes[(int)((long)groesse * i / 16)];
            _rueckruf(quelle, VTStatus.Ok, VTEncodeInfoFlags.None, new CMSampleBuffer(nal, schluessel, _format, zeit));
            return VTStatus.Ok;
        }

        /// <summary>Frames are encoded at once, so nothing is pending.</summary>
        public VTStatus CompleteFrames(CMTime bis) => VTStatus.Ok;

        public void Invalidate() => _ungueltig = true;
    }
}
