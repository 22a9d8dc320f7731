/*
 * Drives file reception with the file-begin, file-chunk and file-end messages and checks two
 * results: the replies, collected as serialized JSON, and the files in a fresh temporary folder.
 */
using System.Text.Json;
using ElvaVik.Host.Windows;
using ElvaVik.Probe.MacHost;

namespace ElvaVik.Probe.MacHost.Tests;

public class Dateien
{
    static JsonElement W(object o) => JsonSerializer.SerializeToElement(o);

    static (DateiEmpfang Empfang, List<string> Antworten, string Ordner) Neu()
    {
        var ordner = Directory.CreateTempSubdirectory().FullName;
        // OrdnerQuelle is static, so each Neu redirects every DateiEmpfang to its own folder,
        // including instances built later such as the second one in the resume test.
        DateiEmpfang.OrdnerQuelle = () => ordner;
        var antworten = new List<string>();
        return (new DateiEmpfang(o => antworten.Add(JsonSerializer.Serialize(o)), _ => { }), antworten, ordner);
    }

    [Fact]
    public void EmpfangLegtDieDateiAbUndQuittiertAlleSechzehnStuecke()
    {
        // Fixes the host language so that the German reply texts asserted here and below match.
        Hostsprache.Bestimme("de");
        var (empfang, antworten, ordner) = Neu();
        // The ../ in the name is stripped, so the file lands directly in the folder as
        // Rechnung.pdf.
        empfang.Bearbeite("file-begin", W(new { name = "../Rechnung.pdf", size = 17 }));
        for (var i = 0; i < 17; i++)
            empfang.Bearbeite("file-chunk", W(new { data = Convert.ToBase64String([(byte)i]) }));
        empfang.Bearbeite("file-end", W(new { }));
        Assert.Equal(Enumerable.Range(0, 17).Select(i => (byte)i), File.ReadAllBytes(Path.Combine(ordner, "Rechnung.pdf")));
        Assert.Equal("""{"kind":"file-ready"}""", antworten[0]);
        // With one byte per chunk, a single acknowledgement arrives at 16. The seventeenth chunk
        // gets none before the completion message in the third reply.
        Assert.Equal("""{"kind":"file-ack","received":16}""", antworten[1]);
        Assert.Contains("Rechnung.pdf liegt im Austauschordner.", antworten[2]);
        // The same name again lands beside it.
        Assert.EndsWith("Rechnung (2).pdf", DateiEmpfang.ZielFuer("Rechnung.pdf", ordner));
    }

    [Fact]
    public void ZuGrossOderMehrAlsAngekuendigtWirdAbgelehnt()
    {
        var (empfang, antworten, ordner) = Neu();
        empfang.Bearbeite("file-begin", W(new { name = "gross.bin", size = DateiEmpfang.MaxDateigroesse + 1 }));
        Assert.Contains("\"ok\":false", antworten[0]);
        empfang.Bearbeite("file-begin", W(new { name = "klein.bin", size = 1 }));
        empfang.Bearbeite("file-chunk", W(new { data = Convert.ToBase64String([1, 2]) }));
        // Two bytes against an announced size of 1 are refused, and neither rejected transfer
        // leaves a file behind.
        Assert.Contains("Mehr Daten als angek", antworten[^1]);
        Assert.Empty(Directory.GetFiles(ordner));
    }

    [Fact]
    public void EinUnterbrochenerEmpfangSetztFort()
    {
        var (empfang, antworten, ordner) = Neu();
        empfang.Bearbeite("file-begin", W(new { name = "a.bin", size = 4 }));
        empfang.Bearbeite("file-chunk", W(new { data = Convert.ToBase64String([1, 2]) }));
        empfang.Unterbrechen();
        // The interrupted part stays as a .teil file. A new instance resumes from it at offset 2
        // when file-begin carries resume.
        Assert.True(File.Exists(Path.Combine(ordner, "a.bin.teil")));
        var zweiter = new DateiEmpfang(o => antworten.Add(JsonSerializer.Serialize(o)), _ => { });
        zweiter.Bearbeite("file-begin", W(new { name = "a.bin", size = 4, resume = true }));
        Assert.Equal("""{"kind":"file-ready","offset":2}""", antworten[^1]);
        zweiter.Bearbeite("file-chunk", W(new { data = Convert.ToBase64String([3, 4]) }));
        zweiter.Bearbeite("file-end", W(new { }));
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(Path.Combine(ordner, "a.bin")));
    }
}
