using System;
using System.Collections.Generic;
using System.Linq;
using ElvaVik.Host.Windows;
using ElvaVik.Shell.Windows;

namespace ElvaVik.Host.Windows;

/// <summary>
/// Die Punkte des Tray-Menüs: Kennung, Einstellungen, Schutz, je
/// Verbindung die Rechte (Eingabe, Systemaktionen, Zwischenablage,
/// Dateien) als Ankreuzfelder und die Trennung, dazu Freigaben,
/// getrennte Betrachter, gesperrte Konten, Aktualisierung und Fassung.
/// </summary>
public static class Hostmenue
{
    // Die vergebenen Kennungen. "Rechte." und "Trennen." sind Präfixe:
    // hinter jedem steht die Kennung der Verbindung.
    public const string IdKennung = "kennung";
    public const string IdEinstellungen = "einstellungen";
    public const string IdAvast = "avast";
    public const string IdSchutzengel = "schutzengel";
    public const string IdAustausch = "austausch";
    public const string IdAktualisierung = "aktualisierung";
    public const string IdFassung = "fassung";
    public const string IdWiederZulassen = "wiederzulassen";
    public const string IdKontenFreigeben = "kontenfreigeben";
    public const string IdRechte = "rechte.";
    public const string IdTrennen = "trennen.";

    /// <summary>
    /// Ordnet die Menüpunkte für den Tray: jede Trennung wandert hinter
    /// einem Trenner ans Ende des Untermenüs der Rechte derselben
    /// Verbindung; Trennungen stehen nicht mehr auf der obersten Ebene.
    /// </summary>
    public static ElvaVik.Shell.Windows.Menuepunkt[] FuerTray(ElvaVik.Shell.Windows.Menuepunkt[] punkte)
    {
        // A root carries no further dot after the prefix. Its checkbox items
        // ("rechte.<id>.eingabe") are excluded this way, and so is any connection whose own id
        // contains a dot.
        static bool IstRechteWurzel(ElvaVik.Shell.Windows.Menuepunkt p)
            => p.Id.StartsWith(IdRechte, StringComparison.Ordinal)
                && !p.Id.AsSpan(IdRechte.Length).Contains('.');

        // ToDictionary throws on a duplicate key. Baue drops shares whose viewer is already
        // connected, which keeps a session and a share from giving the same key.
        var trennungen = punkte
            .Where(p => p.Id.StartsWith(IdTrennen, StringComparison.Ordinal)).ToDictionary(p => p.Id[IdTrennen.Length..], StringComparer.Ordinal);
        var wurzeln = punkte.Where(IstRechteWurzel).Select(p => p.Id[IdRechte.Length..]).ToHashSet(StringComparer.Ordinal);
        var ergebnis = new List<ElvaVik.Shell.Windows.Menuepunkt>(punkte.Length);
        foreach (var punkt in punkte)
        {
            // An entry with this prefix is dropped here when the rights root of its connection
            // takes it in below; a share's entry has no root and stays where it is.
            if (punkt.Id.StartsWith(IdTrennen, StringComparison.Ordinal) && wurzeln.Contains(punkt.Id[IdTrennen.Length..]))
            { // Die Trennung steht im Untermenü des Rechtepunkts.
                continue;
            }

            // The with expression builds a new item, so the caller's array stays unchanged.
            if (IstRechteWurzel(punkt) && trennungen.TryGetValue(punkt.Id[IdRechte.Length..], out var trennung))
            {
                // Die Trennung kommt hinter einem Trenner ans Ende des
                // Untermenüs.
                ergebnis.Add(punkt with
                {
                    Untermenue = [.. punkt.Untermenue, new ElvaVik.Shell.Windows.Menuepunkt { Trenner = true }, trennung],
                });
                continue;
            }

            ergebnis.Add(punkt);
        }

        // Kein doppelter Trenner in der flachen Reihenfolge.
        for (var i = ergebnis.Count - 1; i > 0; i--)
        {
            if (ergebnis[i].Trenner && ergebnis[i - 1].Trenner)
            {
                ergebnis.RemoveAt(i);
            }
        }

        return [.. ergebnis];
    }

    /// <summary>
    /// Die vier Rechte einer Verbindung — Feldkennung hinter
    /// <see cref="IdRechte"/> und der Schlüssel des Anzeigetextes.
    /// </summary>
    public static readonly (string Id, string Schluessel)[] Rechtefelder =
    [
        ("eingabe", "H.Tray.RechteEingabe"),
        ("system", "H.Tray.RechteSystem"),
        ("zwischenablage", "H.Tray.RechteZwischenablage"),
        ("dateien", "H.Tray.RechteDateien"),
    ];

    public static ElvaVik.Shell.Windows.Menuepunkt[] Baue(Menuezustand zustand, Hostsprachwahl sprache)
    {
        var punkte = new List<ElvaVik.Shell.Windows.Menuepunkt>
        {
            new() { Id = IdKennung, Beschriftung = Hostsprache.TextIn(sprache, "H.Tray.Kennung"), Hervorgehoben = true },
            new() { Id = IdEinstellungen, Beschriftung = Hostsprache.TextIn(sprache, "H.Tray.Einstellungen"), Hervorgehoben = true },
            new() { Id = IdSchutzengel, Beschriftung = Hostsprache.TextIn(sprache, "H.Engel.Titel"), Hinweis = Hostsprache.TextIn(sprache, "H.Engel.Titel.Hinweis") },
        };
        if (zustand.AvastVorhanden)
        {
            punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt { Id = IdAvast, Beschriftung = Hostsprache.TextIn(sprache, "H.Avast.Titel") });
        }

        // Eine Freigabe, deren Betrachter schon verbunden ist, erscheint
        // nicht noch einmal.
        var verbunden = zustand.Sitzungen.Select(s => s.BetrachterId).ToHashSet(StringComparer.Ordinal);
        // Taken once as an array because it is both counted and iterated below.
        var freigaben = zustand.Freigaben.Where(f => !verbunden.Contains(f.BetrachterId)).ToArray();
        // The separator is added only when at least one connection entry follows, so it never
        // stands directly above the closing separator.
        if (zustand.Sitzungen.Count > 0 || freigaben.Length > 0 || zustand.Getrennte.Count > 0 || zustand.GesperrteKonten > 0)
        {
            punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt { Trenner = true });
        }

        foreach (var sitzung in zustand.Sitzungen)
        {
            // The checkbox ids below extend this root with "." and the field id, which FuerTray
            // relies on to tell roots from their children.
            var wurzel = IdRechte + sitzung.BetrachterId;
            // Index i pairs with Rechtefelder, so this order must match that table's order.
            bool[] an = [sitzung.Eingabe, sitzung.Systemaktionen, sitzung.Zwischenablage, sitzung.Dateien];
            punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt
            {
                Id = wurzel,
                Beschriftung = Hostsprache.TextIn(sprache, "H.Tray.Rechte", sitzung.Beschriftung),
                Hinweis = Hostsprache.TextIn(sprache, "H.Tray.Rechte.Hinweis", sitzung.Rechtesatz),
                Untermenue = Rechtefelder.Select((feld, i) => new ElvaVik.Shell.Windows.Menuepunkt
                {
                    Id = wurzel + "." + feld.Id,
                    Beschriftung = Hostsprache.TextIn(sprache, feld.Schluessel),
                    Ankreuzbar = true,
                    Angehakt = an[i],
                }).ToArray(),
            });
            punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt
            {
                Id = IdTrennen + sitzung.BetrachterId,
                Beschriftung = Hostsprache.TextIn(sprache, "H.Tray.Trennen", sitzung.Beschriftung),
                Hinweis = Hostsprache.TextIn(sprache, "H.Tray.Trennen.Hinweis"),
            });
        }

        foreach (var freigabe in freigaben)
        {
            punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt
            {
                Id = IdTrennen + freigabe.BetrachterId,
                Beschriftung = Hostsprache.TextIn(sprache, "H.Tray.FreigabeBeenden", freigabe.Beschriftung),
                Hinweis = Hostsprache.TextIn(sprache, "H.Tray.FreigabeBeenden.Hinweis", freigabe.BisUtc.ToLocalTime()),
            });
        }

        if (zustand.Getrennte.Count > 0)
        {
            punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt
            {
                Id = IdWiederZulassen,
                Beschriftung = Hostsprache.TextIn(sprache, "H.Tray.WiederZulassen", string.Join(", ", zustand.Getrennte)),
                Hinweis = Hostsprache.TextIn(sprache, "H.Tray.WiederZulassen.Hinweis"),
            });
        }

        if (zustand.GesperrteKonten > 0)
        {
            punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt
            {
                Id = IdKontenFreigeben,
                Beschriftung = Hostsprache.TextIn(sprache, "H.Tray.KontenFreigeben", zustand.GesperrteKonten),
                Hinweis = Hostsprache.TextIn(sprache, "H.Tray.KontenFreigeben.Hinweis"),
            });
        }

        punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt { Trenner = true });
        if (zustand.AustauschordnerVorhanden)
        {
            punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt { Id = IdAustausch, Beschriftung = Hostsprache.TextIn(sprache, "H.Tray.Austausch") });
        }
        if (zustand.AktualisierungMoeglich)
        { // Laufende Suche = der Punkt gesperrt (ein zweiter Klick wäre eine zweite Abfrage; der Gerätenutzer sieht, dass schon gesucht wird) und beschriftet.
            punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt
            {
                Id = IdAktualisierung,
                Beschriftung = Hostsprache.TextIn(sprache, zustand.SucheLaeuft ? "H.Tray.AktualisierungLaeuft" : "H.Tray.Aktualisierung"),
                Aktiviert = !zustand.SucheLaeuft,
                Hinweis = Hostsprache.TextIn(sprache, "H.Tray.Aktualisierung.Hinweis"),
            });
        }

        punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt { Trenner = true });
        punkte.Add(new ElvaVik.Shell.Windows.Menuepunkt
        {
            Id = IdFassung,
            Beschriftung = zustand.Dienstfassung is { Length: > 0 } dienst
                ? Hostsprache.TextIn(sprache, "H.Tray.FassungMitDienst", zustand.Fassung, dienst)
                : Hostsprache.TextIn(sprache, "H.Tray.Fassung", zustand.Fassung),
            Infozeile = true,
            Aktiviert = false,
        });
        return [.. punkte];
    }
}
