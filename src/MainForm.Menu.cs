/*
 * Builds the whole main menu bar in one pass. Each entry is wired to a handler in the rest of the
 * partial MainForm class. Most entries are made through the MenuItem helper from a caption, an
 * optional shortcut and a click handler. Entries whose Enabled state changes later are also stored
 * in _mi fields. Async handlers are awaited inside async lambdas, and schema-dependent actions
 * read CurrentSchemaOrSelected() only when clicked, not when the menu is built. Entries created
 * with Enabled = false and no handler stay inert.
 */
using MySqlConnector;

namespace MySQLFront;

/// <summary>
/// Główne okno programu: menu, lewe drzewo obiektów ze schematami,
/// widoki Obiekty / Dane / Edytor SQL, wykonanie plików SQL oraz import/eksport CSV.
/// </summary>
public sealed partial class MainForm : LocalizedForm
{
    // ---------------- Menu ----------------

    private void BuildMenu()
    {
        // ================= Plik =================
        var file = new ToolStripMenuItem("&Plik");
        // Opens the sessions dialog. Settings > Sesje is wired to the same OpenSessionsAsync call.
        file.DropDownItems.Add(MenuItem("Otwórz &sesję...", Keys.F12, async (_, _) => await OpenSessionsAsync()));
        file.DropDownItems.Add(MenuItem("&Nowe połączenie...", null, async (_, _) => await NewConnectionAsync()));
        // Kept in a field so its Enabled state can change after connecting. It is created
        // disabled, so disconnect is unavailable when the menu first appears.
        _miDisconnect = MenuItem("&Rozłącz", null, async (_, _) => await DisconnectClick());
        _miDisconnect.Enabled = false;
        file.DropDownItems.Add(_miDisconnect);
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(MenuItem("&Otwórz...", Keys.Control | Keys.O, async (_, _) => await OpenSqlFileAsync()));
        // Zapisz and Zapisz jako call the same method and differ only in the boolean argument:
        // false here, true on the next entry.
        file.DropDownItems.Add(MenuItem("&Zapisz", Keys.Control | Keys.S, async (_, _) => await SaveSqlFileAsync(false)));
        file.DropDownItems.Add(MenuItem("Zapisz &jako...", null, async (_, _) => await SaveSqlFileAsync(true)));
        file.DropDownItems.Add(new ToolStripSeparator());
        // CSV import passes null to ImportCsvAsync. The SQL script entry evaluates
        // CurrentSchemaOrSelected() inside the lambda, so it uses the schema current at click
        // time.
        var import = new ToolStripMenuItem("&Import");
        import.DropDownItems.Add(MenuItem("Dane CSV do tabeli...", null, async (_, _) => await ImportCsvAsync(null)));
        import.DropDownItems.Add(MenuItem("Wykonaj skrypt SQL z pliku...", null, async (_, _) => await RunSqlFileAsync(CurrentSchemaOrSelected())));
        file.DropDownItems.Add(import);
        var export = new ToolStripMenuItem("&Eksport");
        // Both result exports call ExportActive and differ only in the csv flag. The same csv:
        // true call is reused by Kopiuj do pliku and Settings > Eksport.
        export.DropDownItems.Add(MenuItem("Bieżące wyniki do CSV...", null, (_, _) => ExportActive(csv: true)));
        export.DropDownItems.Add(MenuItem("Bieżące wyniki do SQL...", null, (_, _) => ExportActive(csv: false)));
        // The dump target is resolved when clicked, the same way as the SQL script import.
        export.DropDownItems.Add(MenuItem("Zrzut całej bazy do pliku SQL...", null, async (_, _) => await DumpDatabaseAsync(CurrentSchemaOrSelected())));
        file.DropDownItems.Add(export);
        file.DropDownItems.Add(new ToolStripSeparator());
        // Ctrl+F4 closes only the active result tab, while Alt+F4 closes the whole form.
        file.DropDownItems.Add(MenuItem("&Zamknij", Keys.Control | Keys.F4, (_, _) => CloseActiveResultTab()));
        file.DropDownItems.Add(MenuItem("Za&kończ", Keys.Alt | Keys.F4, (_, _) => Close()));
        _menu.Items.Add(file);

        // ================= Edycja =================
        var edit = new ToolStripMenuItem("&Edycja");
        // Undo is always enabled, while Redo below is kept in _miRedo and starts disabled so its
        // state can be switched later.
        edit.DropDownItems.Add(MenuItem("&Cofnij", Keys.Control | Keys.Z, (_, _) => Undo()));
        _miRedo = MenuItem("Wykonaj &ponownie", Keys.Control | Keys.Shift | Keys.Z, (_, _) => Redo());
        _miRedo.Enabled = false;
        edit.DropDownItems.Add(_miRedo);
        edit.DropDownItems.Add(new ToolStripSeparator());
        // Cut, Copy, Paste, Delete and Select All all pass a lambda to EditOnActive, which
        // receives the target as t.
        edit.DropDownItems.Add(MenuItem("&Wytnij", Keys.Control | Keys.X, (_, _) =>
            EditOnActive(t => t.Cut())));
        edit.DropDownItems.Add(MenuItem("&Kopiuj", Keys.Control | Keys.C, (_, _) =>
            EditOnActive(t => t.Copy())));
        edit.DropDownItems.Add(MenuItem("&Wklej", Keys.Control | Keys.V, (_, _) =>
            EditOnActive(t => t.Paste())));
        // Delete works by assigning an empty string to SelectedText, which replaces the current
        // selection with nothing.
        edit.DropDownItems.Add(MenuItem("&Usuń", Keys.Control | Keys.Delete, (_, _) =>
            EditOnActive(t => t.SelectedText = "")));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(MenuItem("Kopiuj do &pliku...", null, (_, _) => ExportActive(csv: true)));
        edit.DropDownItems.Add(MenuItem("Wklej z pliku...", null, async (_, _) => await PasteFromFileAsync()));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(MenuItem("Zaznacz &wszystko", Keys.Control | Keys.A, (_, _) =>
            EditOnActive(t => t.SelectAll())));
        edit.DropDownItems.Add(new ToolStripSeparator());
        // Rename is kept in a field so its Enabled state can be changed later.
        _miRename = MenuItem("Zmień &nazwę", Keys.F2, async (_, _) => await RenameSelectedAsync());
        edit.DropDownItems.Add(_miRename);
        _menu.Items.Add(edit);

        // ================= Szukaj =================
        var search = new ToolStripMenuItem("&Szukaj");
        search.DropDownItems.Add(MenuItem("&Szukaj...", Keys.Control | Keys.F, (_, _) => ShowFind(false, false)));
        // Zastąp passes replace: true, while Szukaj passes false for both flags.
        search.DropDownItems.Add(MenuItem("Zas&tąp...", Keys.Control | Keys.R, (_, _) => ShowFind(false, true)));
        search.DropDownItems.Add(MenuItem("Szukaj &następnego", Keys.F3, (_, _) => FindNext()));
        _menu.Items.Add(search);

        // ================= Widok =================
        var view = new ToolStripMenuItem("&Widok");
        // F6, F7 and F8 switch between ViewMode values through SetMode. Objekt IDE has no
        // shortcut.
        view.DropDownItems.Add(MenuItem("&Obiekty", Keys.F6, (_, _) => SetMode(ViewMode.Objects)));
        view.DropDownItems.Add(MenuItem("&Dane", Keys.F7, (_, _) => SetMode(ViewMode.Data)));
        view.DropDownItems.Add(MenuItem("Objekt &IDE", null, (_, _) => SetMode(ViewMode.ObjectIde)));
        view.DropDownItems.Add(new ToolStripSeparator());
        // The query builder shows Ctrl+F8 but has no click handler, and like Diagram it is created
        // disabled.
        view.DropDownItems.Add(new ToolStripMenuItem("&Kreator zapytań...") { ShortcutKeys = Keys.Control | Keys.F8, Enabled = false });
        view.DropDownItems.Add(new ToolStripMenuItem("&Diagram") { Enabled = false });
        view.DropDownItems.Add(MenuItem("&Edytor SQL", Keys.F8, (_, _) => SetMode(ViewMode.SqlEditor)));
        view.DropDownItems.Add(new ToolStripSeparator());
        var panel = new ToolStripMenuItem("&Panel boczny");
        // CheckOnClick flips Checked on every click. The handler collapses the tree panel when
        // unchecked and restores it when checked again. It starts as true, so the tree starts
        // visible.
        var miPanelTree = new ToolStripMenuItem("Drzewo obiektów") { Checked = true, CheckOnClick = true };
        miPanelTree.CheckedChanged += (_, _) => _mainSplit.Panel1Collapsed = !miPanelTree.Checked;
        panel.DropDownItems.Add(miPanelTree);
        view.DropDownItems.Add(panel);
        view.DropDownItems.Add(MenuItem("&Log SQL", Keys.Control | Keys.F11, (_, _) => OpenSqlLogTab()));
        view.DropDownItems.Add(new ToolStripSeparator());
        view.DropDownItems.Add(MenuItem("Odśwież", Keys.F5, async (_, _) =>
        {
            // F5 refreshes the tree only when _conn is set. Without a connection the shortcut does
            // nothing.
            if (_conn != null) await PopulateTreeAsync();
        }));
        view.DropDownItems.Add(MenuItem("Odśwież wszystko", Keys.Shift | Keys.F5, async (_, _) => await RefreshAllAsync()));
        _menu.Items.Add(view);

        // ================= Baza danych =================
        var database = new ToolStripMenuItem("&Baza danych");
        var add = new ToolStripMenuItem("&Dodaj");
        // Adding a user and Właściwości > Użytkownicy both open the same users form.
        add.DropDownItems.Add(MenuItem("Bazę danych...", null, async (_, _) => await CreateDatabaseAsync()));
        add.DropDownItems.Add(MenuItem("Tabelę...", null, async (_, _) => await NewTableAsync(CurrentSchemaOrSelected())));
        add.DropDownItems.Add(MenuItem("Użytkownika...", null, async (_, _) => await OpenUsersFormAsync()));
        database.DropDownItems.Add(add);
        // Built directly rather than through MenuItem, so it has no shortcut. The click handler is
        // attached by hand and the item is kept in a field.
        _miDeleteObject = new ToolStripMenuItem("&Usuń");
        _miDeleteObject.Click += async (_, _) => await DeleteSelectedNodeAsync();
        database.DropDownItems.Add(_miDeleteObject);
        var properties = new ToolStripMenuItem("&Właściwości");
        _miProperties = MenuItem("Projektuj tabelę...", null, async (_, _) => await PropertiesForSelectedAsync());
        properties.DropDownItems.Add(_miProperties);
        properties.DropDownItems.Add(MenuItem("Użytkownicy i uprawnienia...", null, async (_, _) => await OpenUsersFormAsync()));
        database.DropDownItems.Add(properties);
        database.DropDownItems.Add(new ToolStripSeparator());
        // The record commands use ?., so they do nothing when ActiveDataView() returns null.
        _miAddRecord = MenuItem("Dodaj nowy rekord", null, (_, _) => ActiveDataView()?.AddRowPublic());
        database.DropDownItems.Add(_miAddRecord);
        _miDeleteRecord = MenuItem("Usuń rekord", null, (_, _) => ActiveDataView()?.DeleteSelectedPublic());
        database.DropDownItems.Add(_miDeleteRecord);
        database.DropDownItems.Add(MenuItem("Edytuj", null, (_, _) => ActiveDataView()?.BeginEditCurrentCell()));
        _miCommitRecord = MenuItem("Wykonany", Keys.Control | Keys.Enter, async (_, _) =>
        {
            // An explicit null check is used here instead of ?. because awaiting the null task
            // produced by dv?.SavePublic() would throw.
            var dv = ActiveDataView();
            if (dv != null)
                await dv.SavePublic();
        });
        database.DropDownItems.Add(_miCommitRecord);
        _miCancelRecord = MenuItem("Anuluj", null, (_, _) => ActiveDataView()?.RevertPublic());
        database.DropDownItems.Add(_miCancelRecord);
        database.DropDownItems.Add(new ToolStripSeparator());
        // F9 runs the selection or the whole text and starts disabled, while Ctrl+F9 needs a
        // selection and is always enabled.
        _miRun = MenuItem("&Uruchom", Keys.F9, async (_, _) => await RunAsync(true));
        _miRun.Enabled = false;
        database.DropDownItems.Add(_miRun);
        database.DropDownItems.Add(MenuItem("Uruchom &wybrane", Keys.Control | Keys.F9, async (_, _) => await RunAsync(false)));
        database.DropDownItems.Add(MenuItem("Plan zapytania (&EXPLAIN)", Keys.Control | Keys.E, async (_, _) => await ExplainAsync()));
        database.DropDownItems.Add(new ToolStripSeparator());
        var indexes = new ToolStripMenuItem("&Indeksy");
        // The Add helper takes the parent item, a caption and an async method. Index and
        // foreign-key operations pass their methods as method groups.
        Add(indexes, "Nowy indeks...", AddIndexAsync);
        Add(indexes, "Usuń indeks...", DropIndexAsync);
        database.DropDownItems.Add(indexes);
        var keys = new ToolStripMenuItem("&Klucze obce");
        Add(keys, "Nowy klucz obcy...", AddForeignKeyAsync);
        Add(keys, "Usuń klucz obcy...", DropForeignKeyAsync);
        database.DropDownItems.Add(keys);
        var maint = new ToolStripMenuItem("&Konserwacja tabeli");
        // Builds one menu entry per (caption, keyword) pair in SchemaOps.MaintenanceKinds. Each
        // lambda captures that iteration's keyword, because foreach variables are fresh per
        // iteration, and passes null as the second argument.
        foreach (var (caption, keyword) in SchemaOps.MaintenanceKinds)
            Add(maint, caption, async () => await MaintenanceAsync(keyword, null));
        database.DropDownItems.Add(maint);
        // Passes null to DuplicateTableAsync, in the same way as the CSV import entry.
        database.DropDownItems.Add(MenuItem("&Duplikuj tabelę...", null, async (_, _) => await DuplicateTableAsync(null)));
        database.DropDownItems.Add(new ToolStripSeparator());
        // Truncate is kept in a field so its Enabled state can be changed later.
        _miTruncate = MenuItem("&Opróżnij", null, async (_, _) => await TruncateSelectedAsync());
        database.DropDownItems.Add(_miTruncate);
        _menu.Items.Add(database);

        // ================= Rozszerzenia =================
        var extensions = new ToolStripMenuItem("&Rozszerzenia");
        // These repeat the Szukaj menu's find and replace calls with positional arguments: (false,
        // false) and (false, true).
        extensions.DropDownItems.Add(MenuItem("Szukaj...", null, (_, _) => ShowFind(false, false)));
        extensions.DropDownItems.Add(MenuItem("Zastąp...", null, (_, _) => ShowFind(false, true)));
        // Prędkość is created disabled and has no handler.
        extensions.DropDownItems.Add(new ToolStripMenuItem("Prędkość...") { Enabled = false });
        // Format SQL calls FormatSqlEditor and has no shortcut.
        extensions.DropDownItems.Add(MenuItem("Format SQL", null, (_, _) => FormatSqlEditor()));
        _menu.Items.Add(extensions);

        // ================= Ustawienia =================
        var settings = new ToolStripMenuItem("&Ustawienia");
        // Program settings open through ShowOptions. The entries after the separator repeat the
        // Plik import and CSV export calls.
        settings.DropDownItems.Add(MenuItem("Ustawienia programu...", null, (_, _) => ShowOptions()));
        settings.DropDownItems.Add(MenuItem("Sesje...", null, async (_, _) => await OpenSessionsAsync()));
        settings.DropDownItems.Add(new ToolStripSeparator());
        settings.DropDownItems.Add(MenuItem("Import...", null, async (_, _) => await ImportCsvAsync(null)));
        settings.DropDownItems.Add(MenuItem("Eksport...", null, (_, _) => ExportActive(csv: true)));
        _menu.Items.Add(settings);

        // ================= Pomoc =================
        var help = new ToolStripMenuItem("&Pomoc");
        // F1 opens the help index. The remaining help entries up to the next separator are
        // disabled and have no handlers.
        help.DropDownItems.Add(MenuItem("&Indeks...", Keys.F1, (_, _) => ShowHelpIndex()));
        help.DropDownItems.Add(new ToolStripMenuItem("SQL Help...") { Enabled = false });
        help.DropDownItems.Add(new ToolStripMenuItem("Podręcznik MySQL") { Enabled = false });
        help.DropDownItems.Add(new ToolStripSeparator());
        // Both update entries are created disabled and have no click handlers.
        help.DropDownItems.Add(new ToolStripMenuItem("Instaluj aktualizacje...") { Enabled = false });
        help.DropDownItems.Add(new ToolStripMenuItem("Remove Update") { Enabled = false });
        help.DropDownItems.Add(new ToolStripSeparator());
        // About is the only other active help entry besides the index.
        help.DropDownItems.Add(MenuItem("&Informacje...", null, (_, _) => ShowAbout()));
        _menu.Items.Add(help);
    }
}
