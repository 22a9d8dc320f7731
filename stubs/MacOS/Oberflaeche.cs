// Stand-in for AppKit's views, windows, menus and events (the screen, mouse and keyboard are devices):
// values are stored and read back, nothing is drawn. A window that is ordered front, and a status or app
// menu that changes, prints a text picture of itself on standard output (see Bildschirm).
using System.Runtime.InteropServices;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace ObjCRuntime
{
    public sealed class Selector(string name)
    {
        public string Name { get; } = name;
    }
}

namespace CoreAnimation
{
    public sealed class CALayer
    {
        public CGColor? BackgroundColor { get; set; }
        public CGColor? BorderColor { get; set; }
        public double CornerRadius { get; set; }
        public double BorderWidth { get; set; }
        public bool MasksToBounds { get; set; }
    }
}

namespace CoreGraphics
{
    public sealed class CGColor(byte rot, byte gruen, byte blau, double alpha)
    {
        public override string ToString() => $"#{rot:X2}{gruen:X2}{blau:X2}";
    }

    public enum CGLineCap { Butt, Round, Square }
    public enum CGLineJoin { Miter, Round, Bevel }
    public enum CGEventField { EventSourceUserData = 42 }
    public enum CGEventType { LeftMouseDown, LeftMouseUp, RightMouseDown, RightMouseUp, MouseMoved, LeftMouseDragged, RightMouseDragged, KeyDown, KeyUp, ScrollWheel }
    public enum CGMouseButton { Left, Right }
    public enum CGEventTapLocation { HID }
    public enum CGScrollEventUnit { Line }
    public sealed class CGEventSource;

    /// <summary>
    /// The event behind an NSEvent; events made by this machine's input lines carry no source tag. One the
    /// program posts is printed and then delivered (see Eingabezeilen.Liefere).
    /// </summary>
    public sealed class CGEvent : NSObject
    {
        readonly Dictionary<CGEventField, long> _felder = [];
        internal CGEvent() { }
        public CGEvent(CGEventSource? quelle, CGEventType art, CGPoint ort, CGMouseButton knopf) { Art = art; Ort = ort; }
        public CGEvent(CGEventSource? quelle, ushort taste, bool unten) { Art = unten ? CGEventType.KeyDown : CGEventType.KeyUp; Taste = taste; }
        public CGEvent(CGEventSource? quelle, CGScrollEventUnit einheit, params int[] rad) { Art = CGEventType.ScrollWheel; Rad = rad; }
        internal CGEventType Art { get; }
        /// <summary>A global point, its origin at the top left of the main screen.</summary>
        internal CGPoint Ort { get; }
        internal ushort Taste { get; }
        internal int[] Rad { get; } = [];
        internal string? Zeichen { get; private set; }
        public long GetLongValueField(CGEventField feld) => _felder.GetValueOrDefault(feld);
        public void SetValueField(CGEventField feld, long wert) => _felder[feld] = wert;
        public void SetUnicodeString(string text) => Zeichen = text;

        /// <summary>
        /// CGEvent.Post in Quartz injects the event into the system-wide event stream at the given
        /// tap location. Here the tap location is ignored, and the event is only queued on this
        /// program's main loop, to be delivered there later rather than at once.
        /// </summary>
        public static void Post(CGEvent e, CGEventTapLocation ort) => AppKit.NSApplication.Hauptschleife.Add(() => AppKit.Eingabezeilen.Liefere(e));
    }

    /// <summary>Paths and drawing calls are accepted and dropped: nothing is drawn.</summary>
    public sealed class CGPath : NSObject
    {
        public void MoveToPoint(double x, double y) { }
        public void AddLineToPoint(double x, double y) { }
        public void AddCurveToPoint(double x1, double y1, double x2, double y2, double x, double y) { }
        public void CloseSubpath() { }
    }

    public sealed class CGContext : NSObject
    {
        public void SaveState() { }
        public void RestoreState() { }
        public void ScaleCTM(double x, double y) { }
        public void AddPath(CGPath pfad) { }
        public void SetFillColor(CGColor? farbe) { }
        public void SetStrokeColor(CGColor? farbe) { }
        public void FillPath() { }
        public void StrokePath() { }
        public void MoveTo(double x, double y) { }
        public void AddLineToPoint(double x, double y) { }
        public void SetLineWidth(double breite) { }
        public void SetLineCap(CGLineCap art) { }
        public void SetLineJoin(CGLineJoin art) { }
    }
}

namespace Foundation
{
    public struct NSRange(nint lage, nint laenge)
    {
        public nint Location = lage, Length = laenge;
    }

    public sealed class NSData : NSObject
    {
        readonly byte[] _bytes;
        NSData(byte[] bytes) { _bytes = bytes; }
        public static NSData FromArray(byte[] bytes) => new(bytes);
        public byte[] ToArray() => (byte[])_bytes.Clone();
        public nuint Length => (nuint)_bytes.Length;
        /// <summary>
        /// AppKit writes atomically when asked and reports a failed write by returning false. Here
        /// the atomic flag is ignored, the method always returns true, and a failed write throws
        /// from File.WriteAllBytes instead.
        /// </summary>
        public bool Save(string pfad, bool atomar) { File.WriteAllBytes(pfad, _bytes); return true; }
    }

    public sealed class NSNotification(string name, NSObject? objekt) : NSObject
    {
        public string Name { get; } = name;
        public NSObject? Object { get; } = objekt;
    }

    public sealed class NSNotificationCenter : NSObject
    {
        public static NSNotificationCenter DefaultCenter { get; } = new();
        readonly List<(string Name, Action<NSNotification> Aktion, NSObject? Von, NSObject Marke)> _beobachter = [];

        public NSObject AddObserver(NSString name, Action<NSNotification> aktion, NSObject? von = null)
        {
            var marke = new NSObject();
            lock (_beobachter) _beobachter.Add((name, aktion, von, marke));
            return marke;
        }

        public void RemoveObserver(NSObject marke) { lock (_beobachter) _beobachter.RemoveAll(b => b.Marke == marke); }

        public void PostNotificationName(string name, NSObject? von)
        {
            (string Name, Action<NSNotification> Aktion, NSObject? Von, NSObject Marke)[] ziele;
            lock (_beobachter) ziele = _beobachter.Where(b => b.Name == name && (b.Von is null || b.Von == von)).ToArray();
            foreach (var b in ziele) b.Aktion(new NSNotification(name, von));
        }
    }

    public class NSAttributedString : NSObject
    {
        /// <summary>
        /// The attributes are dropped in this stub; only the plain text is kept, unlike AppKit,
        /// which stores them with the string.
        /// </summary>
        public NSAttributedString(string text, AppKit.NSStringAttributes? attribute = null) { Value = text; }
        protected NSAttributedString() { Value = ""; }
        public string Value { get; protected set; }
        public nint Length => Value.Length;
    }

    public class NSMutableAttributedString : NSAttributedString
    {
        internal Action? Nachher;
        public void Append(NSAttributedString text) { Value += text.Value; Nachher?.Invoke(); }
    }

    public sealed class NSBundle : NSObject
    {
        /// <summary>Without STANDIN_BUNDLE_ID and STANDIN_BUNDLE_PATH this program runs outside any bundle.</summary>
        public static NSBundle MainBundle { get; } = new();
        public string? BundleIdentifier => Environment.GetEnvironmentVariable("STANDIN_BUNDLE_ID");
        public string? BundlePath => Environment.GetEnvironmentVariable("STANDIN_BUNDLE_PATH");
    }
}

namespace AppKit
{
    public enum NSCellStateValue { Off = 0, On = 1, Mixed = -1 }
    public enum NSBezelStyle { Rounded = 1, RegularSquare = 2 }
    public enum NSBorderType { NoBorder, LineBorder, BezelBorder, GrooveBorder }
    public enum NSBackingStore { Retained, Nonretained, Buffered }
    public enum NSImageScale { ProportionallyDown, AxesIndependently, None, ProportionallyUpOrDown }
    public enum NSImageAlignment { Center, Top, TopLeft, TopRight, Left, Bottom, BottomLeft, BottomRight, Right }
    public enum NSAlertStyle { Warning, Informational, Critical }
    public enum NSStatusItemLength { Variable = -1, Square = -2 }
    public enum NSApplicationActivationPolicy { Regular, Accessory, Prohibited }
    public enum NSBitmapImageFileType { Tiff, Bmp, Gif, Jpeg, Png }
    public enum NSEventType : ulong { LeftMouseDown = 1, LeftMouseUp = 2, KeyDown = 10, KeyUp = 11 }
    [Flags] public enum NSEventMask : ulong { LeftMouseDown = 1 << 1, LeftMouseUp = 1 << 2, KeyDown = 1 << 10, KeyUp = 1 << 11 }
    [Flags] public enum NSEventModifierMask : ulong { CommandKeyMask = 1 << 20, DeviceIndependentModifierFlagsMask = 0xffff0000 }
    [Flags] public enum NSWindowStyle : ulong { Borderless = 0, Titled = 1, Closable = 2, Miniaturizable = 4, Resizable = 8, NonactivatingPanel = 128 }
    [Flags] public enum NSWindowCollectionBehavior : ulong { CanJoinAllSpaces = 1, Stationary = 16, FullScreenAuxiliary = 256 }
    [Flags] public enum NSViewResizingMask : ulong { MinXMargin = 1, WidthSizable = 2, HeightSizable = 16 }
    public enum NSWindowLevel : long { Normal = 0, Floating = 3, ModalPanel = 8, StatusBar = 25 }

    public static class NSFontWeight
    {
        public static readonly NFloat Light = (NFloat)(-0.4), Regular = 0, Bold = (NFloat)0.4;
    }

    public sealed class NSFont : NSObject
    {
        NSFont(double groesse, bool fett) { PointSize = (NFloat)groesse; Fett = fett; }
        public NFloat PointSize { get; }
        internal bool Fett { get; }
        public static NFloat SystemFontSize => 13;
        public static NSFont SystemFontOfSize(double groesse) => new(groesse, false);
        public static NSFont SystemFontOfSize(double groesse, NFloat gewicht) => new(groesse, gewicht > 0.2);
        public static NSFont BoldSystemFontOfSize(double groesse) => new(groesse, true);
    }

    public sealed class NSColor : NSObject
    {
        readonly byte _r, _g, _b;
        readonly double _a;
        NSColor(byte r, byte g, byte b, double a) { _r = r; _g = g; _b = b; _a = a; }
        public static NSColor FromRgb(int r, int g, int b) => new((byte)r, (byte)g, (byte)b, 1);
        public static NSColor Clear { get; } = new(0, 0, 0, 0);
        public static NSColor White { get; } = new(255, 255, 255, 1);
        public static NSColor Label { get; } = new(0, 0, 0, 0.85);
        public static NSColor SecondaryLabel { get; } = new(0, 0, 0, 0.5);
        public NSColor ColorWithAlphaComponent(double alpha) => new(_r, _g, _b, alpha);
        public CGColor CGColor => new(_r, _g, _b, _a);
    }

    public sealed class NSStringAttributes
    {
        public NSFont? Font { get; set; }
        public NSColor? ForegroundColor { get; set; }
    }

    public sealed class NSAppearance : NSObject
    {
        public const string NameAqua = "NSAppearanceNameAqua";
        public const string NameDarkAqua = "NSAppearanceNameDarkAqua";
        NSAppearance(string name) { Name = name; }
        public string Name { get; }
        public static NSAppearance GetAppearance(string name) => new(name);
        /// <summary>This machine's screen is in light mode.</summary>
        public string? FindBestMatch(string[] namen) => namen.FirstOrDefault(n => n == Name) ?? namen.FirstOrDefault();
    }

    public sealed class NSCursor : NSObject
    {
        public static NSCursor PointingHandCursor { get; } = new();
        public static NSCursor OpenHandCursor { get; } = new();
    }

    public sealed class NSGraphicsContext : NSObject
    {
        public static NSGraphicsContext CurrentContext { get; } = new();
        public CGContext CGContext { get; } = new();
    }

    public sealed class NSImage : NSObject
    {
        public NSImage(string pfad) : this(NSData.FromArray(File.ReadAllBytes(pfad))) { }
        /// <summary>A PNG's size is read from its header.</summary>
        public NSImage(NSData daten)
        {
            var b = daten.ToArray();
            // Unlike AppKit, which decodes the actual image format, this stub reads the width and
            // height as the big-endian integers at bytes 16 and 20. It does so for any data at
            // all, and data shorter than 24 bytes gets a zero size.
            Size = b.Length >= 24 ? new CGSize(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20))) : default;
        }
        public CGSize Size { get; set; }
    }

    public sealed class NSBitmapImageRep : NSObject
    {
        internal NSBitmapImageRep(int breite, int hoehe) { Breite = Math.Max(1, breite); Hoehe = Math.Max(1, hoehe); }
        internal int Breite { get; }
        internal int Hoehe { get; }
        /// <summary>A blank PNG of the view's size.</summary>
        public NSData? RepresentationUsingTypeProperties(NSBitmapImageFileType art, NSDictionary eigenschaften)
        {
            // AppKit can also encode TIFF, BMP, GIF and JPEG. This stub returns null for every
            // type except PNG, and the properties argument is ignored.
            if (art != NSBitmapImageFileType.Png) return null;
            using var bild = new SkiaSharp.SKBitmap(Breite, Hoehe);
            bild.Erase(SkiaSharp.SKColors.White);
            using var png = bild.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return NSData.FromArray(png.ToArray());
        }
    }

    public class NSResponder : NSObject
    {
        public virtual void MouseDown(NSEvent e) { }
        public virtual void MouseUp(NSEvent e) { }
        public virtual void MouseDragged(NSEvent e) { }
        public virtual void KeyDown(NSEvent e) { }
        public virtual void KeyUp(NSEvent e) { }
    }

    public class NSView : NSResponder
    {
        readonly List<NSView> _unter = [];
        CGRect _rahmen;
        internal NSWindow? Besitzer;

        public NSView() { }
        public NSView(CGRect rahmen) { _rahmen = rahmen; }

        public CGRect Frame { get => _rahmen; set => _rahmen = value; }
        public CGRect Bounds => new(0, 0, _rahmen.Width, _rahmen.Height);
        public NSView[] Subviews => [.. _unter];
        public NSView? Superview { get; private set; }
        public NSWindow? Window => Superview?.Window ?? Besitzer;
        public bool WantsLayer { get => Layer is not null; set => Layer = value ? Layer ?? new CALayer() : null; }
        public CALayer? Layer { get; private set; }
        public string? ToolTip { get; set; }
        public NSViewResizingMask AutoresizingMask { get; set; }
        public virtual bool IsFlipped => false;

        public void AddSubview(NSView ansicht)
        {
            ansicht.RemoveFromSuperview();
            _unter.Add(ansicht);
            ansicht.Superview = this;
            Bildschirm.Geaendert(Window);
        }

        public void RemoveFromSuperview()
        {
            var fenster = Window;
            Superview?._unter.Remove(this);
            Superview = null;
            Bildschirm.Geaendert(fenster);
        }

        public void LayoutSubtreeIfNeeded() { }
        public virtual bool AcceptsFirstMouse(NSEvent e) => false;
        public virtual void ResetCursorRects() { }
        public void AddCursorRect(CGRect rechteck, NSCursor zeiger) { }
        public virtual void DrawRect(CGRect rechteck) { }
        public virtual bool PerformKeyEquivalent(NSEvent e) => false;

        /// <summary>Frames are taken as offsets from their superview's origin, up to the window's content.</summary>
        public CGRect ConvertRectToView(CGRect rechteck, NSView? ziel)
        {
            double x = rechteck.X, y = rechteck.Y;
            // Unlike AppKit, IsFlipped and bounds origins play no part here. A null target adds up
            // frames all the way to the root view.
            for (var v = this; v is not null && v != ziel; v = v.Superview) { x += v.Frame.X; y += v.Frame.Y; }
            return new CGRect(x, y, rechteck.Width, rechteck.Height);
        }

        public NSBitmapImageRep? BitmapImageRepForCachingDisplayInRect(CGRect rechteck) => new((int)rechteck.Width, (int)rechteck.Height);
        public void CacheDisplay(CGRect rechteck, NSBitmapImageRep bild) { }
    }

    public sealed class NSCell : NSObject
    {
        readonly NSControl _feld;
        internal NSCell(NSControl feld) { _feld = feld; }
        /// <summary>About 0.55 of the font size per character, wrapped at the width, 1.3 of it per line.</summary>
        public CGSize CellSizeForBounds(CGRect grenzen)
        {
            var groesse = (double)(_feld.Font?.PointSize ?? 13);
            var text = _feld is NSButton k ? k.Title : _feld.StringValue ?? "";
            var zeilen = text.Split('\n').Sum(z => Math.Max(1, Math.Ceiling(z.Length * groesse * 0.55 / Math.Max(1, (double)grenzen.Width))));
            return new CGSize(Math.Min((double)grenzen.Width, text.Length * groesse * 0.55), Math.Min((double)grenzen.Height, zeilen * groesse * 1.3 + 4));
        }
    }

    public class NSControl : NSView
    {
        string? _wert = "";
        bool _an = true;
        public NSControl() { Cell = new NSCell(this); }
        public NSControl(CGRect rahmen) : base(rahmen) { Cell = new NSCell(this); }
        public NSCell? Cell { get; }
        public NSFont? Font { get; set; }
        public bool Enabled { get => _an; set { _an = value; Bildschirm.Geaendert(Window); } }
        public string? StringValue { get => _wert; set { _wert = value; Bildschirm.Geaendert(Window); } }
        public event EventHandler? Activated;
        internal void Ausloesen() => Activated?.Invoke(this, EventArgs.Empty);
    }

    public class NSButton : NSControl
    {
        string _titel = "";
        NSCellStateValue _zustand;
        internal int Art; // 0 push, 1 checkbox, 2 radio
        public NSButton() { }
        public NSButton(CGRect rahmen) : base(rahmen) { }
        public string Title { get => _titel; set { _titel = value; Bildschirm.Geaendert(Window); } }
        public NSAttributedString? AttributedTitle { get; set; }
        public NSBezelStyle BezelStyle { get; set; }
        public NSColor? BezelColor { get; set; }
        public bool Bordered { get; set; } = true;
        public string KeyEquivalent { get; set; } = "";
        public NSImage? Image { get; set; }
        public NSCellStateValue State { get => _zustand; set { _zustand = value; Bildschirm.Geaendert(Window); } }

        public static NSButton CreateCheckbox(string titel, Action aktion) => Mit(new NSButton { Title = titel, Art = 1 }, aktion);
        public static NSButton CreateRadioButton(string titel, Action aktion) => Mit(new NSButton { Title = titel, Art = 2 }, aktion);
        static NSButton Mit(NSButton knopf, Action aktion) { knopf.Activated += (_, _) => aktion(); return knopf; }

        /// <summary>A checkbox toggles and a radio button turns on before the action runs.</summary>
        public void PerformClick(NSObject? sender)
        {
            if (!Enabled) return;
            if (Art == 1) State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
            if (Art == 2) State = NSCellStateValue.On;
            Ausloesen();
        }

        /// <summary>
        /// A mouse-up alone clicks the button in this stub, whereas an AppKit button tracks the
        /// mouse from its mouse-down.
        /// </summary>
        public override void MouseUp(NSEvent e) => PerformClick(this);
    }

    public sealed class NSStatusBarButton : NSButton { }

    public class NSTextField : NSControl
    {
        public NSTextField() { }
        public NSTextField(CGRect rahmen) : base(rahmen) { }
        internal bool Bearbeitbar { get; private set; } = true;
        public NSColor? TextColor { get; set; }
        public bool Selectable { get; set; } = true;
        public bool Editable { get => Bearbeitbar; set => Bearbeitbar = value; }
        public string? PlaceholderString { get; set; }
        /// <summary>
        /// AppKit's labelWithString makes a label that cannot be selected. Here Selectable stays
        /// true for both kinds of label.
        /// </summary>
        public static NSTextField CreateLabel(string text) => new() { StringValue = text, Bearbeitbar = false };
        public static NSTextField CreateWrappingLabel(string text) => new() { StringValue = text, Bearbeitbar = false };
    }

    public sealed class NSTextStorage : NSMutableAttributedString { }

    public sealed class NSTextView : NSView
    {
        public NSTextView(CGRect rahmen) : base(rahmen) { TextStorage.Nachher = () => Bildschirm.Geaendert(Window); }
        public bool Editable { get; set; } = true;
        public bool Selectable { get; set; } = true;
        public bool DrawsBackground { get; set; } = true;
        public CGSize TextContainerInset { get; set; }
        public NSTextStorage TextStorage { get; } = new();
        public void ScrollRangeToVisible(NSRange bereich) { }
    }

    public sealed class NSScrollView : NSView
    {
        NSView? _inhalt;
        public NSScrollView(CGRect rahmen) : base(rahmen) { }
        public NSView? DocumentView
        {
            get => _inhalt;
            set { _inhalt?.RemoveFromSuperview(); _inhalt = value; if (value is not null) AddSubview(value); }
        }
        public bool HasVerticalScroller { get; set; }
        public NSBorderType BorderType { get; set; }
        public bool DrawsBackground { get; set; } = true;
    }

    public sealed class NSImageView : NSView
    {
        public NSImageView(CGRect rahmen) : base(rahmen) { }
        public NSImage? Image { get; set; }
        public NSImageScale ImageScaling { get; set; }
        public NSImageAlignment ImageAlignment { get; set; }
    }

    public class NSWindow : NSResponder
    {
        static long _nummer;
        internal static readonly List<NSWindow> Alle = [];
        internal static NSWindow? Schluesselfenster;
        public static readonly NSString DidResignKeyNotification = new("NSWindowDidResignKeyNotification");

        CGRect _rahmen;
        NSView _inhalt;
        bool _sichtbar;
        string _titel = "";
        readonly NSWindowStyle _stil;

        public NSWindow(CGRect rahmen, NSWindowStyle stil, NSBackingStore speicher, bool aufschieben)
        {
            _stil = stil;
            _rahmen = FrameRectFor(rahmen);
            _inhalt = new NSView(new CGRect(0, 0, rahmen.Width, rahmen.Height)) { Besitzer = this };
            WindowNumber = (nint)Interlocked.Increment(ref _nummer);
        }

        public nint WindowNumber { get; }
        public string Title { get => _titel; set { _titel = value; Bildschirm.Geaendert(this); } }
        public NSView? ContentView
        {
            get => _inhalt;
            set
            {
                _inhalt.Besitzer = null;
                _inhalt = value ?? new NSView();
                _inhalt.RemoveFromSuperview();
                _inhalt.Besitzer = this;
                Bildschirm.Geaendert(this);
            }
        }
        public CGRect Frame => _rahmen;
        public bool IsVisible => _sichtbar;
        public bool IsKeyWindow => Schluesselfenster == this;
        public NSObject? FirstResponder { get; private set; }
        public bool ReleasedWhenClosed { get; set; }
        public NSColor? BackgroundColor { get; set; }
        public NSAppearance? Appearance { get; set; }
        public CGSize MinSize { get; set; }
        public NSWindowLevel Level { get; set; }
        public NSWindowCollectionBehavior CollectionBehavior { get; set; }
        public bool HidesOnDeactivate { get; set; }
        public bool HasShadow { get; set; }
        public bool IsOpaque { get; set; } = true;
        public Func<NSObject, bool>? WindowShouldClose { get; set; }
        public event EventHandler? WillClose;
        public event EventHandler? DidResignKey;
        public event EventHandler? DidMove;

        /// <summary>A titled window has a 28-point title bar above its content.</summary>
        public CGRect FrameRectFor(CGRect inhalt)
            => (_stil & NSWindowStyle.Titled) != 0 ? new CGRect(inhalt.X, inhalt.Y, inhalt.Width, inhalt.Height + 28) : inhalt;

        public void SetFrame(CGRect rahmen, bool anzeigen)
        {
            var bewegt = rahmen.X != _rahmen.X || rahmen.Y != _rahmen.Y;
            _rahmen = rahmen;
            if (bewegt) DidMove?.Invoke(this, EventArgs.Empty);
        }

        public void SetFrameOrigin(CGPoint punkt) => SetFrame(new CGRect(punkt.X, punkt.Y, _rahmen.Width, _rahmen.Height), true);

        public void Center()
        {
            var sicht = NSScreen.MainScreen?.VisibleFrame ?? new CGRect(0, 0, 1920, 1055);
            // AppKit puts a centred window a little above the vertical middle; this stub uses the
            // exact middle. With no screen, it falls back to a fixed 1920 by 1055 area.
            SetFrameOrigin(new CGPoint(sicht.X + (sicht.Width - _rahmen.Width) / 2, sicht.Y + (sicht.Height - _rahmen.Height) / 2));
        }

        public CGRect ConvertRectToScreen(CGRect rechteck) => new(rechteck.X + _rahmen.X, rechteck.Y + _rahmen.Y, rechteck.Width, rechteck.Height);

        public void OrderFrontRegardless()
        {
            _sichtbar = true;
            lock (Alle) { Alle.Remove(this); Alle.Add(this); }
            Bildschirm.Zeige(this);
        }

        public void MakeKeyAndOrderFront(NSObject? sender)
        {
            OrderFrontRegardless();
            MakeKeyWindow();
        }

        public void MakeKeyWindow()
        {
            // Any visible window becomes key here, even a borderless one, because
            // canBecomeKeyWindow is never consulted. In AppKit a borderless window refuses key
            // status by default.
            if (Schluesselfenster == this || !_sichtbar) return;
            Schluesselfenster?.GibSchluesselAb();
            Schluesselfenster = this;
        }

        void GibSchluesselAb()
        {
            if (Schluesselfenster != this) return;
            Schluesselfenster = null;
            DidResignKey?.Invoke(this, EventArgs.Empty);
            NSNotificationCenter.DefaultCenter.PostNotificationName(DidResignKeyNotification, this);
        }

        /// <summary>
        /// AppKit asks the current responder to resign and the new one to accept first responder
        /// status, and can return false. This stub always assigns the responder and returns true.
        /// </summary>
        public bool MakeFirstResponder(NSResponder? antwort) { FirstResponder = antwort; return true; }

        public void OrderOut(NSObject? sender)
        {
            if (!_sichtbar) return;
            _sichtbar = false;
            GibSchluesselAb();
            lock (Alle) Alle.Remove(this);
            Bildschirm.Schreibe($"=== Fenster zu: {Title} ===");
        }

        /// <summary>Closing from code does not ask WindowShouldClose, as in AppKit.</summary>
        public void Close()
        {
            if (!_sichtbar) return;
            WillClose?.Invoke(this, EventArgs.Empty);
            OrderOut(this);
        }
    }

    public class NSPanel : NSWindow
    {
        public NSPanel(CGRect rahmen, NSWindowStyle stil, NSBackingStore speicher, bool aufschieben) : base(rahmen, stil, speicher, aufschieben) { }
    }

    public sealed class NSScreen : NSObject
    {
        NSScreen(ScreenCaptureKit.SCDisplay bildschirm)
        {
            Frame = bildschirm.Frame;
            // The menu bar takes the top 25 points.
            VisibleFrame = new CGRect(Frame.X, Frame.Y, Frame.Width, Frame.Height - 25);
            DeviceDescription["NSScreenNumber"] = new NSNumber(bildschirm.DisplayId);
        }
        public CGRect Frame { get; }
        public CGRect VisibleFrame { get; }
        public NSDictionary DeviceDescription { get; } = new();
        public static NSScreen[] Screens { get; } = ScreenCaptureKit.SCDisplay.Alle.Select(d => new NSScreen(d)).ToArray();
        public static NSScreen? MainScreen => Screens.FirstOrDefault();
    }

    public sealed class NSMenuItem : NSObject
    {
        public NSMenuItem(string titel) { Title = titel; }
        public static NSMenuItem SeparatorItem => new("") { Trenner = true };
        internal bool Trenner { get; private init; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public string? ToolTip { get; set; }
        public NSAttributedString? AttributedTitle { get; set; }
        public NSCellStateValue State { get; set; }
        public NSMenu? Submenu { get; set; }
        public event EventHandler? Activated;
        internal void Ausloesen() => Activated?.Invoke(this, EventArgs.Empty);
    }

    public sealed class NSMenu : NSObject
    {
        readonly List<NSMenuItem> _punkte = [];
        public NSMenu() { }
        public NSMenu(string titel) { Title = titel; }
        public string Title { get; set; } = "";
        public bool AutoEnablesItems { get; set; } = true;
        public NSMenuItem[] Items => [.. _punkte];
        public void AddItem(NSMenuItem punkt) => _punkte.Add(punkt);
    }

    public sealed class NSStatusItem : NSObject
    {
        NSMenu? _menue;
        public NSStatusBarButton? Button { get; } = new();
        public NSMenu? Menu { get => _menue; set { _menue = value; Bildschirm.ZeigeMenue("Statusmenü", value); } }
    }

    public sealed class NSStatusBar : NSObject
    {
        public static NSStatusBar SystemStatusBar { get; } = new();
        internal static NSStatusItem? Symbol;
        public NSStatusItem CreateStatusItem(NSStatusItemLength laenge) => Symbol = new NSStatusItem();
    }

    public sealed class NSEvent : NSObject
    {
        internal static readonly List<(NSEventMask Maske, Func<NSEvent, NSEvent?> Aktion)> Lokal = [];
        internal static readonly List<(NSEventMask Maske, Action<NSEvent> Aktion)> Global = [];
        public NSEventType Type { get; init; }
        public ushort KeyCode { get; init; }
        public bool IsARepeat { get; init; }
        public NSWindow? Window { get; init; }
        public NSEventModifierMask ModifierFlags { get; init; }
        public string? CharactersIgnoringModifiers { get; init; }
        /// <summary>Where the pointer is, in screen points, and which buttons are down.</summary>
        public static CGPoint CurrentMouseLocation { get; internal set; }
        public static nuint CurrentPressedMouseButtons { get; internal set; }

        /// <summary>The posted event this one carries; a local one has its own, untagged.</summary>
        internal CGEvent? Gepostet { get; init; }
        public CGEvent GetCGEventObject() => Gepostet ?? new();

        /// <summary>
        /// The location, time, graphics context and characters arguments are dropped. Only the
        /// type, key code, repeat flag, modifiers and unmodified characters are kept. The window is
        /// found by its number among the windows ordered front, so a window not shown gives null.
        /// </summary>
        public static NSEvent KeyEvent(NSEventType art, CGPoint ort, NSEventModifierMask tasten, double zeit, nint fenster,
            NSGraphicsContext? kontext, string zeichen, string ohneTasten, bool wiederholt, ushort taste)
            => new() { Type = art, KeyCode = taste, IsARepeat = wiederholt, ModifierFlags = tasten, CharactersIgnoringModifiers = ohneTasten,
                Window = NSWindow.Alle.FirstOrDefault(f => f.WindowNumber == fenster) };

        public static NSObject AddLocalMonitorForEventsMatchingMask(NSEventMask maske, Func<NSEvent, NSEvent?> aktion)
        { lock (Lokal) Lokal.Add((maske, aktion)); return new NSObject(); }

        public static NSObject AddGlobalMonitorForEventsMatchingMask(NSEventMask maske, Action<NSEvent> aktion)
        { lock (Global) Global.Add((maske, aktion)); return new NSObject(); }
    }

    public sealed class NSAlert : NSObject
    {
        readonly List<string> _knoepfe = [];
        internal static NSAlert? Laufend;
        nint? _antwort;
        public string MessageText { get; set; } = "";
        public string InformativeText { get; set; } = "";
        public NSAlertStyle AlertStyle { get; set; }
        internal string[] Knoepfe => [.. _knoepfe];
        /// <summary>
        /// The returned button is a new one that is not linked to the alert, so changing it has no
        /// effect on the buttons listed. In AppKit the alert's own button is returned.
        /// </summary>
        public NSButton AddButton(string titel) { _knoepfe.Add(titel); return new NSButton { Title = titel }; }

        /// <summary>Prints the alert and runs the main queue until a `klick` answers it: 1000 for the first button.</summary>
        public nint RunModal()
        {
            // When no button has been added, AppKit shows an OK button. Here nothing is listed, so
            // no title can answer the alert.
            var vorher = Laufend;
            Laufend = this;
            Bildschirm.Schreibe($"=== Hinweis: {MessageText} ===\n{InformativeText}\n" + string.Join(" ", _knoepfe.Select(k => $"[{k}]")) + "\n===");
            NSApplication.SharedApplication.LaufeBis(() => _antwort.HasValue);
            Laufend = vorher;
            return _antwort!.Value;
        }

        internal bool Klicke(string titel)
        {
            var i = _knoepfe.IndexOf(titel);
            if (i < 0) return false;
            _antwort = 1000 + i;
            return true;
        }
    }

    public partial class NSApplication
    {
        public static readonly NSString DidResignActiveNotification = new("NSApplicationDidResignActiveNotification");
        NSMenu? _hauptmenue;
        public NSApplicationActivationPolicy ActivationPolicy { get; set; } = NSApplicationActivationPolicy.Regular;
        public bool Active { get; private set; }
        public NSEvent? CurrentEvent { get; internal set; }
        public NSAppearance EffectiveAppearance { get; } = NSAppearance.GetAppearance(NSAppearance.NameAqua);
        public NSMenu? MainMenu { get => _hauptmenue; set { _hauptmenue = value; Bildschirm.ZeigeMenue("App-Menü", value); } }
        public void ActivateIgnoringOtherApps(bool trotzdem) => Active = true;
        /// <summary>No responder chain here handles standard actions.</summary>
        public bool SendAction(Selector aktion, NSObject? ziel, NSObject? von) => false;
    }
}
