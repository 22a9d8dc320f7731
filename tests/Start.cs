using System.Runtime.CompilerServices;
using AppKit;

namespace ElvaVik.Probe.MacHost.Tests;

static class Start
{
    /// <summary>An address on this machine with a port that is free right now.</summary>
    internal static string FreieAdresse()
    {
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var adresse = $"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        return adresse;
    }

    /// <summary>Two stand-in screens, and the native imports pointed at the stand-in, before any test runs.</summary>
    [ModuleInitializer]
    internal static void Vorher()
    {
        Environment.SetEnvironmentVariable("STANDIN_BILDSCHIRME", "2");
        // The host's data folder, its log and the window service's key go to a folder of the tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("elvavik-tests").FullName);
        // The throughput probe never leaves this machine in the tests.
        Environment.SetEnvironmentVariable("ELVAVIK_DURCHSATZPROBE", "http://127.0.0.1:9/");
        NSApplication.Init();
    }
}
