/*
 * Runs the main window's session and editor logic: the per-object definition panel, button and
 * menu enabling from the tree selection, undo/redo history for the SQL editor, find, formatting
 * and pasting from a file, and opening, probing and closing server sessions. Session state is held
 * in _conn, _provider and _current. Reconnecting and disconnecting both clear _dataCache,
 * _tableIdeCache, _ddlCache and _ddlLoaded, so nothing built for one server is shown for another.
 * Individual operations do not share _conn; they open their own connection through OpenScopeAsync.
 * The tree loads lazily: database and folder nodes start with a "..." child, and real children
 * load on first expansion.
 */
using System.Data.Common;
using MySqlConnector;
using MySQLFront.Database;

namespace MySQLFront;

public sealed partial class MainForm : LocalizedForm
{
    /// <summary>
    /// Builds the content for object IDE mode. Tables get a TableStructureView; other objects get a
    /// panel with a DDL text box and Execute and Reload buttons. Views and boxes are cached under
    /// "schema.name", so an object keeps its view and any edited text across RenderContent calls.
    /// They stay cached until InvalidateObjectCaches runs or the session changes.
    /// </summary>
    private Control BuildIdePanel()
    {
        var info = _activeObject;
        if (info is null) return Placeholder("Wybierz obiekt w drzewie, aby zobaczyć jego definicję.");
        var key = info.Schema + "." + info.Name;
        if (info.Kind == NodeKind.Table)
        {
            // The table view is created, and its LoadAsync started, only on the first visit to
            // that table. Later visits return the same instance without reloading.
            if (!_tableIdeCache.TryGetValue(key, out var view))
            {
                view = new TableStructureView(ConnString, info.Schema, info.Name);
                // After a structure change, the tree and content are rebuilt and the action is
                // logged. info is captured here, so the log names the table this view was built
                // for.
                view.StructureChanged += async (_, _) => { await RefreshAllAsync(); RenderContent(); MarkObjectAction($"Zaktualizowano strukturę: {info.Schema}.{info.Name}", "SQL"); };
                _tableIdeCache[key] = view;
                // Fire-and-forget: the view is returned at once and fills itself in when loading
                // ends.
                _ = view.LoadAsync();
            }
            return view;
        }
        if (!_ddlCache.TryGetValue(key, out var box))
        {
            // Only the text box is cached; the toolbar and panel are rebuilt on every call. This
            // lets the text, including unsaved edits, survive re-renders.
            box = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9.5f) };
            _ddlCache[key] = box;
        }
        var panel = new Panel { Dock = DockStyle.Fill };
        var tb = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        var execute = new ToolStripButton("Wykonaj") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        var reload = new ToolStripButton("Wczytaj ponownie") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        tb.Items.Add(execute);
        tb.Items.Add(reload);
        // The fill-docked box is added before the toolbar. The toolbar therefore takes the top
        // edge and the box fills the space below it.
        panel.Controls.Add(box);
        panel.Controls.Add(tb);
        reload.Click += async (_, _) =>
        {
            // Both the box and its loaded flag are dropped. The next RenderContent then creates an
            // empty box and starts a fresh DDL fetch.
            _ddlCache.Remove(key);
            _ddlLoaded.Remove(key);
            RenderContent();
        };
        execute.Click += async (_, _) =>
        {
            try
            {
                // Runs the whole box text as one command on a scoped connection in the object's
                // own database. Errors are shown as a message and the text is kept for correction.
                using var scope = await OpenScopeAsync();
                await scope.Connection.ChangeDatabaseAsync(info.Schema);
                using var cmd = new MySqlCommand(box.Text, scope.Connection);
                await cmd.ExecuteNonQueryAsync();
                MySQLFront.UiMessageBox.Show(this, "Wykonano.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                MarkObjectAction($"Wykonano definicję obiektu: {info.Schema}.{info.Name}", "SQL");
                await RefreshAllAsync();
            }
            catch (Exception ex) { ShowError(ex.Message); }
        };
        // HashSet.Add returns false when the key is already present, so the DDL load starts once
        // per box. Without this, every re-render would overwrite the user's edits with the server
        // definition.
        if (_ddlLoaded.Add(key)) _ = LoadCreateDefinitionAsync(info, box);
        return panel;
    }

    /// <summary>
    /// The key must use the same "schema.name" form as the caches. Clearing a matching
    /// _activeObject, compared case-insensitively, stops the IDE panel from rebuilding a view for
    /// that object.
    /// </summary>
    private void InvalidateObjectCaches(string key)
    {
        _dataCache.Remove(key);
        _tableIdeCache.Remove(key);
        _ddlCache.Remove(key);
        _ddlLoaded.Remove(key);
        if (_activeObject is not null && (_activeObject.Schema + "." + _activeObject.Name).Equals(key, StringComparison.OrdinalIgnoreCase)) _activeObject = null;
    }

    /// <summary>
    /// Recomputes every enabled flag from the tree selection, the connection and the active data
    /// view. It keeps no state of its own, so it can be called after any change.
    /// </summary>
    private void RefreshContextualMenuState()
    {
        var selected = SelectedNodeInfo();
        bool isTable = selected?.Kind == NodeKind.Table;
        // Server-level nodes count as not deletable. Any other selected node, including databases
        // and folders, enables delete.
        bool dbNode = selected is not null && !IsServerNode(selected.Kind);
        bool connected = _conn is not null;
        // With no schema found, database deletion and table creation stay disabled even while
        // connected.
        bool hasSchema = !string.IsNullOrEmpty(CurrentSchemaOrSelected());
        _miRename.Enabled = isTable;
        _miProperties.Enabled = isTable;
        _miTruncate.Enabled = isTable;
        _miDeleteObject.Enabled = dbNode;
        var dataView = ActiveDataView();
        _miAddRecord.Enabled = dataView is not null;
        _miDeleteRecord.Enabled = dataView is not null;
        _miCommitRecord.Enabled = dataView is not null;
        _miCancelRecord.Enabled = dataView is not null;
        _btnRefresh.Enabled = connected;
        _btnDelete.Enabled = dbNode;
        _btnDbAdd.Enabled = connected;
        _btnDbDel.Enabled = connected && hasSchema;
        _btnTableAdd.Enabled = connected && hasSchema;
        // Views share the table delete button, unlike the other table-only actions.
        _btnTableDel.Enabled = isTable || selected?.Kind == NodeKind.View;
        _btnIndexAdd.Enabled = isTable;
        _btnIndexDel.Enabled = isTable;
        _btnFieldAdd.Enabled = isTable;
        _btnFieldDel.Enabled = isTable;
        _btnFkAdd.Enabled = isTable;
        _btnFkDel.Enabled = isTable;
        _btnProperties.Enabled = isTable;
        _btnPostObject.Enabled = _mode is ViewMode.ObjectIde && _activeObject is not null;
        bool grid = dataView is not null;
        _btnRecFirst.Enabled = grid;
        _btnRecPrev.Enabled = grid;
        _btnRecNext.Enabled = grid;
        _btnRecLast.Enabled = grid;
        _btnRecAdd.Enabled = grid;
        _btnRecDel.Enabled = grid;
        _btnRecPost.Enabled = grid;
        _btnRecCancel.Enabled = grid;
    }

    /// <summary>
    /// Posts the active object. Tables are sent to the table designer; other objects run the text
    /// of their cached DDL box. It returns silently outside IDE mode, when no box exists yet, or
    /// when the box is blank.
    /// </summary>
    private async Task PostObjectAsync()
    {
        if (_mode != ViewMode.ObjectIde || _activeObject is null) return;
        var info = _activeObject;
        if (info.Kind == NodeKind.Table) { await DesignExistingTableAsync(info); return; }
        if (!_ddlCache.TryGetValue(info.Schema + "." + info.Name, out var box) || string.IsNullOrWhiteSpace(box.Text)) return;
        try
        {
            using var scope = await OpenScopeAsync();
            await scope.Connection.ChangeDatabaseAsync(info.Schema);
            using var cmd = new MySqlCommand(box.Text, scope.Connection);
            await cmd.ExecuteNonQueryAsync();
            MySQLFront.UiMessageBox.Show(this, "Wykonano.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private NodeInfo? SelectedNodeInfo() => _tree.SelectedNode?.Tag as NodeInfo;
    /// <summary>
    /// Falls back from the selected node's schema to the last active schema, then to an empty
    /// string.
    /// </summary>
    private string CurrentSchemaOrSelected() => SelectedNodeInfo()?.Schema ?? _activeSchema ?? "";

    /// <summary>
    /// Keeps one modeless find dialog. A new one is built only when none exists or the old one was
    /// disposed, seeded with the last term and case setting. The replace flag takes effect only at
    /// that moment.
    /// </summary>
    private void ShowFind(bool findNow, bool replace)
    {
        if (_findDialog is null || _findDialog.IsDisposed)
        {
            _findDialog = new FindForm(_sql, _lastFind, _lastFindCase, replace);
            // On close, the term and case option are copied back and the field is cleared. This
            // way the next call builds a fresh dialog that remembers the search.
            _findDialog.FormClosed += (_, _) => { _lastFind = _findDialog.Term; _lastFindCase = _findDialog.MatchCase; _findDialog = null; };
        }
        if (!_findDialog.Visible) _findDialog.Show(this);
        _findDialog.BringToFront();
        // findNow searches at once; otherwise only the search box gets focus.
        if (findNow) _findDialog.FindNext(); else _findDialog.FocusSearch();
    }

    private void FindNext()
    {
        // With no dialog open, this opens one and searches immediately for the remembered term.
        if (_findDialog is null || _findDialog.IsDisposed) { ShowFind(true, false); return; }
        _findDialog.FindNext();
    }

    /// <summary>
    /// Records the text as it was before the latest change. Nothing is added while history is
    /// suppressed or when the text matches the last snapshot. Example: snapshot "A", editor now
    /// "AB": "A" is pushed and the snapshot becomes "AB".
    /// </summary>
    private void PushHistory()
    {
        if (_historySuppressed) return;
        if (_sql.Text == _lastEditorText) return;
        _undoStack.Add(_lastEditorText);
        // The history is capped at 200 entries by dropping the oldest snapshot.
        if (_undoStack.Count > 200) _undoStack.RemoveAt(0);
        // Any new edit empties the redo stack and disables both redo controls.
        _redoStack.Clear();
        _lastEditorText = _sql.Text;
        _miRedo.Enabled = false;
        _btnRedo.Enabled = false;
    }

    /// <summary>
    /// Moves the current text to redo and restores the newest snapshot. Example: undo ["A"], text
    /// "AB" becomes undo [], redo ["AB"], text "A".
    /// </summary>
    private void Undo()
    {
        if (_undoStack.Count == 0) return;
        var previous = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        _redoStack.Add(_sql.Text);
        SetEditorTextWithoutHistory(previous);
        _miRedo.Enabled = _redoStack.Count > 0;
        _btnRedo.Enabled = _redoStack.Count > 0;
    }

    private void Redo()
    {
        if (_redoStack.Count == 0) return;
        var next = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        // Mirror of Undo: the current text goes back on the undo stack before the redo snapshot is
        // applied.
        _undoStack.Add(_sql.Text);
        SetEditorTextWithoutHistory(next);
        _miRedo.Enabled = _redoStack.Count > 0;
        _btnRedo.Enabled = _redoStack.Count > 0;
    }

    private void SetEditorTextWithoutHistory(string text)
    {
        // While the flag is set, any PushHistory call triggered by the Text assignment returns
        // early. The finally block resets the flag even if the assignment throws.
        _historySuppressed = true;
        try
        {
            _sql.Text = text;
            _sql.SelectionStart = text.Length;
            // Updating the snapshot as well keeps the next PushHistory from recording this restore
            // as a user edit.
            _lastEditorText = text;
        }
        finally { _historySuppressed = false; }
    }

    /// <summary>
    /// Switches to the SQL editor, then formats either the selection or, when nothing is selected,
    /// the whole text. A blank editor is left as is.
    /// </summary>
    private void FormatSqlEditor()
    {
        SetMode(ViewMode.SqlEditor);
        if (string.IsNullOrWhiteSpace(_sql.Text)) return;
        if (_sql.SelectionLength > 0)
        {
            var start = _sql.SelectionStart;
            var formattedSelection = SqlFormatter.Format(_sql.SelectedText);
            _sql.SelectedText = formattedSelection;
            // The formatted text can differ in length from the original. Reselecting with the new
            // length keeps exactly the formatted span highlighted.
            _sql.Select(start, formattedSelection.Length);
        }
        else
        {
            _sql.Text = SqlFormatter.Format(_sql.Text);
            // After formatting the whole text, the caret goes to the end.
            _sql.SelectionStart = _sql.TextLength;
        }
        _sql.Focus();
    }

    /// <summary>
    /// Reads the chosen file as UTF-8 and inserts it at the caret, replacing any selection rather
    /// than the whole editor. Read errors are shown with the exception message.
    /// </summary>
    private async Task PasteFromFileAsync()
    {
        using var ofd = new OpenFileDialog { Filter = "Skrypty SQL (*.sql)|*.sql|Pliki tekstowe (*.txt)|*.txt|Wszystkie pliki (*.*)|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var text = await File.ReadAllTextAsync(ofd.FileName, System.Text.Encoding.UTF8);
            SetMode(ViewMode.SqlEditor);
            _sql.SelectedText = text;
            _sql.Focus();
        }
        catch (Exception ex) { ShowError("Nie udało się wczytać pliku:\n\n" + ex.Message); }
    }

    /// <summary>
    /// Changes apply only on OK. Settings are saved, the language is re-applied to the whole form,
    /// the editor font is set, and the tree is rebuilt when connected so localized node names
    /// refresh.
    /// </summary>
    private void ShowOptions()
    {
        using var form = new OptionsForm(_settings);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _settings = form.Result;
        _settings.Save();
        UiLanguage.SetLanguage(_settings.LanguageCode);
        UiLanguage.Apply(this);
        _sql.Font = new Font(_settings.EditorFontName, _settings.EditorFontSize);
        if (_conn is not null) _ = PopulateTreeAsync();
    }

    private void EditOnActive(Action<TextBoxBase> action)
    {
        // ActiveControl of the form is the outermost container (a SplitContainer), so the focused
        // box is found through the nested containers.
        Control? active = ActiveControl;
        while (active is ContainerControl { ActiveControl: { } inner }) active = inner;
        var target = active as TextBoxBase ?? _sql;
        action(target);
        target.Focus();
    }

    private void ShowAbout()
    {
        // Shows the engine label and raw version of the active provider, or a no-connection text
        // when there is no session.
        string serverLine = _provider is null ? "brak połączenia" : $"{_provider.EngineLabel} {_provider.Version.Raw}";
        UiMessageBox.Show(this,
            "MySQLFront — klient MySQL / MariaDB\n" +
            "Wersja 1.0 (.NET 8, WinForms, biblioteka MySqlConnector)\n\n" +
            "AUTORZY\n" +
            "• Oryginalny MySQL-Front (Delphi, wersje 3.x–6.0, legacy-front.example) — Piotr Wzorcowy.\n" +
            "  Stamtąd pochodzi układ okna, menu i skróty klawiszowe, które ten program odwzorowuje.\n" +
            "• Ta implementacja i dalszy rozwój — Jan Przykładowy.\n" +
            "  Napisana od zera w C#; nie zawiera kodu Pascal/Delphi oryginału.\n\n" +
            "LICENCJA\n" +
            "Otwarte źródła (open source). Kod wolno używać, zmieniać i rozpowszechniać,\n" +
            "także w zmienionej postaci, z zachowaniem informacji o autorach.\n" +
            "Program jest udostępniany bez gwarancji — używasz go na własną odpowiedzialność.\n\n" +
            "OBSŁUGA SERWERÓW\n" +
            "MariaDB 10.x / 11.x / 12.x (docelowo 12.3 LTS), MySQL 5.7 / 8.x\n" +
            "Uwierzytelnianie: mysql_native_password, caching_sha2_password, PARSEC, ed25519\n\n" +
            "Bieżący serwer: " + serverLine,
            "Informacje", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// A static list of shortcuts; it is text only and does not read the actual key bindings.
    /// </summary>
    private void ShowHelpIndex()
    {
        UiMessageBox.Show(this,
            "Skróty klawiszowe:\n\n" +
            "F12 — Otwórz sesję\n" +
            "F9 — Uruchom zapytanie\n" +
            "Ctrl+F9 — Uruchom zaznaczenie\n" +
            "F5 — Odśwież drzewo\n" +
            "Shift+F5 — Odśwież wszystko\n" +
            "F6 — Obiekty\n" +
            "F7 — Dane\n" +
            "F8 — Edytor SQL\n" +
            "Ctrl+F11 — Log SQL\n" +
            "F2 — Zmień nazwę\n" +
            "Alt+Enter — Właściwości\n" +
            "Ctrl+F — Szukaj\n" +
            "Ctrl+R — Zastąp", "Indeks", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Throws InvalidOperationException when no session is active. The callers here run it inside
    /// try blocks that turn the exception into an error message.
    /// </summary>
    private string ConnString() => (_current ?? throw new InvalidOperationException("Brak aktywnej sesji")).ToBuilder().ConnectionString;

    /// <summary>
    /// Opens a separate connection for one operation and wraps it with a provider. The known
    /// provider is rebound to the new connection, and detection runs only when none exists yet. The
    /// caller owns the returned scope and disposes it with using.
    /// </summary>
    private async Task<DbScope> OpenScopeAsync()
    {
        var conn = new MySqlConnection(ConnString());
        try
        {
            await conn.OpenAsync();
            // The database made active in the tree (double-click, "Aktywuj bazę") is the default here too.
            if (!string.IsNullOrEmpty(_conn?.Database)) await conn.ChangeDatabaseAsync(_conn!.Database);
            var provider = _provider is not null
                ? _provider.WithConnection(conn)
                : await DatabaseProvider.DetectAsync(conn);
            return new DbScope(conn, provider);
        }
        catch
        {
            // If opening or detection fails, no scope will own the connection, so it is disposed
            // here before rethrowing.
            conn.Dispose();
            throw;
        }
    }

    private void UpdateTitle(string? selection = null)
    {
        if (_current is null) { Text = "MySQLFront — klient MySQL / MariaDB"; return; }
        var server = _current.DisplayName;
        // The title reads "server - MySQLFront", or "server - selection - MySQLFront" when a
        // selection is given.
        Text = string.IsNullOrEmpty(selection) ? $"{server} - MySQLFront" : $"{server} - {selection} - MySQLFront";
    }

    private async Task OpenSessionsAsync()
    {
        // Ignored while busy, so a second connect cannot overlap one already running.
        if (_busy) return;
        using var dlg = new SessionForm(_accounts);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected is null) return;
        await ConnectToAccountAsync(dlg.Selected);
    }

    /// <summary>
    /// Plik → Nowe połączenie: connects to the server typed in the dialog without saving a session.
    /// </summary>
    private async Task NewConnectionAsync()
    {
        if (_busy) return;
        using var dlg = new ConnectForm(null, connectMode: true);
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Result is not null) await ConnectToAccountAsync(dlg.Result);
    }

    /// <summary>
    /// Tears down the old session completely before connecting. A failed connect therefore leaves
    /// the app disconnected, not still on the previous server.
    /// </summary>
    private async Task ConnectToAccountAsync(Account acc)
    {
        if (_busy) return;
        SetBusy(true);
        MySqlConnection? newConnection = null;
        try
        {
            if (_conn is not null)
            {
                // Close errors are ignored so that disposal and resetting always happen.
                try { await _conn.CloseAsync(); } catch { }
                _conn.Dispose();
                _conn = null;
            }
            _provider = null;
            _current = null;
            _resultsTabs.TabPages.Clear();
            _dataCache.Clear();
            _tableIdeCache.Clear();
            _ddlCache.Clear();
            _ddlLoaded.Clear();
            _activeObject = null;
            _activeSchema = null;

            // The new connection stays in a local until provider detection and the TLS probe
            // succeed. Only then is it stored in _conn, so the fields never hold a half-ready
            // connection.
            newConnection = new MySqlConnection(acc.ToBuilder().ConnectionString);
            await newConnection.OpenAsync();

            var detectedProvider = await DatabaseProvider.DetectAsync(newConnection);
            var tlsStatus = await GetTlsStatusAsync(newConnection);
            _conn = newConnection;
            _current = acc;
            _provider = detectedProvider;
            acc.LastLogin = DateTime.Now;
            // LastLogin is persisted by saving the whole account list.
            SessionStore.Save(_accounts);
            _btnConnect.Enabled = false;
            _btnDisconnect.Enabled = true;
            _btnRun.Enabled = true;
            _miRun.Enabled = true;
            _miDisconnect.Enabled = true;
            await PopulateTreeAsync();
            UpdateTitle();
            _statusLabel.Text = $"Połączono: {acc.DisplayName} ({acc.Host}:{acc.Port}) — {_provider.EngineLabel} {_provider.Version.Raw} — {tlsStatus}";
            RefreshContextualMenuState();
        }
        catch (Exception ex)
        {
            // On failure the local connection is closed and disposed, all session fields and
            // buttons are reset, and the reason is shown.
            if (newConnection is not null)
            {
                try { await newConnection.CloseAsync(); } catch { }
                newConnection.Dispose();
            }
            _conn = null;
            _provider = null;
            _current = null;
            _tree.Nodes.Clear();
            _btnConnect.Enabled = true;
            _btnDisconnect.Enabled = false;
            _btnRun.Enabled = false;
            _miRun.Enabled = false;
            _miDisconnect.Enabled = false;
            UpdateTitle();
            RefreshContextualMenuState();
            ShowError("Nie udało się połączyć.\n\n" + ex.Message);
            _statusLabel.Text = "Brak połączenia.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Reads the session's Ssl_version status; column 1 holds the value. A NULL or blank value, or
    /// a MySqlException, yields the fallback text. Other exception types reach the caller's catch.
    /// </summary>
    private static async Task<string> GetTlsStatusAsync(MySqlConnection connection)
    {
        try
        {
            using var cmd = new MySqlCommand("SHOW SESSION STATUS LIKE 'Ssl_version'", connection);
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync() && !reader.IsDBNull(1))
            {
                var version = reader.GetString(1);
                if (!string.IsNullOrWhiteSpace(version)) return "TLS " + version;
            }
        }
        catch (MySqlException) { }
        return "połączenie bez potwierdzonego TLS";
    }

    /// <summary>
    /// Does the same cleanup as reconnecting, and also clears the tree and the SQL editor and
    /// returns to SQL editor mode.
    /// </summary>
    private async Task DisconnectClick()
    {
        if (_conn is not null)
        {
            try { await _conn.CloseAsync(); } catch { }
            _conn.Dispose();
            _conn = null;
        }
        _provider = null;
        _current = null;
        _tree.Nodes.Clear();
        _resultsTabs.TabPages.Clear();
        _dataCache.Clear();
        _tableIdeCache.Clear();
        _ddlCache.Clear();
        _ddlLoaded.Clear();
        _activeObject = null;
        _activeSchema = null;
        _sql.Clear();
        _btnConnect.Enabled = true;
        _btnDisconnect.Enabled = false;
        _btnRun.Enabled = false;
        _miRun.Enabled = false;
        _miDisconnect.Enabled = false;
        SetMode(ViewMode.SqlEditor);
        UpdateTitle();
        RefreshContextualMenuState();
        _statusLabel.Text = "Rozłączono.";
    }

    private static ImageList BuildTreeIcons()
    {
        // The image keys added here must match those returned by IconFor and used for the root
        // node.
        var list = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
        list.Images.Add(IconServer, Icons.TreeServer());
        list.Images.Add(IconDb, Icons.TreeDatabase());
        list.Images.Add(IconFolder, Icons.TreeFolder());
        list.Images.Add(IconTable, Icons.TreeTable());
        list.Images.Add(IconView, Icons.TreeView());
        list.Images.Add(IconProcedure, Icons.TreeProcedure());
        list.Images.Add(IconFunction, Icons.TreeFunction());
        list.Images.Add(IconTrigger, Icons.TreeTrigger());
        list.Images.Add(IconEvent, Icons.TreeEvent());
        list.Images.Add(IconProcesses, Icons.TreeProcesses());
        list.Images.Add(IconUsers, Icons.TreeUsers());
        list.Images.Add(IconVariables, Icons.TreeVariables());
        list.Images.Add(IconSequence, Icons.TreeSequence());
        list.Images.Add(IconRole, Icons.TreeRole());
        return list;
    }

    /// <summary>
    /// Server-information kinds without an icon of their own reuse the variables icon. Any unlisted
    /// kind gets the folder icon.
    /// </summary>
    private static string IconFor(NodeKind kind) => kind switch
    {
        NodeKind.Db => IconDb,
        NodeKind.Table => IconTable,
        NodeKind.View => IconView,
        NodeKind.Procedure => IconProcedure,
        NodeKind.Function => IconFunction,
        NodeKind.Trigger => IconTrigger,
        NodeKind.Event => IconEvent,
        NodeKind.Sequence => IconSequence,
        NodeKind.Processes => IconProcesses,
        NodeKind.Users => IconUsers,
        NodeKind.Variables => IconVariables,
        NodeKind.ServerStatus or NodeKind.Replication or NodeKind.Galera or NodeKind.Plugins or NodeKind.Engines => IconVariables,
        _ => IconFolder,
    };

    /// <summary>
    /// These kinds are the root-level server nodes added by PopulateTreeAsync, all with an empty
    /// schema.
    /// </summary>
    private static bool IsServerNode(NodeKind kind) => kind is NodeKind.Processes or NodeKind.Users or NodeKind.Variables
        or NodeKind.ServerStatus or NodeKind.Replication or NodeKind.Galera or NodeKind.Plugins or NodeKind.Engines;

    /// <summary>
    /// The NodeInfo stored in Tag is what SelectedNodeInfo and the expand handler read back. Name
    /// stays empty for database and folder nodes.
    /// </summary>
    private static TreeNode MakeNode(string text, NodeKind kind, string schema, string name = "")
    {
        var icon = IconFor(kind);
        return new TreeNode(text) { Tag = new NodeInfo { Kind = kind, Schema = schema, Name = name }, ImageKey = icon, SelectedImageKey = icon };
    }

    /// <summary>
    /// Rebuilds the tree from scratch. EndUpdate runs in finally, so the tree repaints even if the
    /// database query fails. _provider must already be set, so this runs only after a successful
    /// connect.
    /// </summary>
    private async Task PopulateTreeAsync()
    {
        _tree.BeginUpdate();
        try
        {
            _tree.Nodes.Clear();
            // Mono keeps a removed node selected.
            _tree.SelectedNode = null;
            string server = _current is null ? "?" : $"{_current.Host}:{_current.Port}";
            // The root's Tag is null, so SelectedNodeInfo returns null for it and node-dependent
            // actions stay disabled.
            var root = new TreeNode($"{UiLanguage.T("Serwer")}: {_provider!.EngineLabel} {_provider.Version.Raw} ({server})")
            { Tag = null, ImageKey = IconServer, SelectedImageKey = IconServer };
            _tree.Nodes.Add(root);

            using var scope = await OpenScopeAsync();
            // System schemas are excluded unless the option to show them is on.
            IEnumerable<string> excluded = _settings.ShowSystemDatabases ? Array.Empty<string>() : SystemSchemas;
            var dbs = await scope.Provider.GetDatabasesAsync(excluded);
            foreach (var db in dbs)
            {
                // Database nodes use the database name as their schema and leave the name empty.
                var node = MakeNode(db, NodeKind.Db, db);
                node.Nodes.Add(new TreeNode("...")); // placeholder, wczytywane na rozwiniecie
                root.Nodes.Add(node);
            }

            root.Nodes.Add(MakeNode(UiLanguage.T("Połączenia"), NodeKind.Processes, ""));
            root.Nodes.Add(MakeNode(UiLanguage.T("Użytkownik"), NodeKind.Users, ""));
            root.Nodes.Add(MakeNode(UiLanguage.T("Zmienne"), NodeKind.Variables, ""));
            root.Nodes.Add(MakeNode(UiLanguage.T("Status serwera"), NodeKind.ServerStatus, ""));
            root.Nodes.Add(MakeNode(UiLanguage.T("Replikacja"), NodeKind.Replication, ""));
            // The Galera node is added only for MariaDB servers.
            if (_provider.Version.Kind == ServerKind.MariaDb) root.Nodes.Add(MakeNode(UiLanguage.T("Klaster Galera"), NodeKind.Galera, ""));
            root.Nodes.Add(MakeNode(UiLanguage.T("Wtyczki"), NodeKind.Plugins, ""));
            root.Nodes.Add(MakeNode(UiLanguage.T("Silniki składowania"), NodeKind.Engines, ""));
            root.Expand();
        }
        finally { _tree.EndUpdate(); }
    }

    /// <summary>
    /// Reloads the tree and then the current view: data and table-structure views reload in place,
    /// and other object views re-render. The SQL editor is left untouched. Nothing happens when
    /// disconnected.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        if (_conn is null) return;
        await PopulateTreeAsync();
        switch (_mode)
        {
            case ViewMode.Data when _contentHost.Controls.Count > 0 && _contentHost.Controls[0] is TableDataView data:
                await data.LoadAsync();
                break;
            // This guarded ObjectIde case comes before the plain one, so a TableStructureView is
            // reloaded in place rather than rebuilt.
            case ViewMode.ObjectIde when _contentHost.Controls.Count > 0 && _contentHost.Controls[0] is TableStructureView view:
                await view.LoadAsync();
                break;
            case ViewMode.ObjectIde:
            case ViewMode.Objects:
                RenderContent();
                break;
        }
    }

    /// <summary>
    /// Skips nodes without NodeInfo (the root and "..." placeholders), nodes already marked Loaded,
    /// and the disconnected state.
    /// </summary>
    private async void TreeBeforeExpand(object? sender, TreeViewCancelEventArgs e)
    {
        if (e.Node?.Tag is not NodeInfo info || info.Loaded || _current is null) return;
        await LoadNodeChildrenAsync(e.Node, info);
    }

    /// <summary>
    /// Folders carry the parent schema and a localized label. The placeholder child gives them an
    /// expand arrow until their contents are fetched.
    /// </summary>
    private static void AddFolder(TreeNode parent, string schema, string text, NodeKind kind)
    {
        var folder = MakeNode(UiLanguage.T(text), kind, schema);
        folder.Nodes.Add(new TreeNode("...")); // placeholder pobierany przy rozwinięciu folderu
        parent.Nodes.Add(folder);
    }
}
