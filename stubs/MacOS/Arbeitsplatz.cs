// Stand-in for AppKit's pasteboard and workspace: one string with a change count, and apps that are
// only announced on standard output, never opened.
using System.Collections.Concurrent;
using Foundation;

namespace Foundation
{
    public sealed class NSUrl : NSObject
    {
        NSUrl(string pfad) { Path = pfad; }
        public string Path { get; }
        internal string? Bundle { get; init; }
        public static NSUrl FromFilename(string pfad) => new(pfad);
        public static NSUrl? FromString(string adresse) => new(adresse);
        internal static NSUrl FuerProgramm(string bundle) => new("/Applications/" + bundle + ".app") { Bundle = bundle };
    }
}

namespace AppKit
{
    public sealed class NSPasteboard : NSObject
    {
        public static NSPasteboard GeneralPasteboard { get; } = new();
        public const string NSPasteboardTypeString = "public.utf8-plain-text";
        readonly object _schloss = new();
        string? _text;
        nint _zaehler;

        public nint ChangeCount { get { lock (_schloss) return _zaehler; } }

        public string? GetStringForType(string art) { lock (_schloss) return art == NSPasteboardTypeString ? _text : null; }

        public nint ClearContents() { lock (_schloss) { _text = null; return ++_zaehler; } }

        public bool SetStringForType(string text, string art)
        {
            lock (_schloss)
            {
                if (art != NSPasteboardTypeString) return false;
                _text = text;
                _zaehler++;
                return true;
            }
        }
    }

    public sealed class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new();
        internal static readonly ConcurrentDictionary<string, bool> Laufend = new();

        /// <summary>Every bundle id counts as an installed app under /Applications.</summary>
        public NSUrl? UrlForApplication(string bundle) => string.IsNullOrWhiteSpace(bundle) ? null : NSUrl.FuerProgramm(bundle);

        /// <summary>The desktop picture: a blank PNG of the screen's size, written once.</summary>
        public NSUrl? DesktopImageUrl(NSScreen bildschirm)
        {
            var pfad = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"standin-schreibtisch-{(int)bildschirm.Frame.Width}x{(int)bildschirm.Frame.Height}.png");
            if (!File.Exists(pfad))
                new NSView(bildschirm.Frame).BitmapImageRepForCachingDisplayInRect(bildschirm.Frame)!
                    .RepresentationUsingTypeProperties(NSBitmapImageFileType.Png, new NSDictionary())!.Save(pfad, true);
            return NSUrl.FromFilename(pfad);
        }

        public bool OpenUrl(NSUrl url)
        {
            Bildschirm.Schreibe("NSWorkspace öffnet: " + url.Path);
            if (url.Bundle is { } bundle) Laufend[bundle] = true;
            return true;
        }
    }

    public sealed class NSRunningApplication : NSObject
    {
        public static NSRunningApplication[] GetRunningApplications(string bundle)
            => NSWorkspace.Laufend.ContainsKey(bundle) ? [new()] : [];
    }

    /// <summary>The text screen: what the display would show goes to standard output, one line at a time.</summary>
    internal static partial class Bildschirm
    {
        static readonly object Schloss = new();
        public static void Schreibe(string zeile) { lock (Schloss) Console.Out.WriteLine(zeile); }
    }
}
