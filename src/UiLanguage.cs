/*
 * Translates interface text whose source form is Polish into the selected language, using a
 * built-in English table and optional JSON language files. Every lookup goes through T. T first
 * turns any known translated text back into its Polish key with ToPolish. It then maps that key to
 * the current language by exact match, by a translated prefix, or, for English only, by fragment
 * replacement. Apply walks a control tree once, rewriting labels, headers, tooltips, placeholders
 * and list items, and hooks TextChanged so texts assigned later are retranslated too. External
 * files load once, on the first call to AvailableLanguages or NormalizeCode.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.Json;

namespace MySQLFront;

/// <summary>
/// Keeps all state in static fields with no locking, so every form that calls Apply shares the same
/// language, tables and hooks.
/// </summary>
internal static class UiLanguage
{
    /// <summary>
    /// One entry for a language picker; ToString returns Name so list controls that display items
    /// through ToString show the readable name, while Code is what SetLanguage expects.
    /// </summary>
    internal sealed record LanguageChoice(string Code, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Shape of both the built-in tables and the JSON language files. Translations maps the Polish
    /// source text, exactly as shown in the interface, to the text in this language.
    /// </summary>
    private sealed class LanguageFile
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Ordinal keys: a translation is found only when the Polish text matches character for
        /// character, including case, accelerator ampersands and trailing spaces or colons.
        /// </summary>
        public Dictionary<string, string> Translations { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Registry of known languages keyed case-insensitively by code. Polish has no translations
    /// because it is the source language, and T returns the Polish form directly when it is
    /// current. External files with the same code replace these entries.
    /// </summary>
    private static readonly Dictionary<string, LanguageFile> Languages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pl"] = new() { Code = "pl", Name = "Polski" },
        ["en"] = new() { Code = "en", Name = "English", Translations = English() }
    };

    /// <summary>
    /// Marker tables record which controls, tool strip items and grids already carry a hook, so
    /// repeated Apply calls never add a second handler. The weak keys let disposed controls be
    /// collected instead of being kept alive here.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> AttachedControls = new();
    private static readonly ConditionalWeakTable<ToolStripItem, object> AttachedItems = new();
    private static readonly ConditionalWeakTable<DataGridView, object> AttachedGrids = new();
    /// <summary>
    /// Polish prefixes that are followed by variable text such as a name, count or message. Each
    /// one must also be a key in a language's Translations for T to map it. The tail after the
    /// prefix is carried over unchanged, e.g. "Połączono: srv1" becomes "Connected: srv1".
    /// </summary>
    private static readonly string[] PrefixTranslations =
    [
        "Błąd: ", "Błąd eksportu: ", "Nie udało się zapisać zmian:", "Nie udało się wczytać pliku:",
        "Projektant tabeli — ", "Zrzut bazy ", "Wiersze ", "Gotowe w ", "Połączono: ",
        "Nie znaleziono tekstu ", "Zamieniono ", "Zaimportowano ", "Zapisano zrzut bazy "
    ];
    /// <summary>
    /// English-only fallback: Polish fragments replaced in list order wherever they occur in a text
    /// with no exact or prefix match. Longer phrases come before their substrings, so "wierszy" and
    /// "wiersze" precede "wiersz"; otherwise "5 wierszy" would become "5 rowy". Likewise the
    /// delete-database question precedes the generic delete question, and the same order applies in
    /// reverse inside ToPolish.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] EnglishFragments =
    [
        new("Czy na pewno usunąć bazę danych", "Are you sure you want to delete the database"),
        new("Czy na pewno usunąć", "Are you sure you want to delete"),
        new("Tej operacji nie można cofnąć.", "This operation cannot be undone."),
        new("Wszystkie wiersze zostaną usunięte.", "All rows will be deleted."),
        new("Nie udało się utworzyć użytkownika:", "Could not create the user:"),
        new("Nie udało się usunąć użytkownika:", "Could not delete the user:"),
        new("Nie udało się nadać uprawnień:", "Could not grant privileges:"),
        new("Nie udało się odebrać uprawnień:", "Could not revoke privileges:"),
        new("Nie znaleziono obiektu pasującego do", "No object matching"),
        new("Zakończyć połączenie o identyfikatorze", "Terminate the connection with ID"),
        new("Skopiować także dane?", "Copy the data as well?"),
        new("sama struktura", "structure only"),
        new("Wykonać", "Execute"),
        new("poleceń z pliku", "statements from the file"),
        new("Wykonano", "Executed"),
        new("Zaimportowano", "Imported"),
        new("Zapisano zrzut bazy", "Saved database dump"),
        new("do pliku", "to file"),
        new("Aktywna baza:", "Active database:"),
        new("Baza:", "Database:"),
        new("Tabele + widoki", "Tables + views"),
        new("sekwencje", "sequences"),
        new("Wybierz bazę danych w drzewie, aby zobaczyć listę obiektów.", "Select a database in the tree to see its objects."),
        new("Wybierz tabelę lub widok w drzewie, aby zobaczyć dane.", "Select a table or view in the tree to see its data."),
        new("Wybierz obiekt w drzewie, aby zobaczyć jego definicję.", "Select an object in the tree to see its definition."),
        new("Wybierz sesję", "Select a session"),
        new("lub utwórz nowe połączenie", "or create a new connection"),
        new("Brak połączenia", "Not connected"),
        new("Zapytanie wykonane pomyślnie.", "Query completed successfully."),
        new("Zmieniono", "Affected"),
        new("Zapytanie przerwane przez użytkownika.", "Query cancelled by the user."),
        new("Eksport przerwany przez użytkownika.", "Export cancelled by the user."),
        new("Eksport zakończony:", "Export completed:"),
        new("Błąd importu:", "Import error:"),
        new("Błąd zrzutu:", "Dump error:"),
        new("Błąd w poleceniu nr", "Error in statement no."),
        new("Nowy indeks —", "New index —"),
        new("Nowy klucz obcy —", "New foreign key —"),
        new("Nowa sekwencja —", "New sequence —"),
        new("Właściwości —", "Properties —"),
        new("Nowy klucz obcy", "New foreign key"),
        new("Nie znaleziono tekstu", "Text not found"),
        new("wystąpień.", "occurrences."),
        new("wierszy", "rows"), new("wiersze", "rows"), new("wiersz", "row"),
        new("poleceń", "statements"), new("polecenia", "statements"), new("polecenie", "statement")
    ];
    /// <summary>
    /// Set on the first load attempt so the language folders are scanned at most once per process,
    /// even when nothing is found or every file fails.
    /// </summary>
    private static bool _loadedExternal;
    /// <summary>
    /// Re-entrancy guard for the TextChanged hooks: assigning the translated text raises
    /// TextChanged again, and this flag makes that nested event return at once. One flag serves all
    /// controls and items.
    /// </summary>
    private static bool _translating;

    /// <summary>
    /// Always a lower-case code present in Languages, because SetLanguage is its only writer.
    /// Changing it leaves texts already on screen as they are; they change when Apply runs again or
    /// when a hooked Text is next assigned.
    /// </summary>
    public static string CurrentCode { get; private set; } = "pl";

    /// <summary>
    /// Lists languages for a picker: Polish first, English second, then any external ones ordered
    /// by display name in the current culture, ignoring case. Reading it triggers the one-time load
    /// of external files.
    /// </summary>
    public static IReadOnlyList<LanguageChoice> AvailableLanguages
    {
        get
        {
            LoadExternalLanguages();
            return Languages.Values
                .OrderBy(x => x.Code.Equals("pl", StringComparison.OrdinalIgnoreCase) ? 0 :
                    x.Code.Equals("en", StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => new LanguageChoice(x.Code, x.Name))
                .ToArray();
        }
    }

    /// <summary>
    /// Maps a requested code to one known in Languages, falling back to "pl" for null, blank or
    /// unknown codes. Example: " EN " is trimmed to "EN", found by the case-insensitive lookup and
    /// returned as "en", matching the lower-case keys stored for both built-in and loaded
    /// languages.
    /// </summary>
    public static string NormalizeCode(string? code)
    {
        LoadExternalLanguages();
        string value = (code ?? "").Trim();
        return Languages.ContainsKey(value) ? value.ToLowerInvariant() : "pl";
    }

    /// <summary>
    /// Normalising here keeps CurrentCode usable in T's exact comparisons against "pl" and "en".
    /// </summary>
    public static void SetLanguage(string code) => CurrentCode = NormalizeCode(code);

    /// <summary>
    /// Translates a text that may be in Polish or in any loaded language; ToPolish first maps
    /// already translated text back to its key. Example with English current: "Błąd: timeout" has
    /// no exact entry, matches the prefix "Błąd: " and returns "Error: timeout". "Wykonano 3
    /// poleceń" matches neither, so the fragment list turns it into "Executed 3 statements".
    /// </summary>
    public static string T(string source)
    {
        // Null becomes an empty string and an empty string is returned as is, so callers never get
        // null back.
        if (string.IsNullOrEmpty(source)) return source ?? "";
        string polish = ToPolish(source);
        // With Polish current, the Polish form itself is the answer, which also turns previously
        // translated text back into Polish.
        if (CurrentCode == "pl" || !Languages.TryGetValue(CurrentCode, out LanguageFile? language)) return polish;
        // An exact match on the whole Polish text wins over the prefix and fragment rules.
        if (language.Translations.TryGetValue(polish, out string? exact)) return exact;
        // The first listed prefix the text starts with decides, but only if this language
        // translates that prefix; otherwise the loop moves on to the next prefix.
        foreach (string prefix in PrefixTranslations)
        {
            if (polish.StartsWith(prefix, StringComparison.Ordinal) &&
                language.Translations.TryGetValue(prefix, out string? translatedPrefix))
                return translatedPrefix + polish[prefix.Length..];
        }
        // Fragment replacement exists only for English; other languages without an exact or prefix
        // match fall through and return the Polish text.
        if (CurrentCode == "en")
        {
            string fallback = polish;
            // Each pair replaces every occurrence in turn, so a later pair sees the output of
            // earlier ones.
            foreach (var pair in EnglishFragments)
                fallback = fallback.Replace(pair.Key, pair.Value);
            return fallback;
        }
        return polish;
    }

    /// <summary>
    /// Scans each language for a translation equal to the whole text and returns its Polish key,
    /// then tries that language's translated prefixes, keeping the tail. Example: "Save" equals the
    /// value of "Zapisz" and returns "Zapisz"; "Connected: srv1" starts with the translation of
    /// "Połączono: " and returns "Połączono: srv1". When keys share a value, such as "Typ" and
    /// "Rodzaj" giving "Type", the first pair enumerated wins.
    /// </summary>
    private static string ToPolish(string source)
    {
        foreach (LanguageFile language in Languages.Values)
        {
            foreach (var pair in language.Translations)
            {
                // Ordinal comparison of the whole text, so case and spacing must match the stored
                // translation exactly.
                if (string.Equals(pair.Value, source, StringComparison.Ordinal)) return pair.Key;
            }
            foreach (string prefix in PrefixTranslations)
            {
                if (language.Translations.TryGetValue(prefix, out string? translatedPrefix) &&
                    source.StartsWith(translatedPrefix, StringComparison.Ordinal))
                    return prefix + source[translatedPrefix.Length..];
            }
        }
        // Only reached when no language matched. Every English fragment found as a whole word is
        // swapped back to Polish, using the first Polish key listed for a shared value such as
        // "rows", so Polish words that contain one ("szyfrowanego") stay as they are; text with no
        // English fragments comes back unchanged.
        string result = source;
        foreach (var pair in EnglishFragments)
            result = System.Text.RegularExpressions.Regex.Replace(result, $@"\b{System.Text.RegularExpressions.Regex.Escape(pair.Value)}\b", pair.Key);
        return result;
    }

    /// <summary>
    /// The template is translated before formatting, so placeholders like {0} must survive in the
    /// translated text, and the inserted arguments are never translated themselves.
    /// </summary>
    public static string F(string source, params object[] args) => string.Format(T(source), args);

    /// <summary>
    /// Entry point for a form or control tree; it can run again after SetLanguage, and the marker
    /// tables keep hooks to one per control.
    /// </summary>
    public static void Apply(Control root) => ApplyControl(root);

    private static void ApplyControl(Control control)
    {
        // Text-entry and list controls are skipped because their Text holds the entered or
        // selected value rather than a label, so it is neither rewritten nor hooked.
        if (control is not TextBoxBase and not ComboBox and not ListBox and not NumericUpDown and not DateTimePicker)
        {
            // Empty text comes back empty from T, so controls without a caption are unaffected.
            control.Text = T(control.Text);
            // Hooks the control so later assignments to Text, such as status messages, are
            // translated as they happen.
            Attach(control);
        }
        // Placeholder text is translated on each pass but not hooked, so a placeholder set later
        // keeps its raw form until Apply runs again.
        if (control is TextBox textBox && !string.IsNullOrEmpty(textBox.PlaceholderText))
            textBox.PlaceholderText = T(textBox.PlaceholderText);

        // Only fixed drop-down lists are rewritten, and only their string items; other item
        // objects keep whatever their ToString shows.
        if (control is ComboBox combo && combo.DropDownStyle == ComboBoxStyle.DropDownList)
        {
            // Captures the selection before the items are replaced and restores it afterwards, so
            // the same position stays selected, including -1 for none.
            int selected = combo.SelectedIndex;
            for (int i = 0; i < combo.Items.Count; i++)
                if (combo.Items[i] is string value) combo.Items[i] = T(value);
            combo.SelectedIndex = selected;
        }

        // Headers are translated now; columns generated later by data binding are covered by the
        // DataBindingComplete hook below.
        if (control is DataGridView grid)
        {
            // Grids tagged "dane" show column names from the server, which are data, not labels.
            if (!Equals(grid.Tag, "dane"))
                foreach (DataGridViewColumn column in grid.Columns)
                    column.HeaderText = T(column.HeaderText);
            // A ContextMenuStrip is a ToolStrip, so ApplyControl reaches its items through the
            // ToolStrip branch further down.
            if (grid.ContextMenuStrip is not null) ApplyControl(grid.ContextMenuStrip);
            // The marker ensures a grid gets one DataBindingComplete handler however often Apply
            // is called. Each binding then reruns the whole pass for the grid, including its
            // headers and context menu.
            if (!AttachedGrids.TryGetValue(grid, out _))
            {
                AttachedGrids.Add(grid, new object());
                grid.DataBindingComplete += (_, _) => ApplyControl(grid);
            }
        }
        // ListView headers are translated only on this pass; they are not hooked for later
        // changes.
        if (control is ListView list)
        {
            foreach (ColumnHeader column in list.Columns) column.Text = T(column.Text);
            if (list.ContextMenuStrip is not null) ApplyControl(list.ContextMenuStrip);
        }
        // Covers menus, tool bars, status strips and context menus alike.
        if (control is ToolStrip toolStrip) ApplyItems(toolStrip.Items);

        // Recursion into children means applying to a form translates everything nested beneath
        // it.
        foreach (Control child in control.Controls) ApplyControl(child);
    }

    private static void ApplyItems(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            // Text and combo box items keep their Text, which is user input, but still get their
            // tooltips and placeholders translated.
            if (item is not ToolStripTextBox and not ToolStripComboBox)
            {
                item.Text = T(item.Text);
                Attach(item);
            }
            // Tooltips are translated on each pass but not hooked.
            item.ToolTipText = T(item.ToolTipText);
            // Mono sizes a hosted text box by its text, so an empty one would get no width.
            if (item is ToolStripControlHost { Control: TextBox box } && box.MinimumSize.Width == 0 && Type.GetType("Mono.Runtime") != null)
                box.MinimumSize = new Size(150, 0);
            // Nested submenus are reached by recursing into DropDownItems.
            if (item is ToolStripMenuItem menu) ApplyItems(menu.DropDownItems);
            // The placeholder lives on the inner TextBox hosted by the tool strip item.
            if (item is ToolStripTextBox toolTextBox && !string.IsNullOrEmpty(toolTextBox.TextBox.PlaceholderText))
                toolTextBox.TextBox.PlaceholderText = T(toolTextBox.TextBox.PlaceholderText);
        }
    }

    /// <summary>
    /// Adds a single TextChanged handler per control that rewrites any newly assigned text into the
    /// current language.
    /// </summary>
    private static void Attach(Control control)
    {
        if (AttachedControls.TryGetValue(control, out _)) return;
        AttachedControls.Add(control, new object());
        control.TextChanged += (_, _) =>
        {
            // Ignores the TextChanged raised by the assignment below, and any raised while another
            // hook is writing.
            if (_translating) return;
            string translated = T(control.Text);
            // Skipping unchanged text avoids a needless assignment and another TextChanged round.
            if (translated == control.Text) return;
            // The flag is cleared in finally so an exception from the setter cannot leave every
            // hook disabled.
            _translating = true;
            try { control.Text = translated; }
            finally { _translating = false; }
        };
    }

    /// <summary>
    /// Same hook as for controls, applied to tool strip items, which raise their own TextChanged.
    /// </summary>
    private static void Attach(ToolStripItem item)
    {
        if (AttachedItems.TryGetValue(item, out _)) return;
        AttachedItems.Add(item, new object());
        item.TextChanged += (_, _) =>
        {
            if (_translating) return;
            string translated = T(item.Text);
            if (translated == item.Text) return;
            _translating = true;
            try { item.Text = translated; }
            finally { _translating = false; }
        };
    }

    /// <summary>
    /// Reads language files from a Languages folder beside the executable and then from one in the
    /// user's application data folder. A file with the same code as a known language replaces it,
    /// so the later folder overrides the earlier one, and a file can replace the built-in Polish or
    /// English table.
    /// </summary>
    private static void LoadExternalLanguages()
    {
        if (_loadedExternal) return;
        // Set before scanning, so a failure part way through still counts as loaded and is not
        // retried.
        _loadedExternal = true;
        string[] sources =
        [
            Path.Combine(AppContext.BaseDirectory, "Languages"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MySQLFront", "Languages")
        ];
        // Distinct drops the second path when both resolve to the same folder, so its files are
        // not read twice.
        foreach (string source in sources.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A missing folder is simply skipped; directory errors fall to the outer catch and
                // skip that folder.
                if (!Directory.Exists(source)) continue;
                foreach (string file in Directory.EnumerateFiles(source, "*.json"))
                {
                    // Each file is isolated: unreadable or malformed JSON is skipped without
                    // affecting the other files.
                    try
                    {
                        LanguageFile? loaded = JsonSerializer.Deserialize<LanguageFile>(
                            File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // A file needs a non-blank code and name and a Translations object;
                        // anything else is ignored.
                        if (loaded is null || string.IsNullOrWhiteSpace(loaded.Code) || string.IsNullOrWhiteSpace(loaded.Name)
                            || loaded.Translations is null) continue;
                        // Codes are trimmed and lower-cased so they match NormalizeCode's output
                        // and the exact "pl" and "en" checks in T.
                        loaded.Code = loaded.Code.Trim().ToLowerInvariant();
                        loaded.Name = loaded.Name.Trim();
                        // Indexer assignment, not Add, so a duplicate code replaces the earlier
                        // entry instead of throwing.
                        Languages[loaded.Code] = loaded;
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Built-in English table keyed by the Polish interface text, including accelerator ampersands
    /// and trailing punctuation. The prefix entries at its end must stay identical to
    /// PrefixTranslations, since T looks each prefix up here; "Nie znaleziono tekstu abc", for
    /// instance, becomes "Text not found: abc". A new dictionary is built per call, and the
    /// Languages initialiser calls it once.
    /// </summary>
    private static Dictionary<string, string> English() => new(StringComparer.Ordinal)
    {
        ["MySQLFront — klient MySQL / MariaDB"] = "MySQLFront — MySQL / MariaDB client",
        ["Ustawienia programu"] = "Program settings",
        ["Język interfejsu:"] = "Interface language:",
        ["Czcionka edytora SQL:"] = "SQL editor font:",
        ["Rozmiar czcionki:"] = "Font size:",
        ["Wierszy na stronę (Dane):"] = "Rows per page (Data):",
        ["Limit wierszy wyniku SQL:"] = "SQL result row limit:",
        ["Domyślny zestaw znaków:"] = "Default character set:",
        ["Pokazuj bazy systemowe (mysql, information_schema, ...)"] = "Show system databases (mysql, information_schema, ...)",
        ["Zapisz"] = "Save",
        ["Anuluj"] = "Cancel",
        ["Zamknij"] = "Close",
        ["Otwórz"] = "Open",
        ["Dodaj"] = "Add",
        ["Dodaj..."] = "Add...",
        ["Usuń"] = "Delete",
        ["Właściwości..."] = "Properties...",
        ["Utwórz"] = "Create",
        ["Wykonaj"] = "Execute",
        ["Odśwież"] = "Refresh",
        ["Wczytaj ponownie"] = "Reload",
        ["Tak"] = "Yes",
        ["Nie"] = "No",
        ["&Plik"] = "&File",
        ["Otwórz &sesję..."] = "Open &session...",
        ["&Nowe połączenie..."] = "&New connection...",
        ["&Rozłącz"] = "&Disconnect",
        ["&Otwórz..."] = "&Open...",
        ["&Zapisz"] = "&Save",
        ["Zapisz &jako..."] = "Save &as...",
        ["&Import"] = "&Import",
        ["Dane CSV do tabeli..."] = "CSV data into table...",
        ["Wykonaj skrypt SQL z pliku..."] = "Execute SQL script from file...",
        ["&Eksport"] = "&Export",
        ["Bieżące wyniki do CSV..."] = "Current results to CSV...",
        ["Bieżące wyniki do SQL..."] = "Current results to SQL...",
        ["Zrzut całej bazy do pliku SQL..."] = "Dump entire database to SQL file...",
        ["&Zamknij"] = "&Close",
        ["Za&kończ"] = "E&xit",
        ["&Edycja"] = "&Edit",
        ["&Cofnij"] = "&Undo",
        ["Wykonaj &ponownie"] = "&Redo",
        ["&Wytnij"] = "Cu&t",
        ["&Kopiuj"] = "&Copy",
        ["&Wklej"] = "&Paste",
        ["&Usuń"] = "&Delete",
        ["Kopiuj do &pliku..."] = "Copy to &file...",
        ["Wklej z pliku..."] = "Paste from file...",
        ["Zaznacz &wszystko"] = "Select &all",
        ["Zmień &nazwę"] = "Re&name",
        ["&Szukaj"] = "&Search",
        ["&Szukaj..."] = "&Find...",
        ["Zas&tąp..."] = "&Replace...",
        ["Szukaj &następnego"] = "Find &next",
        ["&Widok"] = "&View",
        ["&Obiekty"] = "&Objects",
        ["&Dane"] = "&Data",
        ["Objekt &IDE"] = "Object &IDE",
        ["&Kreator zapytań..."] = "&Query builder...",
        ["&Diagram"] = "&Diagram",
        ["&Edytor SQL"] = "SQL &editor",
        ["&Panel boczny"] = "&Side panel",
        ["Drzewo obiektów"] = "Object tree",
        ["&Log SQL"] = "SQL &log",
        ["Odśwież wszystko"] = "Refresh all",
        ["&Baza danych"] = "&Database",
        ["&Dodaj"] = "&Add",
        ["Bazę danych..."] = "Database...",
        ["Tabelę..."] = "Table...",
        ["Użytkownika..."] = "User...",
        ["&Właściwości"] = "&Properties",
        ["Projektuj tabelę..."] = "Design table...",
        ["Użytkownicy i uprawnienia..."] = "Users and privileges...",
        ["Dodaj nowy rekord"] = "Add new record",
        ["Usuń rekord"] = "Delete record",
        ["Edytuj"] = "Edit",
        ["Wykonany"] = "Commit",
        ["&Uruchom"] = "&Execute",
        ["Uruchom &wybrane"] = "Execute &selection",
        ["Plan zapytania (&EXPLAIN)"] = "Query plan (&EXPLAIN)",
        ["&Indeksy"] = "&Indexes",
        ["Nowy indeks..."] = "New index...",
        ["Usuń indeks..."] = "Delete index...",
        ["&Klucze obce"] = "&Foreign keys",
        ["Nowy klucz obcy..."] = "New foreign key...",
        ["Usuń klucz obcy..."] = "Delete foreign key...",
        ["&Konserwacja tabeli"] = "Table &maintenance",
        ["&Duplikuj tabelę..."] = "&Duplicate table...",
        ["&Opróżnij"] = "&Truncate",
        ["&Rozszerzenia"] = "&Extensions",
        ["Szukaj..."] = "Find...",
        ["Zastąp..."] = "Replace...",
        ["Prędkość..."] = "Speed...",
        ["Format SQL"] = "Format SQL",
        ["&Ustawienia"] = "&Settings",
        ["Ustawienia programu..."] = "Program settings...",
        ["Sesje..."] = "Sessions...",
        ["Import..."] = "Import...",
        ["Eksport..."] = "Export...",
        ["&Pomoc"] = "&Help",
        ["&Indeks..."] = "&Index...",
        ["Podręcznik MySQL"] = "MySQL manual",
        ["Instaluj aktualizacje..."] = "Install updates...",
        ["&Informacje..."] = "&About...",
        ["Serwer"] = "Server",
        ["Połączenia"] = "Connections",
        ["Zmienne"] = "Variables",
        ["Status serwera"] = "Server status",
        ["Replikacja"] = "Replication",
        ["Klaster Galera"] = "Galera cluster",
        ["Wtyczki"] = "Plugins",
        ["Silniki składowania"] = "Storage engines",
        ["Procedury"] = "Procedures",
        ["Funkcje"] = "Functions",
        ["Wyzwalacze"] = "Triggers",
        ["Zdarzenia"] = "Events",
        ["Sekwencje"] = "Sequences",
        ["(brak)"] = "(none)",
        ["Obiekty"] = "Objects",
        ["Dane"] = "Data",
        ["Edytor SQL"] = "SQL editor",
        ["Obiekty (F6)"] = "Objects (F6)",
        ["Dane (F7)"] = "Data (F7)",
        ["Edytor SQL (F8)"] = "SQL editor (F8)",
        ["Szukaj obiektu"] = "Find object",
        ["Szukaj obiektu w drzewie (Enter — następne trafienie)"] = "Find object in tree (Enter — next match)",
        ["Otwórz sesję (F12)"] = "Open session (F12)",
        ["Rozłącz"] = "Disconnect",
        ["Uruchom (F9)"] = "Execute (F9)",
        ["Wyczyść edytor"] = "Clear editor",
        ["Odśwież wszystko (Shift+F5)"] = "Refresh all (Shift+F5)",
        ["Przerwij wykonywane zapytanie"] = "Cancel running query",
        ["Wytnij (Ctrl+X)"] = "Cut (Ctrl+X)",
        ["Kopiuj (Ctrl+C)"] = "Copy (Ctrl+C)",
        ["Wklej (Ctrl+V)"] = "Paste (Ctrl+V)",
        ["Usuń zaznaczony obiekt (Del)"] = "Delete selected object (Del)",
        ["Nowa baza danych..."] = "New database...",
        ["Usuń bazę danych..."] = "Delete database...",
        ["Nowa tabela..."] = "New table...",
        ["Usuń tabelę..."] = "Delete table...",
        ["Dodaj kolumnę (projektant)..."] = "Add column (designer)...",
        ["Usuń kolumnę (projektant)..."] = "Delete column (designer)...",
        ["Właściwości / projektuj tabelę (Alt+Enter)"] = "Properties / design table (Alt+Enter)",
        ["Otwórz skrypt SQL (Ctrl+O)"] = "Open SQL script (Ctrl+O)",
        ["Zapisz skrypt SQL (Ctrl+S)"] = "Save SQL script (Ctrl+S)",
        ["Cofnij (Ctrl+Z)"] = "Undo (Ctrl+Z)",
        ["Wykonaj ponownie (Ctrl+Shift+Z)"] = "Redo (Ctrl+Shift+Z)",
        ["Szukaj (Ctrl+F)"] = "Find (Ctrl+F)",
        ["Zastąp (Ctrl+R)"] = "Replace (Ctrl+R)",
        ["Uruchom zaznaczenie (Ctrl+F9)"] = "Execute selection (Ctrl+F9)",
        ["Pierwszy rekord"] = "First record",
        ["Poprzedni rekord"] = "Previous record",
        ["Następny rekord"] = "Next record",
        ["Ostatni rekord"] = "Last record",
        ["Zapisz zmiany w rekordach (Ctrl+Enter)"] = "Save record changes (Ctrl+Enter)",
        ["Cofnij zmiany w rekordach"] = "Revert record changes",
        ["Otwórz sesję"] = "Open session",
        ["Nazwa"] = "Name", ["Typ"] = "Type", ["Silnik"] = "Engine", ["Rekordy"] = "Rows", ["Rozmiar"] = "Size", ["Kolacja"] = "Collation", ["Dodatkowo"] = "Extra", ["Klucz"] = "Key", ["Kolumna"] = "Column", ["Wskazuje na"] = "References", ["Konto"] = "Account", ["Rodzaj"] = "Type", ["Limit zapytań/h"] = "Query limit/h", ["Jednoczesnych połączeń"] = "Concurrent connections", ["Warunek SQL"] = "SQL condition", ["Klucz (PK)"] = "Key (PK)", ["Podaj nazwę tabeli."] = "Enter a table name.", ["Wyrażenie GENERATED"] = "GENERATED expression",
        ["Dodaj sesję"] = "Add session", ["Właściwości sesji"] = "Session properties", ["Nowe połączenie"] = "New connection", ["Połącz"] = "Connect", ["Nazwa połączenia"] = "Connection name", ["Serwer (host)"] = "Server (host)", ["Użytkownik"] = "User", ["Hasło"] = "Password", ["Baza danych"] = "Database", ["Zaawansowane"] = "Advanced", ["Certyfikaty i limity..."] = "Certificates and limits...", ["Zestaw znaków"] = "Character set", ["Preferred (domyślnie)"] = "Preferred (default)", ["None (bez SSL)"] = "None (no SSL)", ["opcjonalnie — np. nazwa_bazy"] = "optional — e.g. database_name", ["opcjonalnie — np. utf8mb4; można wpisać własny"] = "optional — e.g. utf8mb4; custom values are allowed",
        ["Zaawansowane opcje połączenia"] = "Advanced connection options", ["PROFIL"] = "PROFILE", ["SERWER"] = "SERVER", ["UWIERZYTELNIANIE"] = "AUTHENTICATION", ["OPCJE"] = "OPTIONS", ["Certyfikat CA (PEM):"] = "CA certificate (PEM):", ["Certyfikat klienta (PEM):"] = "Client certificate (PEM):", ["Klucz klienta (PEM):"] = "Client key (PEM):", ["Certyfikat klienta (PFX):"] = "Client certificate (PFX):", ["Hasło certyfikatu PFX:"] = "PFX certificate password:", ["Klucz publiczny RSA serwera:"] = "Server RSA public key:", ["Timeout połączenia (s):"] = "Connection timeout (s):", ["Timeout zapytania (s, 0=brak):"] = "Command timeout (s, 0=none):", ["Pozwól pobrać klucz RSA z serwera (potencjalnie niebezpieczne bez TLS)"] = "Allow retrieving the RSA key from the server (potentially unsafe without TLS)", ["VerifyCA/VerifyFull używa pliku CA. Certyfikat klienta podaj jako parę PEM albo pojedynczy PFX. Automatyczne pobieranie RSA włączaj tylko świadomie."] = "VerifyCA/VerifyFull uses a CA file. Provide the client certificate as a PEM pair or a single PFX file. Enable automatic RSA retrieval only when you understand the risk.",
        ["Szukaj"] = "Find", ["Zastąp"] = "Replace", ["Szukaj:"] = "Find:", ["Zamień na:"] = "Replace with:", ["Rozróżniaj wielkość liter"] = "Match case", ["Poprzedni"] = "Previous", ["Następny"] = "Next", ["Zamień"] = "Replace", ["Zamień wszystko"] = "Replace all",
        ["Nowa baza danych"] = "New database", ["Nazwa bazy:"] = "Database name:", ["Zestaw znaków:"] = "Character set:", ["Plik docelowy:"] = "Destination file:", ["Zapisz zrzut"] = "Save dump", ["Struktura tabel (CREATE TABLE)"] = "Table structure (CREATE TABLE)", ["Dane (INSERT)"] = "Data (INSERT)", ["Widoki, procedury, funkcje, wyzwalacze, zdarzenia, sekwencje"] = "Views, procedures, functions, triggers, events, sequences", ["Dodaj DROP ... IF EXISTS przed tworzeniem"] = "Add DROP ... IF EXISTS before creation",
        ["Nowa tabela"] = "New table", ["Nazwa tabeli:"] = "Table name:", ["Kolumny"] = "Columns", ["Indeksy"] = "Indexes", ["Klucze obce"] = "Foreign keys", ["Komentarz"] = "Comment", ["Domyślnie"] = "Default", ["Rozmiar/wartości"] = "Size/values", ["Atrybuty typu"] = "Type attributes", ["Dodatkowa klauzula"] = "Additional clause", ["Tabela nadrzędna"] = "Referenced table", ["Kolumny nadrzędne"] = "Referenced columns", ["Podgląd SQL"] = "SQL preview", ["Dodaj kolumnę"] = "Add column", ["Usuń kolumnę"] = "Delete column", ["Dodaj klucz obcy"] = "Add foreign key", ["Usuń klucz obcy"] = "Delete foreign key", ["Dodaj CHECK"] = "Add CHECK", ["Usuń CHECK"] = "Delete CHECK", ["Odśwież podgląd SQL"] = "Refresh SQL preview", ["Ograniczenia CHECK"] = "CHECK constraints", ["Opcje MariaDB"] = "MariaDB options", ["Silnik:"] = "Engine:", ["Komentarz tabeli:"] = "Table comment:", ["Tabela temporalna:"] = "Temporal table:", ["Klauzula partycjonowania:"] = "Partition clause:", ["WITH SYSTEM VERSIONING (MariaDB)"] = "WITH SYSTEM VERSIONING (MariaDB)", ["Nazwa indeksu:"] = "Index name:", ["Rodzaj:"] = "Kind:", ["Kolumny (kolejność zaznaczania):"] = "Columns (selection order):", ["VECTOR: M / odległość:"] = "VECTOR: M / distance:", ["SQL do wykonania:"] = "SQL to execute:", ["Nazwa ograniczenia:"] = "Constraint name:", ["Kolumny tej tabeli:"] = "Columns in this table:", ["Tabela nadrzędna:"] = "Referenced table:", ["Kolumny nadrzędne:"] = "Referenced columns:", ["Nazwa sekwencji:"] = "Sequence name:", ["Wartość początkowa:"] = "Start value:", ["Przyrost:"] = "Increment:", ["Bufor (CACHE):"] = "Cache (CACHE):", ["Zawijaj po osiągnięciu końca (CYCLE)"] = "Cycle after reaching the end (CYCLE)", ["Ogranicz zakres (MINVALUE / MAXVALUE)"] = "Limit range (MINVALUE / MAXVALUE)",
        ["Użytkownicy i uprawnienia"] = "Users and privileges", ["Nowy..."] = "New...", ["Zakres (baza, * = globalnie):"] = "Scope (database, * = global):", ["Dodaj użytkownika..."] = "Add user...", ["Nadaj wybrane uprawnienia"] = "Grant selected privileges", ["Odbierz wszystkie"] = "Revoke all", ["Aktualne uprawnienia (SHOW GRANTS):"] = "Current privileges (SHOW GRANTS):", ["Nowy użytkownik"] = "New user", ["Użytkownik:"] = "User:", ["Host:"] = "Host:", ["Hasło:"] = "Password:", ["Zakres:"] = "Scope:", ["Metoda logowania:"] = "Authentication method:", ["Wymagaj szyfrowanego połączenia (REQUIRE SSL)"] = "Require encrypted connection (REQUIRE SSL)", ["Konto zablokowane (ACCOUNT LOCK)"] = "Account locked (ACCOUNT LOCK)", ["Dodaj Użytkownika"] = "Add user", ["Ogólne"] = "General", ["Opis i uwierzytelnianie"] = "Description and authentication", ["Prawa"] = "Privileges", ["Limity"] = "Limits", ["Role"] = "Roles", ["Aktualne uprawnienia (SHOW GRANTS)"] = "Current privileges (SHOW GRANTS)", ["* (globalnie)"] = "* (global)", ["(domyślna serwera)"] = "(server default)", ["(bez zmiany)"] = "(unchanged)", ["Zapytań na godzinę:"] = "Queries per hour:", ["Modyfikacji na godzinę:"] = "Updates per hour:", ["Połączeń na godzinę:"] = "Connections per hour:", ["Jednoczesnych połączeń:"] = "Concurrent connections:", ["0 = bez ograniczenia (domyślnie)."] = "0 = unlimited (default).", ["Nowa rola..."] = "New role...", ["Nowa rola"] = "New role", ["Nazwa roli:"] = "Role name:", ["Hasło nie wygasa"] = "Password never expires", ["Hasło wygasa"] = "Password expires", ["Hasło wygasło (PASSWORD EXPIRE)"] = "Password expired (PASSWORD EXPIRE)", ["Zapytań/h"] = "Queries/h", ["Modyfikacji/h"] = "Updates/h", ["Napraw tabele uprawnień..."] = "Repair privilege tables...", ["Użytkownicy"] = "Users",
        ["Wczytywanie..."] = "Loading...", ["Rozłączono."] = "Disconnected.", ["Przerywanie zapytania..."] = "Cancelling query...", ["Informacja"] = "Information", ["Wynik sprawdzenia"] = "Check result", ["Wynik naprawy"] = "Repair result", ["Zakończ połączenie"] = "Terminate connection", ["Uprawnienia..."] = "Privileges...", ["  Szukaj:"] = "  Find:", ["Zamknij kartę"] = "Close tab", ["Zamknij wszystkie karty"] = "Close all tabs", ["Filtr (WHERE):"] = "Filter (WHERE):", ["Zastosuj"] = "Apply", ["Nowy wiersz"] = "New row", ["Usuń wiersz"] = "Delete row", ["Zapisz zmiany"] = "Save changes", ["Cofnij zmiany"] = "Revert changes", ["Eksport CSV..."] = "Export CSV...", ["Eksport SQL..."] = "Export SQL...", ["◀ Poprzednie"] = "◀ Previous", ["Następne ▶"] = "Next ▶", ["  Strona (wierszy):"] = "  Page (rows):", ["Kopiuj komórkę"] = "Copy cell", ["Kopiuj wiersz"] = "Copy row", ["Eksportuj widoczne dane do CSV..."] = "Export visible data to CSV...",
        ["Błąd wczytywania."] = "Loading error.", ["Wykonano."] = "Done.", ["Podaj plik docelowy."] = "Select a destination file.", ["Podaj nazwę sekwencji."] = "Enter a sequence name.", ["Podaj nazwę użytkownika."] = "Enter a user name.", ["Zaznacz co najmniej jedno uprawnienie."] = "Select at least one privilege.", ["Zaznacz najpierw tabelę w drzewie."] = "Select a table in the tree first.", ["Zaznacz najpierw bazę danych w drzewie."] = "Select a database in the tree first.", ["Wpisz zapytanie w edytorze SQL."] = "Enter a query in the SQL editor.", ["Plik nie zawiera poleceń SQL."] = "The file contains no SQL statements.", ["Plik CSV nie zawiera danych."] = "The CSV file contains no data.", ["Plik CSV zawiera nagłówek, ale nie zawiera wierszy danych."] = "The CSV file has a header but no data rows.", ["Żadna kolumna z nagłówka CSV nie pasuje do kolumn tabeli."] = "No CSV header column matches a table column.", ["Brak aktywnych wyników do eksportu."] = "There are no active results to export.", ["Zaznacz fragment zapytania do wykonania."] = "Select the part of the query to execute.", ["Tabela nie ma klucza głównego — dodawanie wierszy jest niedostępne."] = "The table has no primary key — adding rows is unavailable.", ["Tabela nie ma klucza głównego — usuwanie wierszy jest niedostępne."] = "The table has no primary key — deleting rows is unavailable.",
        ["Błąd: "] = "Error: ", ["Błąd eksportu: "] = "Export error: ", ["Nie udało się zapisać zmian:"] = "Could not save changes:", ["Nie udało się wczytać pliku:"] = "Could not load the file:", ["Projektant tabeli — "] = "Table designer — ", ["Zrzut bazy "] = "Database dump ", ["Wiersze "] = "Rows ", ["Gotowe w "] = "Completed in ", ["Połączono: "] = "Connected: ", ["Nie znaleziono tekstu "] = "Text not found: ", ["Zamieniono "] = "Replaced ", ["Zaimportowano "] = "Imported ", ["Zapisano zrzut bazy "] = "Saved database dump "
    };
}
