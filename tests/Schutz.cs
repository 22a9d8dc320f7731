/*
 * Tests the bank-window lock, the family alarm's end reports and the alarm's path to an HTTPS
 * endpoint. DesktopSchutz reads the clock through a lambda over the local jetzt, so hold times and
 * staleness are set by assignment, not by waiting. Familie replaces the HTTP transport of
 * DesktopFamilienalarm and records every request path. The last test runs Kestrel on a free
 * localhost port and records raw request bodies.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using ElvaVik.DeviceDirectory.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using ElvaVik.Probe.MacHost;

namespace ElvaVik.Probe.MacHost.Tests;

public class Schutz
{
    [Fact]
    public void BankfensterSperrenBisDreiSekundenHaltenSieBestaetigen()
    {
        // Milliseconds as DesktopSchutz sees them; the test moves this value between calls.
        long jetzt = 0;
        var schutz = new DesktopSchutz(() => jetzt);
        // With no session set, Esc is refused even when both flags are true.
        Assert.False(schutz.Esc(true, true));
        schutz.Sitzung("s1");
        var sparkasse = BankfensterErkennung.Kennung("7", "Meine Sparkasse");
        Assert.True(BankfensterErkennung.IstBanktitel("Meine Sparkasse") && !BankfensterErkennung.IstBanktitel("Notizen"));
        // A complete scan with the event tap in place and a bank title in it locks and is ready to
        // be confirmed.
        schutz.Befund("s1", [sparkasse], complete: true, eventtap: true, "bankfenster");
        var stand = schutz.Stand;
        Assert.True(stand is { Gesperrt: true, Bereit: true, EscBereit: true });
        // Bildschutz.Gesperrt is static, which is one reason the assembly runs its tests one at a
        // time.
        Assert.True(Bildschutz.Gesperrt);

        // Shorter than three seconds, or at an old revision, confirms nothing; a null token resets.
        Assert.False(schutz.Halten("s1", stand.Revision, "a", true, long.MaxValue));
        // 2999 ms after the hold with token "a" began, one millisecond short of three seconds, so
        // nothing is confirmed.
        jetzt = 2999;
        Assert.False(schutz.Halten("s1", stand.Revision, "a", true, long.MaxValue));
        Assert.False(schutz.Halten("s1", stand.Revision - 1, "a", true, long.MaxValue));
        Assert.False(schutz.Halten("s1", stand.Revision, "a", true, long.MaxValue));
        jetzt = 6000;
        // A null token ends the hold; "b" at 6000 starts a new one, so at 9000 exactly 3000 ms
        // have passed and the lock lifts.
        Assert.False(schutz.Halten("s1", stand.Revision, null, true, long.MaxValue));
        Assert.False(schutz.Halten("s1", stand.Revision, "b", true, long.MaxValue));
        jetzt = 9000;
        Assert.True(schutz.Halten("s1", stand.Revision, "b", true, long.MaxValue));
        Assert.False(schutz.Stand.Gesperrt);
        Assert.False(Bildschutz.Gesperrt);

        // A new bank window locks again; a scan that is incomplete, or missing for two seconds, locks too.
        schutz.Befund("s1", [sparkasse, BankfensterErkennung.Kennung("8", "Volksbank")], true, true, "bankfenster");
        // A window the previous confirmation did not cover locks again.
        Assert.True(schutz.Stand.Gesperrt);
        // An incomplete scan locks and clears Bereit.
        schutz.Befund("s1", [sparkasse], complete: false, eventtap: true, "bankfenster");
        Assert.True(schutz.Stand is { Gesperrt: true, Bereit: false });
        // A complete scan listing only the window already confirmed unlocks, so the confirmation
        // is kept per window.
        schutz.Befund("s1", [sparkasse], true, true, "bankfenster");
        Assert.False(schutz.Stand.Gesperrt);
        // With no scan for 2001 ms, more than two seconds, PruefeFrische locks.
        jetzt += 2001;
        schutz.PruefeFrische();
        Assert.True(schutz.Stand.Gesperrt);

        Assert.True(schutz.Esc(true, true));
        Assert.False(schutz.Esc(false, true) || schutz.Esc(true, false));
        // An empty session id ends the session and lifts both locks.
        schutz.Sitzung("");
        Assert.False(schutz.Stand.Gesperrt || Bildschutz.Gesperrt);
    }

    sealed class Familie : HttpMessageHandler
    {
        public readonly List<string> Pfade = [];
        /// <summary>
        /// Number of end reports still to fail with 502; the post-decrement fails at 2 and at 1, so
        /// the third end report gets OK.
        /// </summary>
        public int UnbeantworteteEnden = 2;
        public bool Trennen;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken ct)
        {
            var meldung = await anfrage.Content!.ReadFromJsonAsync<ElvaVik.DeviceDirectory.Client.FamilienHostwunsch>(ct);
            Pfade.Add(anfrage.RequestUri!.AbsolutePath + (meldung!.Beendet ? " beendet" : ""));
            // Only reports flagged Beendet can fail; every other request gets OK with the trennen
            // flag as set.
            if (meldung.Beendet && UnbeantworteteEnden-- > 0) return new HttpResponseMessage(HttpStatusCode.BadGateway);
            return new HttpResponseMessage(HttpStatusCode.OK)
            { Content = JsonContent.Create(new { alarmId = "a1", mailstand = "gesendet", trennen = Trennen }) };
        }
    }

    [Fact]
    public async Task DerFamilienalarmMeldetEndenBisZurAntwortUndTrenntAufWunsch()
    {
        var familie = new Familie();
        var sitzung = Guid.NewGuid().ToString("N");
        // The recipient list holds an empty entry and a repeated address.
        Familienalarmsitzung? aktuell = new(sitzung, ["bea@example.org", "", "bea@example.org"]);
        var getrennt = new List<string>();
        await using var alarm = new DesktopFamilienalarm("https://vermittlung.test", "123456789", () => "geheim", () => aktuell,
            k => { getrennt.Add(k); aktuell = null; return Task.FromResult(true); }, familie, beobachten: false);
        Assert.Equal("gesendet", await alarm.MeldeAsync(aktuell, false));

        familie.Trennen = true;
        // The answer now asks to disconnect, so the callback runs once with this session's id.
        await alarm.PruefeAsync();
        Assert.Equal([sitzung], getrennt);
        // After the session ended: end reports until one is answered.
        await alarm.PruefeAsync();
        await alarm.PruefeAsync();
        await alarm.PruefeAsync();
        await alarm.PruefeAsync();
        Assert.Equal(["/api/familie/host/alarm", "/api/familie/host/stand", "/api/familie/host/stand beendet",
            "/api/familie/host/stand beendet", "/api/familie/host/stand beendet"], familie.Pfade);
    }

    [Fact]
    public async Task DerAlarmAusDerSperreGehtMitGeraetUndGeheimnisAnDieFamilieUndDasBeendenMeldetSeinEnde()
    {
        // The family API answers only over HTTPS: a server on this machine with the stand-in's trusted
        // certificate for localhost, which .ci/run and stubs/starte.sh make.
        using var zertifikat = X509Certificate2.CreateFromPemFile("/usr/local/share/ca-certificates/elvavik-standin.crt",
            "/etc/ssl/private/elvavik-standin.key");
        // Borrows a free port from a free address and serves on it over HTTPS.
        var port = new Uri(Start.FreieAdresse()).Port;
        var gemeldet = new List<string>();
        var bau = WebApplication.CreateSlimBuilder();
        bau.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(zertifikat)));
        await using var server = bau.Build();
        // {art} captures the last path segment, so entries read "alarm …" or "stand …" followed by
        // the JSON body.
        server.MapPost("/api/familie/host/{art}", async (string art, HttpRequest r) =>
        {
            gemeldet.Add(art + " " + await new StreamReader(r.Body).ReadToEndAsync());
            return Results.Json(new { alarmId = "a1", mailstand = "gesendet" });
        });
        await server.StartAsync();

        var ordner = Directory.CreateTempSubdirectory().FullName;
        var identitaet = DeviceIdentity.LoadOrCreate(ordner);
        var einstellungen = new DesktopEinstellungen(ordner, ordner);
        // The service gets the HTTPS base address; its settings are never loaded here.
        var dienst = new Vermittlungsdienst($"https://localhost:{port}", identitaet, einstellungen, ordner);
        var kennung = Guid.NewGuid().ToString("N");
        // The single alarm request must carry the device's short id, its key and the given id.
        Assert.Equal("gesendet", await dienst.AlarmiereSchutzengelAsync(kennung));
        var alarm = Assert.Single(gemeldet);
        Assert.StartsWith("alarm ", alarm);
        Assert.Contains(identitaet.ShortId, alarm);
        Assert.Contains(identitaet.Schluessel, alarm);
        Assert.Contains(kennung, alarm);
        // Quitting sends the session's end report first.
        await dienst.BeendeAsync();
        // The last request must be a stand report whose body contains "beendet":true.
        Assert.Matches("^stand .*\"beendet\":true", gemeldet[^1]);
    }
}
