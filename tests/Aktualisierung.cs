/*
 * Serves an update offer from a local HttpListener and checks two things: the offer is taken only
 * for a newer version under the matching key, and a download is kept only when its SHA-256
 * matches. The Fenster tests reuse Server as their mediation address.
 */
using System.Net;
using System.Security.Cryptography;
using ElvaVik.Kern;

namespace ElvaVik.Probe.MacHost.Tests;

public class Aktualisierung
{
    static readonly byte[] Abbild = RandomNumberGenerator.GetBytes(1000);
    static readonly string Schluessel = $"host-mac-{Desktopangebot.Architektur("dmg")}-dmg";

    /// <summary>A mediation server on this machine that offers version 1.5.0 under this machine's key.</summary>
    internal static string Server(string sha256)
    {
        var adresse = Start.FreieAdresse();
        var hoerer = new HttpListener();
        hoerer.Prefixes.Add(adresse);
        hoerer.Start();
        _ = Task.Run(async () =>
        {
            while (hoerer.IsListening)
            {
                var k = await hoerer.GetContextAsync();
                // The offer is JSON keyed by this machine's key. The triple-dollar raw string
                // leaves single braces literal and interpolates with three. AbsolutePath keeps the
                // space escaped as %20, so the file path is compared in that form. Any other path
                // gets an empty body.
                var antwort = k.Request.Url!.AbsolutePath == "/api/desktop/angebot"
                    ? System.Text.Encoding.UTF8.GetBytes($$$"""{"{{{Schluessel}}}":{"fassung":"1.5.0","datei":"host 1.5.0.dmg","sha256":"{{{sha256}}}"}}""")
                    : k.Request.Url.AbsolutePath == "/api/desktop/dateien/host%201.5.0.dmg" ? Abbild : [];
                await k.Response.OutputStream.WriteAsync(antwort);
                k.Response.Close();
            }
        });
        return adresse;
    }

    [Fact]
    public async Task NurEinNeueresAngebotMitPassendemShaWirdGeladen()
    {
        var richtig = Server(Convert.ToHexString(SHA256.HashData(Abbild)));
        // The same version as offered, 1.5.0, gives null, and so does a key that is absent from
        // the offer.
        Assert.Null(await Desktopangebot.HoleAsync(richtig, Schluessel, new Version(1, 5, 0)));
        Assert.Null(await Desktopangebot.HoleAsync(richtig, "host-mac-ppc-dmg", new Version(1, 0, 0)));
        var angebot = await Desktopangebot.HoleAsync(richtig, Schluessel, new Version(1, 4, 9));
        Assert.Equal(new Version(1, 5, 0), angebot!.Fassung);
        var ablage = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(Abbild, File.ReadAllBytes(await Desktopangebot.LadeAsync(angebot, ablage)));

        // A second server advertises another digest, so loading must throw and leave no file under
        // the offered name.
        var falsch = await Desktopangebot.HoleAsync(Server(new string('0', 64)), Schluessel, new Version(1, 4, 9));
        await Assert.ThrowsAsync<InvalidDataException>(() => Desktopangebot.LadeAsync(falsch!, ablage));
        Assert.False(File.Exists(Path.Combine(ablage, "host 1.5.0.dmg")));
    }
}
