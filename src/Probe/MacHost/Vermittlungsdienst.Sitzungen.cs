using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Host.Windows;
using ElvaVik.Host.Windows.Access;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Die Sitzungen: Anfragen mit PIN-Karten, Zulassung, Rechte je Verbindung, und was die Betrachter
/// schicken.
/// </summary>
internal sealed partial class Vermittlungsdienst
{
    /// <summary>Ein Betrachter, wie die Vermittlung ihn ankündigt.</summary>
    private sealed record Betrachter(string Id, string Name, string? Rueckruf, string Schluessel, string? Konto, bool Fremd);

    /// <summary>Eine offene Anfrage: ihre Karte und wer dahinter steht.</summary>
    private sealed record Karte(DesktopPinAnzeige Anzeige, Betrachter Wer, DateTime Seit);

    /// <summary>Ein zugelassener Betrachter mit seinen Rechten und seinen Dateiwegen.</summary>
    private sealed class Verbunden(Betrachter wer, DesktopRechte rechte, DateiEmpfang empfang, DateiVersand versand)
    {
        public Betrachter Wer { get; } = wer;
        public DesktopRechte Rechte { get; set; } = rechte;
        public DateiEmpfang Empfang { get; } = empfang;
        public DateiVersand Versand { get; } = versand;
        public bool HatGeraetebild { get; set; }
    }

    /// <summary>A guest's request waits two minutes for the owner.</summary>
    private static readonly TimeSpan Gastfrist = TimeSpan.FromMinutes(2);

    private readonly object _sperre = new();
    private readonly Dictionary<string, Karte> _karten = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Verbunden> _verbunden = new(StringComparer.Ordinal);
    private readonly List<DesktopFreigabe> _freigaben = [];
    private readonly HashSet<string> _unbestaetigt = new(StringComparer.Ordinal);
    private Widerrufsliste? _widerruf;
    private string? _sitzung;
    private bool _neustart;
    private Wachhalten? _wach;
    private DesktopAufnahmewahl? _wahl;
    private DesktopBildschutz? _bildschutz;
    private readonly Ferneingabe _eingabe = new();
    private long _ablagezaehler = -1, _ablagegeneration;
    private Timer? _ablagetakt;
    /// <summary>A helper's write and a look at the owner's copies take turns, so that write is never read back as a copy.</summary>
    private readonly SemaphoreSlim _ablage = new(1, 1);

    private DesktopFamilienalarm? _familienalarm;

    /// <summary>Der Schutzengel der laufenden Sitzung; er sperrt über <see cref="Bildschutz"/>.</summary>
    internal DesktopSchutz Schutz { get; } = new();

    /// <summary>Reports the session with its viewers' accounts to the family; the mail state, or "fehler".</summary>
    internal Task<string> AlarmiereSchutzengelAsync(string kennung)
        => (_familienalarm ??= new DesktopFamilienalarm(_vermittlung, _identitaet.ShortId, () => _identitaet.Schluessel, Familiensitzung,
            k => TrenneAlleAsync(k, vomBesitzer: true, trenneSessions: true))).MeldeAsync(Familiensitzung() is { } s && s.Kennung == kennung
                ? s : new Familienalarmsitzung(kennung, []), false);

    private Familienalarmsitzung? Familiensitzung()
    {
        lock (_sperre)
            return _sitzung is null ? null
                : new Familienalarmsitzung(_sitzung, _verbunden.Values.Select(v => v.Wer.Konto ?? "").ToArray());
    }

    private Widerrufsliste Widerruf => _widerruf ??= new Widerrufsliste(Path.Combine(_datenordner, "widerrufe.json"));

    internal event Action<string>? ChatEmpfangen;

    /// <summary>Fires with the shield's state at every change of the session; null when it ended.</summary>
    internal event Action<Schildstand?>? Sitzungsstand;

    internal bool HatSitzung { get { lock (_sperre) return _sitzung is not null; } }

    internal Schildstand? AktuellerSchildstand
    {
        get
        {
            lock (_sperre)
                return _sitzung is null ? null : new Schildstand(_sitzung,
                    _verbunden.Values.Select(v => new Schildhelfer(v.Wer.Name, v.Wer.Rueckruf)).ToArray(), _neustart);
        }
    }

    private Task<bool> SendeAn(string an, object nachricht)
    {
        var knoten = JsonSerializer.SerializeToNode(nachricht)!.AsObject();
        knoten["an"] = an;
        return SendeAsync(knoten);
    }

    private async Task BearbeiteSitzungAsync(JsonElement w)
    {
        var art = Text(w, "kind");
        var von = Text(w, "von") ?? "";
        switch (art)
        {
            case "anfrage":
                await AnfrageAsync(new Betrachter(von, Text(w, "name") is { Length: > 0 } n ? n : von, Text(w, "rueckruf"),
                    Text(w, "schluessel") ?? "", Text(w, "konto"), w.TryGetProperty("fremd", out var f) && f.ValueKind == JsonValueKind.True));
                return;
            case "weg":
                lock (_sperre) _unbestaetigt.Remove(von);
                await EntferneAsync(von, vomBesitzer: false, sagen: false);
                return;
        }
        Verbunden? wer;
        lock (_sperre) _verbunden.TryGetValue(von, out wer);
        if (wer is null)
        {
            if (art == "pin") await PinAsync(von, Text(w, "pin") ?? "");
            else if (art == "ende") await EntferneAsync(von, vomBesitzer: false, sagen: false);
            return;
        }
        if (art is null || !wer.Rechte.Erlaubt(art))
        {
            await SendeAn(von, new { kind = "verweigert", art });
            return;
        }
        switch (art)
        {
            case "chat" when Text(w, "text") is { } text:
                ChatEmpfangen?.Invoke(text);
                return;
            case "ende":
                await EntferneAsync(von, vomBesitzer: false, sagen: true);
                return;
            case "neustart":
                lock (_sperre) _neustart = true;
                Sitzungsstand?.Invoke(AktuellerSchildstand);
                return;
            case "bildschirm" when w.TryGetProperty("nummer", out var nummer) && nummer.TryGetInt32(out var n):
                try { await _wahl!.WechsleAsync(n, true); }
                catch (Exception fehler) when (fehler is InvalidOperationException) { Melde("Bildschirmwechsel: " + fehler.Message); }
                return;
            case "schluesselbild":
                _wahl?.Aufnahme?.FordereSchluesselbild();
                return;
            case "clip-get":
                await SendeAn(von, Bildschutz.Gesperrt ? new { kind = "verweigert", art } : new { kind = "clip", text = await Plattform.AblageLesenAsync() });
                return;
            case "clip-set":
                long? gesetzt;
                var wunsch = Text(w, "text") ?? "";
                await _ablage.WaitAsync();
                try
                {
                    gesetzt = await Plattform.AblageSetzenAsync(wunsch, () => !Bildschutz.Gesperrt);
                    if (gesetzt is { } zaehler) Interlocked.Exchange(ref _ablagezaehler, zaehler);
                }
                finally { _ablage.Release(); }
                // Null also stands for text that was there already: that is set as well, unless the lock refused it.
                await SendeAn(von, new { kind = "clip-gesetzt", ok = gesetzt is not null || !Bildschutz.Gesperrt && await Plattform.AblageLesenAsync() == wunsch });
                return;
            case "move" or "button" or "wheel" or "key" or "char":
                // While the screen is protected, input is dropped.
                if (!Bildschutz.Gesperrt) _eingabe.Fuehre(art, w);
                return;
            case "aktion":
                var name = Text(w, "name") ?? "";
                var ok = !Bildschutz.Gesperrt && await Plattform.AktionAsync(name);
                Melde($"Aktion {name}: {(ok ? "ausgeführt" : "abgewiesen")}");
                await SendeAn(von, new { kind = "aktion-ergebnis", name, ok });
                return;
        }
        if (!wer.Empfang.Bearbeite(art, w)) wer.Versand.Bearbeite(art, w);
    }

    private async Task AnfrageAsync(Betrachter wer)
    {
        var einstellungen = Einstellungen.Stand;
        if (Widerruf.IstWiderrufen(wer.Id, wer.Schluessel))
        {
            Melde($"Anfrage von {wer.Name} abgewiesen: widerrufen");
            await WeiseAbAsync(wer.Id, "widerrufen");
            return;
        }
        if (wer.Fremd && !einstellungen.AnfragenVonFremden)
        {
            Melde($"Anfrage von {wer.Name} abgewiesen: fremde Anlage");
            await WeiseAbAsync(wer.Id, "fremd");
            return;
        }
        DesktopFreigabe? freigabe;
        lock (_sperre)
        {
            _freigaben.RemoveAll(f => f.Bis <= DateTime.UtcNow);
            freigabe = _freigaben.FirstOrDefault(f => f.Betrachter == wer.Id && f.Schluessel == wer.Schluessel);
        }
        if (!wer.Fremd && freigabe is not null)
        {
            await ZulassenAsync(wer, freigabe.Rechte);
            return;
        }
        if (!wer.Fremd && !einstellungen.RequirePin)
        {
            await ZulassenAsync(wer, new DesktopRechte());
            return;
        }
        // A guest's card has no PIN until the owner admits it with one.
        var karte = new Karte(new DesktopPinAnzeige(Guid.NewGuid().ToString("N"), wer.Fremd ? "" : NeuePin(), wer.Name,
            wer.Rueckruf!, false, new DesktopRechte(), wer.Fremd), wer, DateTime.UtcNow);
        lock (_sperre)
        {
            foreach (var alt in _karten.Where(k => k.Value.Wer.Id == wer.Id).Select(k => k.Key).ToArray()) _karten.Remove(alt);
            _karten[karte.Anzeige.Id] = karte;
        }
        Wachhalten.WeckeBildschirm();
        // A guest's card lapses unanswered after two minutes, and the guest is refused then.
        if (wer.Fremd) _ = Task.Delay(Gastfrist + TimeSpan.FromSeconds(1)).ContinueWith(_ => Pins());
        Melde($"Anfrage von {wer.Name}: PIN-Karte");
        await SendeAn(wer.Id, new { kind = "warte", pin = !wer.Fremd });
    }

    private static string NeuePin() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");

    private async Task WeiseAbAsync(string an, string grund)
    {
        await SendeAn(an, new { kind = "abgelehnt", grund });
        await SendeAn(an, new { kind = "ende" });
    }

    /// <summary>Die offenen Karten; die eines Gasts verfällt nach zwei Minuten, und der Gast wird abgewiesen.</summary>
    internal DesktopPinAnzeige[] Pins()
    {
        Karte[] abgelaufen;
        DesktopPinAnzeige[] offen;
        lock (_sperre)
        {
            abgelaufen = _karten.Values.Where(k => k.Wer.Fremd && DateTime.UtcNow - k.Seit > Gastfrist).ToArray();
            foreach (var alt in abgelaufen) _karten.Remove(alt.Anzeige.Id);
            offen = _karten.Values.Select(k => k.Anzeige).ToArray();
        }
        foreach (var alt in abgelaufen)
        {
            Melde($"Anfrage von {alt.Wer.Name} abgelaufen");
            _ = WeiseAbAsync(alt.Wer.Id, "abgelaufen");
        }
        return offen;
    }

    private async Task PinAsync(string von, string pin)
    {
        Karte? karte;
        lock (_sperre)
        {
            karte = _karten.Values.FirstOrDefault(k => k.Wer.Id == von && k.Anzeige.Pin.Length > 0);
            if (karte is not null && CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(karte.Anzeige.Pin), System.Text.Encoding.UTF8.GetBytes(pin)))
                _karten.Remove(karte.Anzeige.Id);
            else karte = null;
        }
        if (karte is null)
        {
            Melde("Falsche PIN");
            await SendeAn(von, new { kind = "pin-falsch" });
            return;
        }
        // A ticked twelve hours lets this viewer back without a card until then.
        if (karte.Anzeige.ZwoelfStunden)
            lock (_sperre) _freigaben.Add(new DesktopFreigabe(karte.Wer.Schluessel, karte.Wer.Id, karte.Wer.Name, DateTime.UtcNow.AddHours(12), karte.Anzeige.Rechte));
        await ZulassenAsync(karte.Wer, karte.Anzeige.Rechte);
    }

    /// <summary>Die Wahl auf einer Karte: Haken und Rechte, Abbrechen, oder einen Gast zulassen, wahlweise mit PIN.</summary>
    internal bool WaehlePin(DesktopPinWahl wahl)
    {
        Karte? karte;
        lock (_sperre)
        {
            if (!_karten.TryGetValue(wahl.Id, out karte)) return false;
            if (wahl.Abbrechen || wahl.Zulassen) _karten.Remove(wahl.Id);
            if (wahl.Zulassen && wahl.MitPin)
            {
                // The card with its PIN is a new card, so the closing of the old one cancels nothing.
                var neu = karte with { Anzeige = karte.Anzeige with { Id = Guid.NewGuid().ToString("N"), Pin = NeuePin(), Rechte = wahl.Rechte } };
                _karten[neu.Anzeige.Id] = neu;
            }
            else if (!wahl.Abbrechen && !wahl.Zulassen)
                _karten[wahl.Id] = karte with { Anzeige = karte.Anzeige with { ZwoelfStunden = wahl.ZwoelfStunden && !karte.Wer.Fremd, Rechte = wahl.Rechte } };
        }
        // The guest now waits for the PIN, as a viewer with a PIN card does.
        if (wahl.Zulassen && wahl.MitPin) _ = SendeAn(karte.Wer.Id, new { kind = "warte", pin = true });
        else if (wahl.Abbrechen)
        {
            Melde($"Anfrage von {karte.Wer.Name} abgebrochen");
            _ = WeiseAbAsync(karte.Wer.Id, "abgebrochen");
        }
        else if (wahl.Zulassen) _ = ZulassenAsync(karte.Wer, wahl.Rechte);
        return true;
    }

    private async Task ZulassenAsync(Betrachter wer, DesktopRechte rechte)
    {
        var verbunden = new Verbunden(wer, rechte,
            new DateiEmpfang(o => _ = SendeAn(wer.Id, o), Melde),
            new DateiVersand(o => SendeAn(wer.Id, o).GetAwaiter().GetResult(), Melde));
        bool neu;
        lock (_sperre)
        {
            neu = _sitzung is null;
            _sitzung ??= Guid.NewGuid().ToString("N");
            _verbunden[wer.Id] = verbunden;
            _unbestaetigt.Remove(wer.Id);
            _neustart = false;
        }
        Melde($"{wer.Name} zugelassen: {rechte.AlsText()}");
        await SendeAn(wer.Id, new { kind = "zugelassen", sitzung = _sitzung, rechte = rechte.AlsText() });
        if (neu)
        {
            Schutz.Sitzung(_sitzung!);
            await BeginneSitzungAsync();
        }
        else _wahl?.Aufnahme?.FordereSchluesselbild();
        Sitzungsstand?.Invoke(AktuellerSchildstand);
        if (Einstellungen.Stand.Diagnose)
        {
            await SendeAn(wer.Id, new { kind = "akku", stand = Akku.Lies() });
            await SendeAn(wer.Id, new { kind = "durchsatz", messung = Durchsatzautomatik.Gemeinsam.Aktuell });
        }
    }

    /// <summary>Keeps the Mac awake, starts the capture on screen 0 and watches the owner's clipboard.</summary>
    private async Task BeginneSitzungAsync()
    {
        _wach = new Wachhalten(Melde);
        _bildschutz = new DesktopBildschutz(() => Bildschutz.Generation);
        _wahl = new DesktopAufnahmewahl(
            (n, ausgabe) => Aufnahme.StarteDesktopAsync(n, ausgabe, () => Bildschutz.Generation, Melde),
            _eingabe.Uebernimm,
            (bytes, schluessel, generation) =>
            {
                if (_bildschutz?.Markiere(new EncodedFrame(bytes, schluessel), generation) is { } bild)
                    _ = SendeAsync(bild.Data, WebSocketMessageType.Binary);
            },
            Melde);
        try { await _wahl.StarteAsync(0); }
        catch (InvalidOperationException fehler) { Melde("Aufnahme: " + fehler.Message); }
        Interlocked.Exchange(ref _ablagegeneration, Bildschutz.Generation);
        Interlocked.Exchange(ref _ablagezaehler, await Plattform.AblageZaehlerAsync());
        _ablagetakt = new Timer(_ => _ = PruefeAblageAsync(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>What the owner copies goes to the viewers whose clipboard right is on.</summary>
    private async Task PruefeAblageAsync()
    {
        // A tick finds the clipboard busy with a write or an earlier tick and leaves it to the next one.
        if (!await _ablage.WaitAsync(0)) return;
        string? text;
        try
        {
            var generation = Bildschutz.Generation;
            if (generation != Interlocked.Read(ref _ablagegeneration))
            {
                // What the owner copied while the screen was protected never goes out: once the
                // protection has ended, the count of that moment becomes the known one.
                if (Bildschutz.Gesperrt) return;
                var jetzt = await Plattform.AblageZaehlerAsync();
                if (Bildschutz.Generation != generation) return;
                Interlocked.Exchange(ref _ablagezaehler, jetzt);
                Interlocked.Exchange(ref _ablagegeneration, generation);
                return;
            }
            (var zaehler, text) = await Plattform.AblagePruefenAsync(Interlocked.Read(ref _ablagezaehler));
            if (text is null || zaehler == 0) return;
            Interlocked.Exchange(ref _ablagezaehler, zaehler);
        }
        finally { _ablage.Release(); }
        Verbunden[] ziele;
        lock (_sperre) ziele = _verbunden.Values.Where(v => v.Rechte.Zwischenablage).ToArray();
        foreach (var v in ziele) await SendeAn(v.Wer.Id, new { kind = "clip", text });
    }

    /// <summary>Before quitting: the family alarm sends the end reports of its open sessions.</summary>
    internal ValueTask BeendeAsync() => _familienalarm?.DisposeAsync() ?? ValueTask.CompletedTask;

    /// <summary>Drops a viewer; the last one ends the session. The owner's drops count towards revocation.</summary>
    private async Task EntferneAsync(string id, bool vomBesitzer, bool sagen)
    {
        Verbunden? wer;
        bool ende;
        lock (_sperre)
        {
            foreach (var alt in _karten.Where(k => k.Value.Wer.Id == id).Select(k => k.Key).ToArray()) _karten.Remove(alt);
            if (!_verbunden.Remove(id, out wer)) return;
            if (sagen) _unbestaetigt.Add(id);
            ende = _verbunden.Count == 0;
        }
        wer.Empfang.Unterbrechen();
        wer.Versand.Beende();
        if (vomBesitzer) Widerruf.Merke(wer.Wer.Id, wer.Wer.Schluessel, wer.Wer.Name, wer.Wer.Rueckruf);
        Melde($"{wer.Wer.Name} getrennt{(vomBesitzer ? " vom Besitzer" : "")}");
        if (sagen && !await SendeAn(id, new { kind = "ende" })) lock (_sperre) _unbestaetigt.Remove(id);
        if (ende) await BeendeSitzungAsync();
        Sitzungsstand?.Invoke(AktuellerSchildstand);
    }

    private async Task BeendeSitzungAsync()
    {
        lock (_sperre) { _sitzung = null; _neustart = false; }
        Schutz.Sitzung("");
        _ablagetakt?.Dispose();
        if (_wahl is { } wahl) await wahl.StoppeAsync();
        _wahl = null;
        _wach?.Dispose();
        _wach = null;
    }

    /// <summary>The relay dropped: every viewer is gone with it.</summary>
    private void Verbindungsende()
    {
        string[] alle;
        lock (_sperre) { alle = [.. _verbunden.Keys]; _unbestaetigt.Clear(); _karten.Clear(); }
        foreach (var id in alle) EntferneAsync(id, vomBesitzer: false, sagen: false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Drops every viewer of that session (all sessions when null). With pruefeAbbauverweigerung a
    /// viewer the relay has not confirmed gone within two seconds is cut by reopening the relay. True
    /// when no viewer of it is left.
    /// </summary>
    internal async Task<bool> TrenneAlleAsync(string? kennung = null, bool vomBesitzer = true, bool trenneSessions = false,
        bool pruefeAbbauverweigerung = false)
    {
        string[] ids;
        lock (_sperre) ids = kennung is null || kennung == _sitzung ? [.. _verbunden.Keys] : [];
        if (trenneSessions)
            lock (_sperre) _freigaben.RemoveAll(f => ids.Contains(f.Betrachter));
        foreach (var id in ids) await EntferneAsync(id, vomBesitzer, sagen: true);
        bool Offen() { lock (_sperre) return ids.Any(_unbestaetigt.Contains); }
        if (pruefeAbbauverweigerung && Offen())
        {
            for (var i = 0; i < 20 && Offen(); i++) await Task.Delay(100);
            if (Offen())
            {
                Melde("Abbau nicht bestätigt: Leitung wird neu aufgebaut");
                BaueNeuAuf();
                lock (_sperre) foreach (var id in ids) _unbestaetigt.Remove(id);
            }
        }
        lock (_sperre) return !ids.Any(_verbunden.ContainsKey) && (!Offen() || !pruefeAbbauverweigerung);
    }

    internal bool SendeChat(string text)
    {
        string[] ziele;
        lock (_sperre) ziele = [.. _verbunden.Keys];
        foreach (var id in ziele) _ = SendeAn(id, new { kind = "chat", text });
        return ziele.Length > 0 && _leitung is { State: WebSocketState.Open };
    }

    /// <summary>Clicks of the tray on rights, disconnects and re-admission.</summary>
    internal async Task<bool> KlickeAsync(string id, Action<string> meldung)
    {
        if (id.StartsWith(Hostmenue.IdRechte, StringComparison.Ordinal) && id[Hostmenue.IdRechte.Length..].Split('.') is [var betrachter, var feld])
        {
            DesktopRechte? rechte = null;
            lock (_sperre)
                if (_verbunden.TryGetValue(betrachter, out var v)) rechte = v.Rechte = v.Rechte.Schalte(feld);
            if (rechte is null) return false;
            Melde($"Rechte von {betrachter}: {rechte.AlsText()}");
            await SendeAn(betrachter, new { kind = "rechte", rechte = rechte.AlsText() });
            return true;
        }
        if (id.StartsWith(Hostmenue.IdTrennen, StringComparison.Ordinal))
        {
            var getrennt = id[Hostmenue.IdTrennen.Length..];
            lock (_sperre)
                if (!_verbunden.ContainsKey(getrennt)) return _freigaben.RemoveAll(f => f.Betrachter == getrennt) > 0;
            await EntferneAsync(getrennt, vomBesitzer: true, sagen: true);
            return true;
        }
        switch (id)
        {
            case Hostmenue.IdWiederZulassen:
                foreach (var e in Widerrufene()) Widerruf.HebeAuf(e.ViewerId);
                return true;
            case Hostmenue.IdKontenFreigeben:
                foreach (var e in Widerruf.Gesperrte()) Widerruf.HebeAuf(e.ViewerId);
                return true;
            case Hostmenue.IdAktualisierung:
                return await SucheAktualisierungAsync(meldung);
        }
        return false;
    }

    private IReadOnlyList<Menuesitzung> Menuesitzungen()
    {
        lock (_sperre)
            return _verbunden.Values.Select(v => new Menuesitzung(v.Wer.Id, v.Wer.Name, v.Rechte.AlsText(),
                v.Rechte.Eingabe, v.Rechte.System, v.Rechte.Zwischenablage, v.Rechte.Dateien)).ToArray();
    }

    private IReadOnlyList<Menuefreigabe> Menuefreigaben()
    {
        lock (_sperre)
            return _freigaben.Where(f => f.Bis > DateTime.UtcNow).Select(f => new Menuefreigabe(f.Betrachter, f.Name, f.Bis)).ToArray();
    }

    /// <summary>The revoked viewers that are not blocked; the list hands out the same entries from both calls.</summary>
    private IEnumerable<Widerrufsliste.Eintrag> Widerrufene() => Widerruf.Alle().Except(Widerruf.Gesperrte());

    private IReadOnlyList<string> Getrennte() => Widerrufene().Select(e => e.Name ?? e.ViewerId).ToArray();

    /// <summary>
    /// While the setting is on, each viewer gets the desktop picture once; the menu calls this
    /// with the setting every time it fetches its state.
    /// </summary>
    internal bool TeileHintergrund(bool an)
    {
        if (!an) return true;
        Verbunden[] ohne;
        lock (_sperre) ohne = _verbunden.Values.Where(v => !v.HatGeraetebild).ToArray();
        if (ohne.Length == 0) return true;
        if (AppKit.NSWorkspace.SharedWorkspace.DesktopImageUrl(AppKit.NSScreen.MainScreen!) is not { } bild) return false;
        var png = Convert.ToBase64String(File.ReadAllBytes(bild.Path));
        foreach (var v in ohne)
        {
            v.HatGeraetebild = true;
            _ = SendeAn(v.Wer.Id, new { kind = "geraetebild", png });
        }
        return true;
    }
}
