using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

/// <summary>Die Bedienungshilfen-Erlaubnis, ohne die Tastatur und Maus nicht beobachtet werden.</summary>
internal static class Eingabe
{
    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrusted();

    internal static bool Erlaubt() => AXIsProcessTrusted();
}
