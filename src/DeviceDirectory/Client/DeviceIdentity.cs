using System.Security.Cryptography;
using System.Text;

namespace ElvaVik.DeviceDirectory.Client;

/// <summary>
/// Die Kennung dieses Geräts: eine GUID in <c>geraete-id.txt</c>, daraus die kurze Kennung, dazu das
/// Geheimnis in <c>geraete-schluessel.txt</c>, aus dem der Kopplungscode folgt.
/// </summary>
public sealed class DeviceIdentity
{
    private DeviceIdentity(Guid id, string schluessel)
    {
        Schluessel = schluessel;
        // Nine digits, the same for the same GUID on every start.
        ShortId = (BitConverter.ToUInt64(SHA256.HashData(id.ToByteArray())) % 1_000_000_000).ToString("D9");
    }

    public string ShortId { get; }

    /// <summary>Das Geheimnis, mit dem sich der Host an der Vermittlung ausweist.</summary>
    public string Schluessel { get; }

    /// <summary>
    /// Six digits derived from the secret, so the mediation server, which knows the secret, can check
    /// the code of the QR link without being sent it.
    /// </summary>
    public string Kopplungscode
        => (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes("kopplung:" + Schluessel))) % 1_000_000).ToString("D6");

    /// <summary>Liest Kennung und Geheimnis aus dem Ordner; was fehlt oder unlesbar ist, wird neu angelegt.</summary>
    public static DeviceIdentity LoadOrCreate(string ordner)
    {
        Directory.CreateDirectory(ordner);
        var idDatei = Path.Combine(ordner, "geraete-id.txt");
        if (!(File.Exists(idDatei) && Guid.TryParse(File.ReadAllText(idDatei).Trim(), out var id)))
        {
            id = Guid.NewGuid();
            File.WriteAllText(idDatei, id.ToString());
        }
        var schluesselDatei = Path.Combine(ordner, "geraete-schluessel.txt");
        var schluessel = File.Exists(schluesselDatei) ? File.ReadAllText(schluesselDatei).Trim() : "";
        if (schluessel.Length < 32)
        {
            schluessel = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            File.Delete(schluesselDatei);
            var art = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) art.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var datei = new StreamWriter(new FileStream(schluesselDatei, art));
            datei.Write(schluessel);
        }
        return new DeviceIdentity(id, schluessel);
    }
}
