/*
 * Reads the state of the device's internal battery from IOKit's power source list and returns it
 * as a Stand record. Lies copies the power source snapshot, walks its list of sources and uses the
 * first whose description has Type "InternalBattery", deriving percentage, mains power, charging
 * and remaining minutes from it. If the snapshot or list cannot be read, or no internal battery is
 * listed, it reports no battery and mains power. The snapshot is always released in the finally
 * block.
 */
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;

namespace ElvaVik.Probe.MacHost;

/// <summary>Akkustand des Geräts.</summary>
/// <remarks>
/// Gelesen über IOPowerSources.
/// </remarks>
public static class Akku
{
    /// <param name="HatAkku"><c>false</c>: dieses Gerät kennt keinen Akku — so ein Mac Studio.</param>
    /// <param name="AmNetz"><c>true</c>, wenn das Gerät am Netzteil hängt.</param>
    public sealed record Stand(bool HatAkku, int? Prozent, bool AmNetz, bool Laedt, int? RestMinuten);

    private const string IoKit = "/System/Library/Frameworks/IOKit.framework/IOKit";

    [DllImport(IoKit)]
    private static extern nint IOPSCopyPowerSourcesInfo();

    [DllImport(IoKit)]
    private static extern nint IOPSCopyPowerSourcesList(nint blob);

    [DllImport(IoKit)]
    private static extern nint IOPSGetPowerSourceDescription(nint blob, nint quelle);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint obj);

    public static unsafe Stand Lies()
    {
        var blob = IOPSCopyPowerSourcesInfo();
        if (blob == nint.Zero) return new Stand(false, null, true, false, null);
        try
        {
            var liste = IOPSCopyPowerSourcesList(blob);
            if (liste == nint.Zero) return new Stand(false, null, true, false, null);
            // The list is a copied object, so the wrapper takes ownership and releases it when
            // disposed.
            using var quellen = Runtime.GetNSObject<NSArray>(liste, true);
            for (nuint i = 0; i < quellen.Count; i++)
            {
                var beschr = IOPSGetPowerSourceDescription(blob, (nint)quellen.ValueAt(i));
                if (beschr == nint.Zero) continue;
                // The description is only borrowed from the snapshot, so the wrapper does not take
                // ownership and it must not outlive blob.
                var d = Runtime.GetNSObject<NSDictionary>(beschr, false);
                if (Text(d, "Type") != "InternalBattery") continue;
                var aktuell = Zahl(d, "Current Capacity");
                // A missing key gives -1, and the floor of 1 keeps the division defined; for
                // example 45 of 90 gives 50, and a missing current capacity gives -1.1, rounded to
                // -1 and clamped to 0.
                var maximum = Math.Max(1, Zahl(d, "Max Capacity"));
                var prozent = Math.Clamp((int)Math.Round(aktuell * 100d / maximum), 0, 100);
                var amNetz = Text(d, "Power Source State") == "AC Power";
                var laedt = d["Is Charging"] is NSNumber l && l.BoolValue;
                // On mains power the remaining time is always null; otherwise only a positive
                // "Time to Empty" is kept, so a missing key (-1) or zero also gives null.
                var rest = AmNetz(d) ? null : Zahl(d, "Time to Empty") is var r && r > 0 ? r : (int?)null;
                return new Stand(true, prozent, amNetz, laedt, rest);
            }
            return new Stand(false, null, true, false, null);
        }
        finally
        {
            CFRelease(blob);
        }
    }

    private static bool AmNetz(NSDictionary d) => Text(d, "Power Source State") == "AC Power";

    private static string? Text(NSDictionary d, string schluessel) => d[schluessel]?.ToString();

    /// <summary>
    /// Any value that is not an NSNumber, including an absent key, reads as -1.
    /// </summary>
    private static int Zahl(NSDictionary d, string schluessel) =>
        d[schluessel] is NSNumber zahl ? zahl.Int32Value : -1;
}
