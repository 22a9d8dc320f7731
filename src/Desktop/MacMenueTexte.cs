/*
 * Supplies the menu bar captions for each language as parallel lists: a caption is found by taking
 * the key's position in Schluessel and reading the same position in that language's list. The
 * table is built once in static fields and is only read afterwards. A language tag that is not an
 * exact dictionary key falls back to the English list. A key missing from Schluessel has no
 * fallback.
 */
namespace ElvaVik.Desktop;

/// <summary>Die Wörter der Menüleiste in allen Sprachen, nach Schlüssel nachzuschlagen.</summary>
public static class MacMenueTexte
{
    /// <summary>Die Reihenfolge der Schlüssel ist die der Texte jeder Sprache.</summary>
    public static readonly string[] Schluessel =
    [
        "ueber", "einstellungen", "update", "dienste", "ausblenden", "andere", "alle", "beenden",
        "bearbeiten", "widerrufen", "ausschneiden", "kopieren", "einsetzen", "auswaehlen",
        "sitzung", "verbinden", "hinzufuegen", "trennen", "fenster", "minimieren", "zoomen",
        "vollbild", "hilfe", "kontakt", "problem", "datenschutz",
    ];

    /// <summary>
    /// Each list is indexed by position, not by name, so it must hold one caption per key in
    /// exactly the order of Schluessel. Inserting, removing or reordering a key means editing every
    /// list at the same spot, or later captions shift onto the wrong menu item. The dictionary uses
    /// the default ordinal comparer, so language tags match only with exact case and spelling: "de"
    /// is found, while "DE" or "de-AT" is not and gets English.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texte = new()
    {
        ["de"] =
        [
            "Über elvavik", "Einstellungen …", "Nach Aktualisierungen suchen", "Dienste",
            "elvavik ausblenden", "Andere ausblenden", "Alle einblenden",
            "elvavik beenden", "Bearbeiten", "Widerrufen", "Ausschneiden", "Kopieren",
            "Einsetzen", "Alles auswählen", "Sitzung", "Verbinden …", "Gerät hinzufügen …",
            "Sitzung beenden", "Fenster", "Minimieren", "Zoomen", "Vollbild", "Hilfe",
            "Hilfe & Kontakt", "Problem melden", "Datenschutz",
        ],
        ["en"] =
        [
            "About elvavik", "Settings …", "Check for Updates", "Services",
            "Hide elvavik", "Hide Others", "Show All",
            "Quit elvavik", "Edit", "Undo", "Cut", "Copy", "Paste", "Select All",
            "Session", "Connect …", "Add Device …", "End Session",
            "Window", "Minimize", "Zoom", "Full Screen", "Help",
            "Help & Contact", "Report a Problem", "Privacy",
        ],
        ["es"] =
        [
            "Acerca de elvavik", "Ajustes …", "Buscar actualizaciones", "Servicios",
            "Ocultar elvavik", "Ocultar otros", "Mostrar todo",
            "Salir de elvavik", "Edición", "Deshacer", "Cortar", "Copiar", "Pegar",
            "Seleccionar todo", "Sesión", "Conectar …", "Añadir dispositivo …",
            "Finalizar sesión", "Ventana", "Minimizar", "Zoom", "Pantalla completa", "Ayuda",
            "Ayuda y contacto", "Informar de un problema", "Privacidad",
        ],
        ["fr"] =
        [
            "À propos de elvavik", "Réglages …", "Rechercher des mises à jour", "Services",
            "Masquer elvavik", "Masquer les autres", "Tout afficher",
            "Quitter elvavik", "Édition", "Annuler", "Couper", "Copier", "Coller",
            "Tout sélectionner", "Session", "Se connecter …", "Ajouter un appareil …",
            "Terminer la session", "Fenêtre", "Réduire", "Zoom", "Plein écran", "Aide",
            "Aide et contact", "Signaler un problème", "Confidentialité",
        ],
        ["it"] =
        [
            "Informazioni su elvavik", "Impostazioni …", "Cerca aggiornamenti", "Servizi",
            "Nascondi elvavik", "Nascondi altre", "Mostra tutte",
            "Esci da elvavik", "Modifica", "Annulla", "Taglia", "Copia", "Incolla",
            "Seleziona tutto", "Sessione", "Connetti …", "Aggiungi dispositivo …",
            "Termina sessione", "Finestra", "Riduci a icona", "Zoom", "Schermo intero",
            "Aiuto", "Aiuto e contatti", "Segnala un problema", "Privacy",
        ],
        ["nl"] =
        [
            "Over elvavik", "Instellingen …", "Zoek naar updates", "Voorzieningen",
            "Verberg elvavik", "Verberg andere", "Toon alles",
            "Stop elvavik", "Wijzig", "Herstel", "Knip", "Kopieer", "Plak", "Selecteer alles",
            "Sessie", "Verbinden …", "Apparaat toevoegen …", "Sessie beëindigen", "Venster",
            "Minimaliseer", "Zoom", "Schermvullend", "Help", "Hulp en contact",
            "Probleem melden", "Privacy",
        ],
        ["pl"] =
        [
            "O elvavik", "Ustawienia …", "Sprawdź uaktualnienia", "Usługi",
            "Ukryj elvavik", "Ukryj pozostałe", "Pokaż wszystko",
            "Zakończ elvavik", "Edycja", "Cofnij", "Wytnij", "Kopiuj", "Wklej",
            "Zaznacz wszystko", "Sesja", "Połącz …", "Dodaj urządzenie …",
            "Zakończ sesję", "Okno", "Minimalizuj", "Zoom", "Pełny ekran", "Pomoc",
            "Pomoc i kontakt", "Zgłoś problem", "Prywatność",
        ],
        ["sv"] =
        [
            "Om elvavik", "Inställningar …", "Sök efter uppdateringar", "Tjänster",
            "Göm elvavik", "Göm övriga", "Visa alla",
            "Avsluta elvavik", "Redigera", "Ångra", "Klipp ut", "Kopiera", "Klistra in",
            "Markera allt", "Session", "Anslut …", "Lägg till enhet …", "Avsluta session",
            "Fönster", "Minimera", "Zooma", "Helskärm", "Hjälp", "Hjälp och kontakt",
            "Rapportera ett problem", "Integritet",
        ],
        ["uk"] =
        [
            "Про elvavik", "Параметри …", "Перевірити оновлення", "Служби",
            "Сховати elvavik", "Сховати інші", "Показати всі",
            "Завершити elvavik", "Редагування", "Скасувати", "Вирізати", "Копіювати",
            "Вставити", "Вибрати все", "Сеанс", "Підключитися …", "Додати пристрій …",
            "Завершити сеанс", "Вікно", "Згорнути", "Масштаб", "На весь екран", "Довідка",
            "Довідка й контакти", "Повідомити про проблему", "Конфіденційність",
        ],
        ["wien"] =
        [
            "Über elvavik", "Einstellungen …", "Nach Aktualisierungen schauen", "Dienste",
            "elvavik ausblenden", "Andere ausblenden", "Alle einblenden",
            "elvavik beenden", "Bearbeiten", "Widerrufen", "Ausschneiden", "Kopieren",
            "Einsetzen", "Alles auswählen", "Sitzung", "Verbinden …", "Gerät dazunehmen …",
            "Sitzung beenden", "Fenster", "Minimieren", "Zoomen", "Vollbild", "Hilfe",
            "Hilfe & Kontakt", "Problem melden", "Datenschutz",
        ],
    };

    /// <summary>
    /// Resolves in two steps: GetValueOrDefault picks the list for sprache or else the English one,
    /// then Array.IndexOf gives the key's position in that list. Example: Text("fr", "kopieren")
    /// finds "kopieren" at index 11 and returns "Copier", while Text("ja", "kopieren") has no "ja"
    /// list and returns "Copy". An unknown schluessel yields index -1, and reading that position
    /// throws IndexOutOfRangeException. A null sprache throws ArgumentNullException from the
    /// dictionary lookup.
    /// </summary>
    public static string Text(string sprache, string schluessel) =>
        Texte.GetValueOrDefault(sprache, Texte["en"])[Array.IndexOf(Schluessel, schluessel)];
}
