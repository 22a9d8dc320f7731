using System.Security.Cryptography;
using System.Text;

namespace ElvaVik.Probe.MacHost;

/// <summary>Erkennt Fenster des Onlinebankings an ihrem Titel.</summary>
internal static class BankfensterErkennung
{
    /// <summary>
    /// Matched anywhere in the title, ignoring case: "bank" also covers "Onlinebanking" and
    /// "Volksbank".
    /// </summary>
    private static readonly string[] Woerter =
    [
        "bank", "sparkasse", "raiffeisen", "paypal", "postfinance", "revolut", "comdirect", "bawag",
    ];

    internal static bool IstBanktitel(string titel)
        => Woerter.Any(w => titel.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The same window with the same title always gives the same id; the title itself is kept only
    /// as a digest.
    /// </summary>
    internal static string Kennung(string fensterId, string titel)
        => fensterId + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(titel)), 0, 8);
}
