// Stand-in for the macOS framework types that have no file of their own: plain values, stored and read back.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Foundation;

namespace Foundation
{
    public sealed class NSString : NSObject
    {
        public NSString(string wert) { Wert = wert; }
        public string Wert { get; }
        public override string ToString() => Wert;
        public static implicit operator string(NSString s) => s.Wert;
    }

    public sealed class NSNumber : NSObject
    {
        /// <summary>
        /// Every number is stored as a double, so a large integer can lose precision, and
        /// Int32Value truncates it.
        /// </summary>
        readonly double _wert;
        public NSNumber(double wert) { _wert = wert; }
        public bool BoolValue => _wert != 0;
        public int Int32Value => (int)_wert;
        public override string ToString() => _wert.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class NSArray : NSObject
    {
        readonly NSObject[] _werte;
        public NSArray(params NSObject[] werte) { _werte = werte; Merke(); }
        public nuint Count => (nuint)_werte.Length;
        public nint ValueAt(nuint i) => _werte[i].Handle;
    }

    public class NSDictionary : NSObject
    {
        readonly Dictionary<string, NSObject> _werte = new();
        public NSDictionary() { Merke(); }
        public NSObject? this[string schluessel]
        {
            get => _werte.GetValueOrDefault(schluessel);
            set { if (value is null) _werte.Remove(schluessel); else _werte[schluessel] = value; }
        }
    }
}

namespace ObjCRuntime
{
    public static class Runtime
    {
        /// <summary>Finds the object behind a handle that the stand-in handed out.</summary>
        public static T? GetNSObject<T>(nint handle, bool owns = false) where T : NSObject
            => handle == 0 ? null : NSObject.Finde(handle) as T;
    }
}

namespace CoreGraphics
{
    public struct CGPoint
    {
        public NFloat X, Y;
        public CGPoint(double x, double y) { X = (NFloat)x; Y = (NFloat)y; }
        public static readonly CGPoint Empty;
    }

    public struct CGSize
    {
        public NFloat Width, Height;
        public CGSize(double breite, double hoehe) { Width = (NFloat)breite; Height = (NFloat)hoehe; }
    }

    public struct CGRect : IEquatable<CGRect>
    {
        public NFloat X, Y, Width, Height;
        public CGRect(double x, double y, double breite, double hoehe)
        { X = (NFloat)x; Y = (NFloat)y; Width = (NFloat)breite; Height = (NFloat)hoehe; }
        public static readonly CGRect Empty;
        public NFloat Right => X + Width;
        public NFloat Bottom => Y + Height;
        public bool Contains(CGPoint p) => p.X >= X && p.X < X + Width && p.Y >= Y && p.Y < Y + Height;
        public bool Equals(CGRect o) => X == o.X && Y == o.Y && Width == o.Width && Height == o.Height;
        public override bool Equals(object? o) => o is CGRect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public static bool operator ==(CGRect a, CGRect b) => a.Equals(b);
        public static bool operator !=(CGRect a, CGRect b) => !a.Equals(b);
        public override string ToString() => $"{{{{{X}, {Y}}}, {{{Width}, {Height}}}}}";
    }
}


