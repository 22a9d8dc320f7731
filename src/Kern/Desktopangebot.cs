using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ElvaVik.Kern;

/// <summary>Eine angebotene Fassung der Desktop-Hülle: Fassung, Adresse der Datei und ihr SHA-256.</summary>
public sealed record Desktopangebot(Version Fassung, Uri Adresse, string Sha256)
{
    private static readonly HttpClient Leitung = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Disk images and installer packages name the architectures as Apple does; other formats as .NET does.</summary>
    public static string Architektur(string format) => (RuntimeInformation.OSArchitecture, format) switch
    {
        (Architecture.Arm64, _) => "arm64",
        (Architecture.X64, "dmg" or "pkg") => "x86_64",
        (var a, _) => a.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Reads <c>api/desktop/angebot</c> of the mediation server: the offer under that key, when it is
    /// newer than <paramref name="eigene"/>; else null.
    /// </summary>
    public static async Task<Desktopangebot?> HoleAsync(string vermittlung, string schluessel, Version eigene)
    {
        var basis = new Uri(vermittlung.TrimEnd('/') + "/");
        var angebote = await Leitung.GetFromJsonAsync<JsonObject>(new Uri(basis, "api/desktop/angebot"));
        if (angebote?[schluessel] is not JsonObject angebot
            || !Version.TryParse((string?)angebot["fassung"], out var fassung) || fassung <= eigene
            || (string?)angebot["datei"] is not { Length: > 0 } datei || (string?)angebot["sha256"] is not { Length: 64 } sha256)
            return null;
        return new Desktopangebot(fassung, new Uri(basis, "api/desktop/dateien/" + Uri.EscapeDataString(datei)), sha256.ToLowerInvariant());
    }

    /// <summary>Lädt das Angebot in den Ordner und gibt den Pfad; eine Datei mit anderem SHA-256 wird gelöscht und abgewiesen.</summary>
    public static async Task<string> LadeAsync(Desktopangebot angebot, string ablage)
    {
        Directory.CreateDirectory(ablage);
        var pfad = Path.Combine(ablage, Path.GetFileName(Uri.UnescapeDataString(angebot.Adresse.AbsolutePath)));
        using (var antwort = await Leitung.GetAsync(angebot.Adresse, HttpCompletionOption.ResponseHeadersRead))
        {
            antwort.EnsureSuccessStatusCode();
            await using var datei = File.Create(pfad);
            await antwort.Content.CopyToAsync(datei);
        }
        await using (var gelesen = File.OpenRead(pfad))
        {
            if (Convert.ToHexString(await SHA256.HashDataAsync(gelesen)).Equals(angebot.Sha256, StringComparison.OrdinalIgnoreCase))
                return pfad;
        }
        File.Delete(pfad);
        throw new InvalidDataException($"SHA-256 von {Path.GetFileName(pfad)} stimmt nicht mit dem Angebot überein");
    }
}
