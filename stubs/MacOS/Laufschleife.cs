// Stand-in for the macOS run loop (NSApplication, NSTimer, NSRunLoop): one main-thread queue.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Foundation;

namespace Foundation
{
    public class NSObject : IDisposable
    {
        static long _naechster;
        static readonly ConcurrentDictionary<nint, WeakReference<NSObject>> Alle = new();
        readonly nint _handle;
        public NSObject() { _handle = (nint)Interlocked.Increment(ref _naechster); }

        /// <summary>Objects that the program may look up by handle (collections) register themselves.</summary>
        protected void Merke() => Alle[_handle] = new WeakReference<NSObject>(this);
        public nint Handle => _handle;
        internal static NSObject? Finde(nint handle)
            => Alle.TryGetValue(handle, out var r) && r.TryGetTarget(out var o) ? o : null;
        public void BeginInvokeOnMainThread(Action aktion) => AppKit.NSApplication.Hauptschleife.Add(aktion);
        public virtual void Dispose() { Alle.TryRemove(_handle, out _); GC.SuppressFinalize(this); }
        public override string ToString() => GetType().Name;
    }

    public enum NSRunLoopMode { Default, Common }

    public sealed class NSRunLoop : NSObject
    {
        public static NSRunLoop Main { get; } = new();
        /// <summary>
        /// The mode is ignored, and the timer fires on the main-thread queue like every other timer
        /// here.
        /// </summary>
        public void AddTimer(NSTimer timer, NSRunLoopMode modus) => timer.Starte();
    }

    public sealed class NSTimer : NSObject
    {
        readonly double _sekunden;
        readonly bool _wiederholt;
        readonly Action<NSTimer> _aktion;
        Timer? _uhr;
        int _gueltig = 1;

        NSTimer(double sekunden, bool wiederholt, Action<NSTimer> aktion)
        { _sekunden = sekunden; _wiederholt = wiederholt; _aktion = aktion; }

        public static NSTimer CreateScheduledTimer(double sekunden, Action<NSTimer> aktion) => new NSTimer(sekunden, false, aktion).Starte();
        public static NSTimer CreateRepeatingScheduledTimer(double sekunden, Action<NSTimer> aktion) => new NSTimer(sekunden, true, aktion).Starte();
        public static NSTimer CreateRepeatingTimer(double sekunden, Action<NSTimer> aktion) => new(sekunden, true, aktion);

        public bool IsValid => Volatile.Read(ref _gueltig) == 1;

        internal NSTimer Starte()
        {
            var takt = TimeSpan.FromSeconds(_sekunden);
            // Every timer fires by queuing Feuere on the main-thread queue, whatever thread
            // scheduled it, unlike NSRunLoop, where a timer fires on the run loop it was added to.
            _uhr ??= new Timer(_ => AppKit.NSApplication.Hauptschleife.Add(Feuere), null, takt, _wiederholt ? takt : Timeout.InfiniteTimeSpan);
            return this;
        }

        void Feuere()
        {
            if (!IsValid) return;
            if (!_wiederholt) Invalidate();
            _aktion(this);
        }

        public void Invalidate()
        {
            Volatile.Write(ref _gueltig, 0);
            _uhr?.Dispose();
        }

        public override void Dispose() { Invalidate(); base.Dispose(); }
    }
}

namespace AppKit
{
    public partial class NSApplication : NSObject
    {
        internal static readonly BlockingCollection<Action> Hauptschleife = new();
        static int _bereit;

        public static NSApplication SharedApplication { get; } = new();

        /// <summary>Points the program's imports from /System/Library/Frameworks at the stand-in's C library.</summary>
        public static void Init()
        {
            if (Interlocked.Exchange(ref _bereit, 1) != 0) return;
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
                name.StartsWith("/System/Library/Frameworks/", StringComparison.Ordinal)
                    ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libmacstandin.so"))
                    : 0;
        }

        /// <summary>Runs the main-thread queue on this thread until the process ends; input lines act on it.</summary>
        public void Run()
        {
            Eingabezeilen.Starte();
            LaufeBis(() => false);
        }

        /// <summary>Runs the main-thread queue until the condition holds, as a modal loop does.</summary>
        internal void LaufeBis(Func<bool> fertig)
        {
            while (!fertig())
            {
                if (!Hauptschleife.TryTake(out var aktion, 100)) continue;
                try { aktion(); }
                catch (Exception fehler) { Console.Error.WriteLine("Hauptfaden: " + fehler); }
            }
        }

        /// <summary>
        /// The process exits at once with code 0; the sender is ignored and no delegate is asked
        /// first, unlike AppKit, which asks the application delegate whether to terminate.
        /// </summary>
        public void Terminate(NSObject? sender)
        {
            Console.Out.Flush();
            Environment.Exit(0);
        }
    }
}
