using AppKit;

namespace ElvaVik.Probe.MacHost;

/// <summary>Der Start des elvavik Hosts.</summary>
internal static class Programm
{
    internal static void Main(string[] args)
    {
        NSApplication.Init();
        switch (args)
        {
            // The capture probe: records the main screen for the given seconds into a file.
            case ["aufnahme", var sekunden, var ziel]:
                Aufnahme.LaufeAsync(int.Parse(sekunden), ziel, Console.WriteLine).GetAwaiter().GetResult();
                return;
        }
    }
}
