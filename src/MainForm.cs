/*
 * Builds the main window: it loads saved accounts and settings, creates every toolbar button, the
 * object tree, the mode strip, the SQL editor with its results tabs, and the menu, then wires
 * their events to the form's handlers. The main split holds the server tree on the left. On the
 * right is a panel with the mode strip above a content host. The fields hold shared state that the
 * handlers read later: connection objects, editor undo/redo history, caches of loaded views and
 * menu item references. Construction ends in SQL editor mode with the menu state refreshed, and
 * opening a session waits for the Shown event, so it runs only once the window is visible.
 */
using MySqlConnector;
using MySQLFront.Database;

namespace MySQLFront;

public sealed partial class MainForm : LocalizedForm
{
    /// <summary>
    /// Filled once from SessionStore.Load at the start of the constructor; being readonly, the
    /// reference itself can never be replaced afterwards.
    /// </summary>
    private readonly List<Account> _accounts;

    private Account? _current;                    // aktualna sesja (konto)
    /// <summary>
    /// The constructor assigns none of _current, _conn or _provider, so all three are null on a
    /// freshly built form and every handler using them must allow for that.
    /// </summary>
    private MySqlConnection? _conn;
    private DatabaseProvider? _provider;
    private bool _busy;
    private string? _sqlFilePath;
    private CancellationTokenSource? _runCts;     // token przerwania wykonywanego zapytania
    /// <summary>
    /// Not readonly, unlike most fields here; loaded in the constructor before the editor font is
    /// taken from it.
    /// </summary>
    private AppSettings _settings;

    // Historia cofnij/ponów edytora SQL.
    private readonly List<string> _undoStack = new();
    /// <summary>
    /// Filled only through Redo-related handling; _btnRedo starts disabled to match an empty redo
    /// stack.
    /// </summary>
    private readonly List<string> _redoStack = new();
    private string _lastEditorText = "";
    /// <summary>
    /// Every editor TextChanged calls PushHistory, so this flag is what lets programmatic text
    /// changes bypass the history.
    /// </summary>
    private bool _historySuppressed;
    private ToolStripMenuItem? _miRedo;
    /// <summary>
    /// Readonly button fields cannot be initialised inline because their click actions are instance
    /// methods, so each is assigned exactly once in the constructor.
    /// </summary>
    private readonly ToolStripButton _btnConnect, _btnDisconnect, _btnRun, _btnClear, _btnRefresh, _btnCancel;
    private readonly ToolStripButton _btnDelete, _btnDbAdd, _btnDbDel, _btnTableAdd, _btnTableDel;
    private readonly ToolStripButton _btnIndexAdd, _btnIndexDel, _btnFieldAdd, _btnFieldDel, _btnFkAdd, _btnFkDel, _btnProperties, _btnRedo;
    private readonly ToolStripButton _btnRunSelection, _btnPostObject;
    private readonly ToolStripButton _btnRecFirst, _btnRecPrev, _btnRecNext, _btnRecLast, _btnRecAdd, _btnRecDel, _btnRecPost, _btnRecCancel;
    private readonly ToolStripTextBox _objectSearch = new() { Width = 170 };
    private readonly TreeView _tree = new();
    private readonly SqlEditor _sql = new();
    private readonly TabControl _resultsTabs = new();
    /// <summary>
    /// Declared as Control but always holds the horizontal SplitContainer built in the constructor,
    /// with the editor in the top panel and the results tabs in the bottom one.
    /// </summary>
    private readonly Control _sqlEditorPanel;   // splitter edytor | wyniki (widoczny tylko w trybie SqlEditor)
    private readonly ToolStripStatusLabel _statusLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStrip _toolbar = new();
    private readonly StatusStrip _status = new();
    private readonly SplitContainer _mainSplit;   // drzewo | treść
    private readonly ToolStrip _modeStrip = new();        // 4 przełączniki trybu okna
    private readonly ToolStripButton _modeObjects, _modeData, _modeIde, _modeSql;
    private readonly Panel _contentHost = new() { Dock = DockStyle.Fill };          // panel treści (Controls.Clear na przełączeniu)
    /// <summary>
    /// Starts as SqlEditor, and the constructor also calls SetMode(ViewMode.SqlEditor) explicitly
    /// so the content host is actually populated for that mode.
    /// </summary>
    private ViewMode _mode = ViewMode.SqlEditor;

    // Kontekst IDE obiektu (ustawiany przez OpenObject / SelectTable).
    private NodeInfo? _activeObject;              // Type + Schema + Name aktualnego obiektu
    private string? _activeSchema;                // bieżąca baza do kontekstowego menu
    private readonly MenuStrip _menu = new();
    // Pozycje menu zmieniane stanowo (włączane/wyłączane wg kontekstu) — referencje z BuildMenu.
    private ToolStripMenuItem? _miDisconnect, _miRun, _miRename, _miProperties, _miTruncate, _miDeleteObject;
    private ToolStripMenuItem? _miAddRecord, _miDeleteRecord, _miCommitRecord, _miCancelRecord;
    private FindForm? _findDialog;
    private string _lastFind = "";
    private bool _lastFindCase;

    // Cache nawigacji: te same węzły nie są za każdym razem ładowane na nowo.
    private readonly Dictionary<string, TableDataView> _dataCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TableStructureView> _tableIdeCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextBox> _ddlCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ddlLoaded = new(StringComparer.OrdinalIgnoreCase);

    // Dziennik wykonanych zapytań SQL (jak w MySQL-Front: „Wykonane zapytania SQL”).
    private readonly List<(DateTime When, string Sql)> _sqlLog = new();
    private TabPage? _logTab;
    private TextBox? _logBox;

    /// <summary>
    /// These strings are image keys in the tree's ImageList; IconDb also serves as the tree's
    /// default ImageKey and SelectedImageKey for nodes that set none.
    /// </summary>
    private const string IconServer = "server";
    private const string IconDb = "db";
    private const string IconFolder = "folder";
    private const string IconTable = "table";
    private const string IconView = "view";
    private const string IconProcedure = "proc";
    private const string IconFunction = "func";
    private const string IconTrigger = "trig";
    private const string IconEvent = "event";
    private const string IconProcesses = "processes";
    private const string IconUsers = "users";
    private const string IconVariables = "vars";
    private const string IconSequence = "seq";
    private const string IconRole = "role";

    public MainForm()
    {
        // Both loads run first because later setup reads from them, for example the editor font
        // from _settings.
        _accounts = SessionStore.Load();
        _settings = AppSettings.Load();
        UiLanguage.SetLanguage(_settings.LanguageCode);

        Text = "MySQLFront — klient MySQL / MariaDB";
        Icon = Icons.AppIcon();
        Font = new Font("Segoe UI", 9f);
        // Otwieramy w "normalnym" rozmiarze okna (nie maksymalizujemy), tak aby na
        // współczesnych, dużych rozdzielczościach zawartość nie wyglądała na zbyt małą.
        ClientSize = new Size(1200, 760);
        MinimumSize = new Size(860, 560);
        StartPosition = FormStartPosition.CenterScreen;
        // MakeIconButton takes a task-returning action, so synchronous actions elsewhere are
        // wrapped to return Task.CompletedTask, as the cancel button shows.
        _btnConnect = MakeIconButton(Icons.Connect(), "Otwórz sesję (F12)", OpenSessionsAsync);
        _btnDisconnect = MakeIconButton(Icons.Disconnect(), "Rozłącz", DisconnectClick);
        _btnRun = MakeIconButton(Icons.Run(), "Uruchom (F9)", RunClick);
        _btnClear = MakeIconButton(Icons.Clear(), "Wyczyść edytor", ClearClick);
        // Disconnect and Run start disabled because no connection exists when the form is
        // constructed.
        _btnDisconnect.Enabled = false;
        _btnRun.Enabled = false;
        _btnRefresh = MakeIconButton(Icons.Refresh(), "Odśwież wszystko (Shift+F5)", RefreshAllAsync);
        _btnCancel = MakeIconButton(Icons.Cancel(), "Przerwij wykonywane zapytanie", () => { CancelRunningQuery(); return Task.CompletedTask; });
        // Cancel starts disabled and calls CancelRunningQuery synchronously, returning a completed
        // task.
        _btnCancel.Enabled = false;

        // Przyciski edycji kierują Cut/Copy/Paste do aktywnego pola tekstowego (SQL lub wyniki).
        var btnCut = MakeIconButton(Icons.Cut(), "Wytnij (Ctrl+X)", () => { EditOnActive(t => t.Cut()); return Task.CompletedTask; });
        var btnCopy = MakeIconButton(Icons.Copy(), "Kopiuj (Ctrl+C)", () => { EditOnActive(t => t.Copy()); return Task.CompletedTask; });
        var btnPaste = MakeIconButton(Icons.Paste(), "Wklej (Ctrl+V)", () => { EditOnActive(t => t.Paste()); return Task.CompletedTask; });
        _btnDelete = MakeIconButton(Icons.Delete(), "Usuń zaznaczony obiekt (Del)", DeleteSelectedNodeAsync);

        // Drugi wiersz paska narzędzi: operacje na strukturze bieżącego DB / tabeli / indeksu /
        // pola / klucza obcego oraz otwieranie pliku SQL.
        _btnDbAdd = MakeIconButton(Icons.DatabaseAdd(), "Nowa baza danych...", CreateDatabaseAsync);
        // CurrentSchemaOrSelected is called inside the lambda, so the schema is resolved at click
        // time, not when the button is created.
        _btnDbDel = MakeIconButton(Icons.DatabaseDelete(), "Usuń bazę danych...", async () => await DropDatabaseAsync(CurrentSchemaOrSelected()));
        _btnTableAdd = MakeIconButton(Icons.TableAdd(), "Nowa tabela...", async () => await NewTableAsync(CurrentSchemaOrSelected()));
        _btnTableDel = MakeIconButton(Icons.TableDelete(), "Usuń tabelę...", DeleteSelectedNodeAsync);
        _btnIndexAdd = MakeIconButton(Icons.IndexAdd(), "Nowy indeks...", AddIndexAsync);
        _btnIndexDel = MakeIconButton(Icons.IndexDelete(), "Usuń indeks...", DropIndexAsync);
        // Both column buttons open the same properties or designer action; adding or removing a
        // column is done inside the designer.
        _btnFieldAdd = MakeIconButton(Icons.FieldAdd(), "Dodaj kolumnę (projektant)...", PropertiesForSelectedAsync);
        _btnFieldDel = MakeIconButton(Icons.FieldDelete(), "Usuń kolumnę (projektant)...", PropertiesForSelectedAsync);
        _btnFkAdd = MakeIconButton(Icons.ForeignKeyAdd(), "Nowy klucz obcy...", AddForeignKeyAsync);
        _btnFkDel = MakeIconButton(Icons.ForeignKeyDelete(), "Usuń klucz obcy...", DropForeignKeyAsync);
        _btnProperties = MakeIconButton(Icons.Properties(), "Właściwości / projektuj tabelę (Alt+Enter)", PropertiesForSelectedAsync);
        var btnOpenFile = MakeIconButton(Icons.Open(), "Otwórz skrypt SQL (Ctrl+O)", OpenSqlFileAsync);
        var btnSaveFile = MakeIconButton(Icons.Save(), "Zapisz skrypt SQL (Ctrl+S)", async () => await SaveSqlFileAsync(false));

        // Wykonaj ponownie (Redo) — symetria z Cofnij.
        var btnUndo = MakeIconButton(Icons.Undo(), "Cofnij (Ctrl+Z)", () => { Undo(); return Task.CompletedTask; });
        _btnRedo = MakeIconButton(Icons.Redo(), "Wykonaj ponownie (Ctrl+Shift+Z)", () => { Redo(); return Task.CompletedTask; });
        _btnRedo.Enabled = false;

        // Szukaj / Zastap w edytorze SQL.
        var btnFind = MakeIconButton(Icons.Find(), "Szukaj (Ctrl+F)", () => { ShowFind(false, false); return Task.CompletedTask; });
        var btnReplace = MakeIconButton(Icons.Replace(), "Zastąp (Ctrl+R)", () => { ShowFind(false, true); return Task.CompletedTask; });

        // Przyciski wykonania skryptu, zatwierdzania obiektu i nawigacji danych w toolbarze
        // (te same akcje co w menu — toolbar pozwala też pisać skrypt bez przełączania trybu).
        _btnRunSelection = MakeIconButton(Icons.RunSelection(), "Uruchom zaznaczenie (Ctrl+F9)", () => RunAsync(false));
        _btnRunSelection.Enabled = false;
        _btnPostObject = MakeIconButton(Icons.PostObject(), "Zatwierdź definicję obiektu (tryb Objekt IDE)", PostObjectAsync);
        _btnRecFirst = MakeIconButton(Icons.NavFirst(), "Pierwszy rekord", () => { ActiveDataView()?.MoveFirstPublic(); return Task.CompletedTask; });
        // Previous and Next are awaited, so ActiveDataView's result is checked for null first;
        // First and Last are synchronous and use the null-conditional call instead.
        _btnRecPrev = MakeIconButton(Icons.NavPrev(), "Poprzedni rekord", async () => { var dv = ActiveDataView(); if (dv != null) await dv.MovePrevPublic(); });
        _btnRecNext = MakeIconButton(Icons.NavNext(), "Następny rekord", async () => { var dv = ActiveDataView(); if (dv != null) await dv.MoveNextPublic(); });
        _btnRecLast = MakeIconButton(Icons.NavLast(), "Ostatni rekord", () => { ActiveDataView()?.MoveLastPublic(); return Task.CompletedTask; });
        _btnRecAdd = MakeIconButton(Icons.RecordAdd(), "Dodaj nowy rekord", () => { ActiveDataView()?.AddRowPublic(); return Task.CompletedTask; });
        _btnRecDel = MakeIconButton(Icons.RecordDelete(), "Usuń rekord", () => { ActiveDataView()?.DeleteSelectedPublic(); return Task.CompletedTask; });
        _btnRecPost = MakeIconButton(Icons.RecordPost(), "Zapisz zmiany w rekordach (Ctrl+Enter)", async () => { var dv = ActiveDataView(); if (dv != null) await dv.SavePublic(); });
        _btnRecCancel = MakeIconButton(Icons.RecordCancel(), "Cofnij zmiany w rekordach", () => { ActiveDataView()?.RevertPublic(); return Task.CompletedTask; });

        var btnFormat = MakeIconButton(Icons.FormatSql(), "Format SQL", () => { FormatSqlEditor(); return Task.CompletedTask; });
        // Array order is the left-to-right button order; the row remarks only label groups, since
        // all items sit in this one ToolStrip.
        _toolbar.Items.AddRange(new ToolStripItem[]
        {
            _btnRefresh, _btnCancel, new ToolStripSeparator(),
            btnCut, btnCopy, btnPaste, _btnDelete, new ToolStripSeparator(),
            // wiersz 2 — struktura / objekt:
            _btnDbAdd, _btnDbDel, new ToolStripSeparator(),
            _btnTableAdd, _btnTableDel, new ToolStripSeparator(),
            _btnIndexAdd, _btnIndexDel, new ToolStripSeparator(),
            _btnFieldAdd, _btnFieldDel, new ToolStripSeparator(),
            _btnFkAdd, _btnFkDel, new ToolStripSeparator(),
            _btnProperties, new ToolStripSeparator(),
            // wiersz 3 — plik + edycja:
            btnOpenFile, btnSaveFile, new ToolStripSeparator(),
            btnUndo, _btnRedo, new ToolStripSeparator(),
            btnFind, btnReplace, new ToolStripSeparator(),
            // wiersz 4 — wykonanie + nawigacja:
            _btnRun, _btnRunSelection, _btnPostObject, new ToolStripSeparator(),
            _btnRecFirst, _btnRecPrev, _btnRecNext, _btnRecLast, _btnRecAdd, _btnRecDel,
            new ToolStripSeparator(), _btnRecPost, _btnRecCancel,
            new ToolStripSeparator(), btnFormat, _btnClear
        });
        _toolbar.GripStyle = ToolStripGripStyle.Hidden;
        _toolbar.ImageScalingSize = new Size(20, 20);
        // AutoSize lets the strip grow its height to fit the 20-pixel images set above.
        _toolbar.AutoSize = true;
        _status.Items.Add(_statusLabel);

        _tree.Dock = DockStyle.Fill;
        _tree.HideSelection = false;   // zaznaczony węzeł widoczny także bez focusu (menu kontekstowe!)
        _tree.ImageList = BuildTreeIcons();
        _tree.ImageKey = IconDb;
        _tree.SelectedImageKey = IconDb;
        _tree.BeforeExpand += TreeBeforeExpand;
        _tree.NodeMouseDoubleClick += TreeDoubleClick;
        _tree.NodeMouseClick += TreeNodeClick;
        // Selection changes, whether by mouse or keyboard, all go through OnTreeSelectionChanged.
        _tree.AfterSelect += Tree_AfterSelect;
        _tree.KeyDown += TreeKeyDown;
        var serverPanel = new GroupBox
        {
            Text = "Serwer",
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 6, 0, 0),
        };
        serverPanel.Controls.Add(_tree);

        // Pasek przełączania trybu okna (Obiekty / Dane / Objekt IDE / Edytor SQL)
        // jak w MySQL-Front, plus przyciski połączenia po lewej.
        _modeObjects = MakeModeButton(Icons.ModeObjects(), "Obiekty", "Obiekty (F6)", ViewMode.Objects);
        _modeData = MakeModeButton(Icons.ModeData(), "Dane", "Dane (F7)", ViewMode.Data);
        _modeIde = MakeModeButton(Icons.ModeObjectIde(), "Objekt IDE", "Objekt IDE", ViewMode.ObjectIde);
        _modeSql = MakeModeButton(Icons.ModeSqlEditor(), "Edytor SQL", "Edytor SQL (F8)", ViewMode.SqlEditor);
        _modeStrip.GripStyle = ToolStripGripStyle.Hidden;
        _modeStrip.ImageScalingSize = new Size(20, 20);
        _modeStrip.Dock = DockStyle.Top;
        // Connect and Disconnect sit before the mode buttons. The right-aligned search items are
        // laid out from the right edge in the order added, so the search button ends up rightmost
        // with the text box to its left, while Data, IDE and SQL stay left-aligned after Objects.
        _modeStrip.Items.Add(_btnConnect);
        _modeStrip.Items.Add(_btnDisconnect);
        _modeStrip.Items.Add(new ToolStripSeparator());
        _modeStrip.Items.Add(_modeObjects);
        _objectSearch.Alignment = ToolStripItemAlignment.Right;
        _objectSearch.ToolTipText = "Szukaj obiektu w drzewie (Enter — następne trafienie)";
        _objectSearch.AccessibleName = "Szukaj obiektu";
        _objectSearch.TextBox.AccessibleName = "Szukaj obiektu";
        _objectSearch.Size = new Size(180, 22);
        _objectSearch.TextBox.PlaceholderText = "Szukaj obiektu";
        // Async lambda handler: keys other than Enter return at once, and for Enter,
        // SuppressKeyPress keeps the key out of the text box before the search is awaited.
        _objectSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return; // zwykłe pisanie zostaje w polu
            e.SuppressKeyPress = true;
            await SearchObjectAsync();
        };
        var btnSearch = MakeIconButton(Icons.Find(), "Szukaj obiektu", SearchObjectAsync);
        btnSearch.Alignment = ToolStripItemAlignment.Right;
        _modeStrip.Items.Add(btnSearch);
        _modeStrip.Items.Add(_objectSearch);
        _modeStrip.Items.Add(_modeData);
        _modeStrip.Items.Add(_modeIde);
        _modeStrip.Items.Add(_modeSql);

        // Edytor SQL jest ZALĄCZONY na stałe (zawsze siedzi obok wyników), nie jest
        // przeskakiwany po innych kartach — tak jak w MySQL-Front.
        _sql.Dock = DockStyle.Fill;
        _sql.Font = new Font(_settings.EditorFontName, _settings.EditorFontSize);
        // F9 runs the selection or the whole text and discards the task so the key handler
        // returns immediately; the toolbar's run-selection button needs a selection instead.
        _sql.KeyDown += (_, e) => { if (e.KeyCode == Keys.F9) { e.SuppressKeyPress = true; _ = RunAsync(true); } };
        _sql.TextChanged += (_, _) => PushHistory();

        _resultsTabs.Dock = DockStyle.Fill;
        _resultsTabs.MouseUp += ResultsTabsMouseUp;
        // A closed tab that held the focus hands it to the editor: Mono's TabControl fails otherwise.
        _resultsTabs.ControlRemoved += (_, e) => { if (e.Control.ContainsFocus) _sql.Focus(); };
        // Horizontal orientation stacks the panels vertically: Panel1 (editor) on top, Panel2
        // (results tabs) below.
        var sqlEditorPanel = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 200,
        };
        sqlEditorPanel.Panel1.Controls.Add(_sql);
        sqlEditorPanel.Panel2.Controls.Add(_resultsTabs);
        _sqlEditorPanel = sqlEditorPanel;

        // Treść IDE obiektu (definicja / struktura / dane) renderowana w _contentHost.
        var contentSide = new Panel { Dock = DockStyle.Fill };
        contentSide.Controls.Add(_contentHost);
        contentSide.Controls.Add(_modeStrip);

        // Vertical orientation places the panels side by side, with the server tree in Panel1 on
        // the left and the content side in Panel2.
        _mainSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterDistance = 300,
        };
        _mainSplit.Panel1.Controls.Add(serverPanel);
        _mainSplit.Panel2.Controls.Add(contentSide);

        // BuildMenu must run before the menu is added to the form and before
        // RefreshContextualMenuState, because it fills _menu and sets the menu item fields used
        // there.
        BuildMenu();
        // Docking follows the reverse of the order added: the menu docks first at the top, then
        // the toolbar below it, then the status strip at the bottom, and the main split fills what
        // is left.
        Controls.Add(_mainSplit);
        Controls.Add(_status);
        Controls.Add(_toolbar);
        Controls.Add(_menu);
        MainMenuStrip = _menu;

        // The minimum sizes are applied once the split is on the form, and SplitterDistance is set
        // to 300 again afterwards so the tree panel starts at that width within the new limits.
        _mainSplit.Panel1MinSize = 160;
        _mainSplit.Panel2MinSize = 480;
        _mainSplit.SplitterDistance = 300;

        _statusLabel.Text = "Wybierz sesję („Otwórz sesję”) lub utwórz nowe połączenie (Plik → Nowe połączenie…).";
        // Shown fires once after the window first appears, so the session dialog opens over a
        // visible main window instead of during construction.
        Shown += async (_, _) => await OpenSessionsAsync();
        // Entering SQL editor mode fills the content host, which is otherwise empty after
        // construction.
        SetMode(ViewMode.SqlEditor);

        // Stan menu okna aktualizowany przy zmianie bieżącego obiektu i trybu okna.
        RefreshContextualMenuState();
    }
}
