// Stand-in for CoreMedia, CoreVideo, CoreFoundation's dispatch queues, ScreenCaptureKit's screens and
// streams, and VideoToolbox's hardware encoder (a device): frames are plain memory, and the "encoder"
// wraps a few bytes of each frame in H.264 NAL units. Not a real codec.
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute(string selector) : Attribute
    {
        public string Selector { get; } = selector;
    }

    public sealed class NSError(string beschreibung) : NSObject
    {
        public string LocalizedDescription { get; } = beschreibung;
    }
}

namespace CoreFoundation
{
    public sealed class DispatchQueue : NSObject
    {
        public static DispatchQueue DefaultGlobalQueue { get; } = new();
    }
}

namespace CoreMedia
{
    /// <summary>A time as value over timescale.</summary>
    public readonly struct CMTime
    {
        public readonly long Value;
        public readonly int TimeScale;
        public CMTime(long wert, int skala) { Value = wert; TimeScale = skala; }
        public static readonly CMTime Invalid;
        /// <summary>
        /// Seconds gives 0 for a timescale of 0, so Invalid reads as 0 seconds here, unlike
        /// CoreMedia, which gives NaN for an invalid time.
        /// </summary>
        public double Seconds => TimeScale == 0 ? 0 : (double)Value / TimeScale;
        static long Skaliere(CMTime t, long skala) => (long)Math.Round((decimal)t.Value * skala / t.TimeScale);
        public static CMTime Add(CMTime a, CMTime b)
        {
            long skala = (long)a.TimeScale * b.TimeScale / (long)System.Numerics.BigInteger.GreatestCommonDivisor(a.TimeScale, b.TimeScale);
            return new CMTime(Skaliere(a, skala) + Skaliere(b, skala), (int)skala);
        }
        public static int Compare(CMTime a, CMTime b) => ((decimal)a.Value / a.TimeScale).CompareTo((decimal)b.Value / b.TimeScale);
    }

    public enum CMVideoCodecType { H264 = 0x61766331 }

    public sealed class CMSampleBufferAttachmentSettings
    {
        public bool? NotSync { get; init; }
    }

    public sealed class CMBlockBuffer(byte[] daten) : NSObject
    {
        public nuint DataLength => (nuint)daten.Length;
        public int CopyDataBytes(nuint abstand, nuint laenge, byte[] ziel)
        {
            Array.Copy(daten, (int)abstand, ziel, 0, (int)laenge);
            return 0;
        }
    }

    public sealed class CMVideoFormatDescription(byte[][] parametersaetze) : NSObject
    {
        public byte[]? GetH264ParameterSet(nuint index, out nuint anzahl, out int kopflaenge, out int fehler)
        {
            anzahl = (nuint)parametersaetze.Length;
            kopflaenge = 4;
            fehler = index < anzahl ? 0 : -12710;
            return index < anzahl ? parametersaetze[index] : null;
        }
    }

    public sealed class CMSampleBuffer : NSObject
    {
        readonly CVPixelBuffer? _bild;
        readonly CMBlockBuffer? _daten;
        readonly CMVideoFormatDescription? _format;
        readonly bool _schluessel;

        internal CMSampleBuffer(CVPixelBuffer bild, CMTime zeit) { _bild = bild; PresentationTimeStamp = zeit; }
        internal CMSampleBuffer(byte[] daten, bool schluessel, CMVideoFormatDescription format, CMTime zeit)
        { _daten = new CMBlockBuffer(daten); _schluessel = schluessel; _format = format; PresentationTimeStamp = zeit; }

        public CMTime PresentationTimeStamp { get; }
        public CoreVideo.CVImageBuffer? GetImageBuffer() => _bild;
        public CMBlockBuffer? GetDataBuffer() => _daten;
        public CMVideoFormatDescription? GetVideoFormatDescription() => _format;
        public CMSampleBufferAttachmentSettings[] GetSampleAttachments(bool erzeugen)
            => [new CMSampleBufferAttachmentSettings { NotSync = _schluessel ? null : true }];
    }
}

namespace CoreVideo
{
    public enum CVPixelFormatType : uint { CV32BGRA = 0x42475241 }

    public enum CVPixelBufferLock : ulong { None = 0, ReadOnly = 1 }

    public abstract class CVImageBuffer : NSObject { }

    /// <summary>BGRA pixels in native memory, freed on Dispose.</summary>
    public sealed unsafe class CVPixelBuffer : CVImageBuffer
    {
        nint _adresse;

        public CVPixelBuffer(nint breite, nint hoehe, CVPixelFormatType format)
        {
            Width = breite;
            Height = hoehe;
            BytesPerRow = breite * 4;
            // BytesPerRow is always Width times 4 and the format argument is ignored, while
            // CoreVideo may pad each row, so real buffers can have more bytes per row than four
            // per pixel.
            _adresse = (nint)NativeMemory.AllocZeroed((nuint)(BytesPerRow * hoehe));
        }

        public nint Width { get; }
        public nint Height { get; }
        public nint BytesPerRow { get; }
        public nint BaseAddress => _adresse;
        /// <summary>
        /// Lock and Unlock do nothing and always return 0; the memory stays readable at BaseAddress
        /// whether locked or not, unlike CoreVideo, where the base address is only meant to be used
        /// while locked.
        /// </summary>
        public int Lock(CVPixelBufferLock art) => 0;
        public int Unlock(CVPixelBufferLock art) => 0;

        public override void Dispose()
        {
            var adresse = Interlocked.Exchange(ref _adresse, 0);
            if (adresse != 0) NativeMemory.Free((void*)adresse);
            base.Dispose();
        }

        ~CVPixelBuffer() { if (_adresse != 0) NativeMemory.Free((void*)_adresse); }
    }
}

namespace CoreGraphics
{
    public static class CGDisplay
    {
        public static uint MainDisplayID => 1;
    }
}

namespace ScreenCaptureKit
{
    public enum SCStreamOutputType { Screen, Audio }

    public enum SCContentFilterOption { Include, Exclude }

    public interface ISCStreamOutput { }

    public sealed class SCDisplay : NSObject
    {
        internal SCDisplay(uint id, CGRect rahmen) { DisplayId = id; Frame = rahmen; }
        public uint DisplayId { get; }
        public CGRect Frame { get; }
        public nint Width => (nint)Frame.Width;
        public nint Height => (nint)Frame.Height;

        /// <summary>One 1920×1080 screen, or with STANDIN_BILDSCHIRME=2 a second one to its right.</summary>
        internal static readonly SCDisplay[] Alle = Environment.GetEnvironmentVariable("STANDIN_BILDSCHIRME") == "2"
            ? [new(1, new CGRect(0, 0, 1920, 1080)), new(2, new CGRect(1920, 0, 1920, 1080))]
            : [new(1, new CGRect(0, 0, 1920, 1080))];
    }

    public sealed class SCWindow : NSObject
    {
        internal SCWindow(uint id, string? titel) { WindowId = id; Title = titel; }
        public uint WindowId { get; }
        public string? Title { get; }
    }

    public sealed class SCShareableContent : NSObject
    {
        /// <summary>Other apps' windows, opened and closed with the input lines `fenster` and `fenster-zu`.</summary>
        internal static readonly List<SCWindow> Fremdfenster = [];

        public SCDisplay[] Displays { get; } = SCDisplay.Alle;
        public SCWindow[] Windows { get; } = Kopie();

        static SCWindow[] Kopie() { lock (Fremdfenster) return [.. Fremdfenster]; }

        /// <summary>
        /// Both flags are ignored: every display and every window opened with the input line
        /// `fenster` is returned, whereas ScreenCaptureKit filters by them.
        /// </summary>
        public static Task<SCShareableContent> GetShareableContentAsync(bool nurSichtbar, bool ohneSchreibtisch)
            => Task.FromResult(new SCShareableContent());
    }

    /// <summary>
    /// The window list and the include or exclude option are ignored; frames depend only on the
    /// display's id.
    /// </summary>
    public sealed class SCContentFilter(SCDisplay bildschirm, SCWindow[] fenster, SCContentFilterOption art) : NSObject
    {
        internal SCDisplay Bildschirm { get; } = bildschirm;
    }

    public sealed class SCStreamConfiguration : NSObject
    {
        public nuint Width { get; set; }
        public nuint Height { get; set; }
        public CMTime MinimumFrameInterval { get; set; }
        public CVPixelFormatType PixelFormat { get; set; }
        public bool ShowsCursor { get; set; }
        public nint QueueDepth { get; set; }
    }

    /// <summary>Delivers a frame of the configured size at the configured interval; row 0 carries a frame counter.</summary>
    public sealed class SCStream(SCContentFilter filter, SCStreamConfiguration konfig, NSObject? delegat) : NSObject
    {
        Timer? _takt;
        Action<SCStream, CMSampleBuffer, SCStreamOutputType>? _ausgabe;
        readonly System.Diagnostics.Stopwatch _uhr = new();
        long _nummer;

        /// <summary>
        /// The queue is ignored and the sample-buffer method is called on a timer thread. A second
        /// call replaces the first output instead of adding one, and the delegate, ShowsCursor and
        /// QueueDepth have no effect.
        /// </summary>
        public bool AddStreamOutput(ISCStreamOutput ausgabe, SCStreamOutputType art, CoreFoundation.DispatchQueue schlange, out NSError? fehler)
        {
            fehler = null;
            var methode = ausgabe.GetType().GetMethods().FirstOrDefault(m =>
                m.GetCustomAttributes(typeof(ExportAttribute), false).OfType<ExportAttribute>()
                    .Any(e => e.Selector == "stream:didOutputSampleBuffer:ofType:"));
            if (methode is null) { fehler = new NSError("Ausgabe ohne stream:didOutputSampleBuffer:ofType:"); return false; }
            _ausgabe = (s, b, t) => methode.Invoke(ausgabe, [s, b, t]);
            return true;
        }

        /// <summary>
        /// The completion handler is called at once with no error. An interval of zero or less
        /// falls back to 1/60 s, so at that interval a tick comes about every 16.7 ms.
        /// </summary>
        public void StartCapture(Action<NSError> fertig)
        {
            var takt = TimeSpan.FromSeconds(konfig.MinimumFrameInterval.Seconds is > 0 and var s ? s : 1 / 60d);
            _uhr.Start();
            _takt = new Timer(_ => Liefere(), null, takt, takt);
            fertig(null!);
        }

        public void StopCapture(Action<NSError> fertig)
        {
            _takt?.Dispose();
            _takt = null;
            fertig(null!);
        }

        unsafe void Liefere()
        {
            var bild = new CVPixelBuffer((nint)konfig.Width, (nint)konfig.Height, konfig.PixelFormat);
            var nummer = Interlocked.Increment(ref _nummer);
            new Span<byte>((void*)bild.BaseAddress, (int)bild.BytesPerRow).Fill((byte)(nummer + filter.Bildschirm.DisplayId * 64));
            _ausgabe?.Invoke(this, new CMSampleBuffer(bild, new CMTime(_uhr.ElapsedTicks, (int)System.Diagnostics.Stopwatch.Frequency)), SCStreamOutputType.Screen);
        }
    }
}
