/*
 * Drives the object tree of the main window: finding objects by name, reacting to keys, clicks and
 * selection, and building right-click menus whose items call the form's create, import, export,
 * maintenance and drop operations. A search first cycles through nodes already in the tree,
 * starting after the current selection. Only if none matches does it query the server's
 * information_schema, then load and expand the owning database node to select the hit. Selecting a
 * node updates the shared _activeSchema and _activeObject fields before SetMode switches the
 * content panel. The helpers at the end find the DataTable behind whichever grid is currently
 * shown and give the result tabs their own close menu.
 */
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;

namespace MySQLFront;

/// <summary>
/// Główne okno programu — drzewo obiektów po lewej, zakładki po prawej.
/// </summary>
public sealed partial class MainForm : LocalizedForm
{
    // ── szukanie obiektu w drzewie ───────────────────────────────────────

    /// <summary>
    /// Najpierw szuka w załadowanych węzłach drzewa, potem na serwerze: LIKE %term% na tabelach, widokach, procedurach i funkcjach.
    /// </summary>
    async Task SearchObjectAsync()
    {
        // Trimming makes a term of only spaces count as empty, so the search ends without touching
        // the status label.
        var term = _objectSearch.Text.Trim();
        if (term.Length == 0) return;
        // Without a connection neither the tree nor the server can be searched, so the label
        // explains why nothing happens.
        if (_conn == null) { _statusLabel.Text = "Brak połączenia — nie ma czego szukać."; return; }

        // Loaded nodes are checked first, so repeated searches step through matches already in the
        // tree without a server round trip.
        var loaded = FindNextLoadedNode(term);
        if (loaded != null) { SelectFoundNode(loaded, term); return; }

        try
        {
            // The server lookup yields at most one object, and a table or view name match always
            // wins over routines.
            var found = await FindObjectOnServerAsync(term);
            if (found == null) { _statusLabel.Text = $"Nie znaleziono obiektu pasującego do „{term}”."; return; }
            var (schema, name) = found.Value;
            var dbNode = FindDatabaseNode(schema);
            // The schema's node may be missing from the tree; the label then names the object
            // found but nothing is selected.
            if (dbNode == null) { _statusLabel.Text = $"Znaleziono {schema}.{name}, ale bazy {schema} nie ma w drzewie (ukryte bazy systemowe?)."; return; }
            // A database node that is not yet loaded is filled before expanding, so its child
            // nodes exist for the name match below.
            if (dbNode.Tag is NodeInfo db && !db.Loaded) await LoadNodeChildrenAsync(dbNode, db);
            dbNode.Expand();
            // Only direct children of the database node are compared, by exact text ignoring case.
            // An object that sits under a folder node is not reached here, and the else branch
            // reports where it is.
            var match = dbNode.Nodes.Cast<TreeNode>()
                .FirstOrDefault(n => string.Equals(n.Text, name, StringComparison.OrdinalIgnoreCase));
            if (match != null) SelectFoundNode(match, term);
            else _statusLabel.Text = $"Znaleziono {schema}.{name} — obiekt jest w podkatalogu bazy {schema}.";
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    void SelectFoundNode(TreeNode node, string term)
    {
        // Selecting, scrolling into view and focusing make the hit the current node. The label
        // repeats the term, so the user knows that searching again moves to the next match.
        _tree.SelectedNode = node;
        node.EnsureVisible();
        _tree.Focus();
        _statusLabel.Text = $"Znaleziono: {node.Text} (szukane: „{term}”)";
    }

    /// <summary>Szuka po wszystkich rozwiniętych (załadowanych) węzłach, poczynając od bieżącego.</summary>
    TreeNode? FindNextLoadedNode(string term)
    {
        // The whole tree is flattened depth-first in display order, including loaded children of
        // collapsed nodes, so the search order matches reading the tree top to bottom.
        var all = new List<TreeNode>();
        void Walk(TreeNodeCollection nodes) { foreach (TreeNode n in nodes) { all.Add(n); Walk(n.Nodes); } }
        Walk(_tree.Nodes);
        if (all.Count == 0) return null;
        // With no selection the start is -1, so step 1 lands on index 0. IndexOf also gives -1 if
        // the selected node is not in the list.
        var start = _tree.SelectedNode == null ? -1 : all.IndexOf(_tree.SelectedNode);
        for (var step = 1; step <= all.Count; step++)
        {
            // The index wraps around. With 5 nodes and the selection at index 3, the steps visit
            // 4, 0, 1, 2 and finally 3, so the current node is checked last and a second search
            // moves on. Adding all.Count keeps the sum non-negative for the -1 start.
            var n = all[(start + step + all.Count) % all.Count];
            // Nodes without NodeInfo, such as the untagged "..." placeholder added by
            // ReloadFolder, are ignored, and so are server-level nodes.
            if (n.Tag is NodeInfo info && !IsServerNode(info.Kind)
                && n.Text.Contains(term, StringComparison.OrdinalIgnoreCase))
                return n;
        }
        return null;
    }

    TreeNode? FindDatabaseNode(string schema)
    {
        // Database nodes are looked up only among the children of the first root node; schema
        // names are compared ignoring case.
        if (_tree.Nodes.Count == 0) return null;
        return _tree.Nodes[0].Nodes.Cast<TreeNode>().FirstOrDefault(n =>
            n.Tag is NodeInfo info && info.Kind == NodeKind.Db
            && string.Equals(info.Schema, schema, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Zapytanie LIKE %term% najpierw na TABLES, potem na ROUTINES bieżącego serwera;
    /// zwraca pierwszy znaleziony obiekt (baza, nazwa).
    /// </summary>
    async Task<(string Schema, string Name)?> FindObjectOnServerAsync(string term)
    {
        // One scope serves both queries, and the using disposes it on every return path, including
        // the early return inside the loop.
        using var scope = await OpenScopeAsync();
        // ORDER BY with LIMIT 1 makes the hit deterministic: the alphabetically first schema, then
        // the first name within it. System schemas that the tree hides are left out, so their
        // objects never shadow a match in a database of the tree.
        var queries = new[] {
            "SELECT TABLE_SCHEMA, TABLE_NAME FROM information_schema.TABLES WHERE TABLE_NAME LIKE @t " +
            "AND FIND_IN_SET(TABLE_SCHEMA, @hidden) = 0 ORDER BY TABLE_SCHEMA, TABLE_NAME LIMIT 1",
            "SELECT ROUTINE_SCHEMA, ROUTINE_NAME FROM information_schema.ROUTINES WHERE ROUTINE_NAME LIKE @t " +
            "AND FIND_IN_SET(ROUTINE_SCHEMA, @hidden) = 0 ORDER BY ROUTINE_SCHEMA, ROUTINE_NAME LIMIT 1" };
        foreach (var sql in queries)
        {
            using var cmd = new MySqlCommand(sql, scope.Connection);
            // The term is bound as a parameter and wrapped in % on both sides, so it matches
            // anywhere in the name.
            cmd.Parameters.AddWithValue("@t", "%" + term + "%");
            cmd.Parameters.AddWithValue("@hidden", _settings.ShowSystemDatabases ? "" : string.Join(",", SystemSchemas));
            using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is read. If the TABLES query returns no row, the loop goes on to
            // ROUTINES, and null means neither matched.
            if (await r.ReadAsync()) return (r.GetString(0), r.GetString(1));
        }
        return null;
    }

    // ── klawisze / interakcja z drzewem ──────────────────────────────────

    async void TreeKeyDown(object? sender, KeyEventArgs e)
    {
        var info = SelectedNodeInfo();
        // Shortcuts act only when the selected node carries NodeInfo.
        if (info == null) return;
        // F2 renames tables only. SuppressKeyPress keeps the handled key from being passed on to
        // the tree.
        if (e.KeyCode == Keys.F2 && info.Kind == NodeKind.Table) { e.SuppressKeyPress = true; await RenameTableAsync(info); return; }
        // Delete dispatches by node kind in DeleteSelectedNodeAsync; kinds without a drop action
        // do nothing.
        if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; await DeleteSelectedNodeAsync(); return; }
        // Alt+Enter opens the table designer; for other kinds PropertiesForSelectedAsync does
        // nothing.
        if (e.KeyCode == Keys.Enter && e.Alt) { e.SuppressKeyPress = true; await PropertiesForSelectedAsync(); return; }
    }

    void OnTreeSelectionChanged()
    {
        // Menu state and title are refreshed before the early return, so they also follow a node
        // that has no NodeInfo.
        RefreshContextualMenuState();
        var info = SelectedNodeInfo();
        UpdateTitle(_tree.SelectedNode?.Text);
        if (info == null) return;
        // _activeSchema follows every node with NodeInfo, server-level nodes included.
        _activeSchema = info.Schema;
        switch (info.Kind)
        {
            // Tables and views open in the data grid, while routines, triggers, events and
            // sequences open in the definition editor.
            case NodeKind.Table or NodeKind.View:
                _activeObject = info;
                SetMode(ViewMode.Data);
                break;
            case NodeKind.Procedure or NodeKind.Function or NodeKind.Trigger or NodeKind.Event or NodeKind.Sequence:
                _activeObject = info;
                SetMode(ViewMode.ObjectIde);
                break;
            // A database clears _activeObject and shows the object list, leaving _activeSchema as
            // the only selection state.
            case NodeKind.Db:
                _activeObject = null;
                SetMode(ViewMode.Objects);
                break;
            // Server sections also use Objects mode but, unlike a database, keep their node as
            // _activeObject.
            case NodeKind.Processes or NodeKind.Users or NodeKind.Variables or NodeKind.ServerStatus
                or NodeKind.Replication or NodeKind.Galera or NodeKind.Plugins or NodeKind.Engines:
                _activeObject = info;
                SetMode(ViewMode.Objects);
                break;
            // Other kinds, such as folder nodes, clear the active object and redraw the current
            // view, except in the SQL editor, whose content is left as it is.
            default:
                _activeObject = null;
                if (_mode != ViewMode.SqlEditor) RenderContent();
                break;
        }
    }

    async void TreeDoubleClick(object? sender, TreeNodeMouseClickEventArgs e)
    {
        // Double-click acts only on database nodes while connected, and does nothing while _busy
        // is set.
        if (e.Node.Tag is not NodeInfo info || info.Kind != NodeKind.Db || _conn == null) return;
        if (_busy) return;
        try
        {
            // ChangeDatabaseAsync sets the default schema for unqualified names on this
            // connection.
            await _conn.ChangeDatabaseAsync(info.Schema);
            _statusLabel.Text = $"Aktywna baza: {info.Schema} — {_provider!.EngineLabel} {_provider.Version.Raw}";
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    void TreeNodeClick(object? sender, TreeNodeMouseClickEventArgs e)
    {
        // Only right clicks open a menu. The clicked node is selected first, so menu actions and
        // later shortcuts refer to it.
        if (e.Button != MouseButtons.Right) return;
        _tree.SelectedNode = e.Node;
        var menu = BuildTreeContextMenu(e.Node);
        menu?.Show(_tree, e.Location);
    }

    ContextMenuStrip? BuildTreeContextMenu(TreeNode node)
    {
        // Without a connection no menu is built, and the caller's null check skips showing one.
        if (_conn == null) return null;
        var menu = new ContextMenuStrip();
        // A node without NodeInfo offers only creating a database and repopulating the whole tree.
        if (node.Tag is not NodeInfo info)
        {
            AddMenu(menu, "Nowa baza danych...", async () => await CreateDatabaseAsync());
            AddMenu(menu, "Odśwież", async () => await PopulateTreeAsync());
            UiLanguage.Apply(menu);
            return menu;
        }
        // Every item's action runs through RunUiActionAsync. This local helper adds to the top
        // level, while the static Add adds to submenus.
        void AddMenu(ContextMenuStrip m, string text, Func<Task> action)
        {
            var mi = new ToolStripMenuItem(text);
            mi.Click += async (_, _) => await RunUiActionAsync(action);
            m.Items.Add(mi);
        }
        switch (info.Kind)
        {
            case NodeKind.Db:
                AddMenu(menu, "Nowa tabela...", async () => await NewTableAsync(info.Schema));
                // This repeats the double-click activation, including the _busy check, with a
                // shorter status text.
                AddMenu(menu, "Aktywuj bazę", async () =>
                {
                    if (_busy) return;
                    await _conn.ChangeDatabaseAsync(info.Schema);
                    _statusLabel.Text = $"Aktywna baza: {info.Schema}";
                });
                menu.Items.Add(new ToolStripSeparator());
                AddMenu(menu, "Zrzut bazy do pliku SQL...", async () => await DumpDatabaseAsync(info.Schema));
                AddMenu(menu, "Wykonaj skrypt SQL z pliku...", async () => await RunSqlFileAsync(info.Schema));
                menu.Items.Add(new ToolStripSeparator());
                AddMenu(menu, "Usuń bazę danych...", async () => await DropDatabaseAsync(info.Schema));
                menu.Items.Add(new ToolStripSeparator());
                // ReloadFolder already returns a completed Task, so it is passed directly as the
                // action.
                AddMenu(menu, "Odśwież", () => ReloadFolder(node, info));
                break;
            case NodeKind.ProceduresFolder or NodeKind.FunctionsFolder or NodeKind.TriggersFolder or NodeKind.EventsFolder:
                AddMenu(menu, "Odśwież", () => ReloadFolder(node, info));
                break;
            case NodeKind.SequencesFolder:
                // After a sequence is created the folder is reloaded, so the new node appears.
                AddMenu(menu, "Nowa sekwencja...", async () => { await NewSequenceAsync(info.Schema); await ReloadFolder(node, info); });
                AddMenu(menu, "Odśwież", () => ReloadFolder(node, info));
                break;
            case NodeKind.Table:
                AddMenu(menu, "Otwórz (Dane)", () => { _activeObject = info; SetMode(ViewMode.Data); return Task.CompletedTask; });
                menu.Items.Add(new ToolStripSeparator());
                var imp = new ToolStripMenuItem("Import");
                Add(imp, "Dane CSV...", async () => await ImportCsvAsync(info));
                menu.Items.Add(imp);
                var exp = new ToolStripMenuItem("Eksport");
                Add(exp, "Do CSV...", async () => await ExportTableAsync(info, true));
                Add(exp, "Do SQL (INSERT)...", async () => await ExportTableAsync(info, false));
                menu.Items.Add(exp);
                AddMenu(menu, "Kopiuj nazwę", () => { Clipboard.SetText(info.Schema + "." + info.Name); return Task.CompletedTask; });
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(new ToolStripSeparator());
                var idx = new ToolStripMenuItem("Indeksy");
                Add(idx, "Nowy indeks...", AddIndexAsync);
                Add(idx, "Usuń indeks...", DropIndexAsync);
                menu.Items.Add(idx);
                var fk = new ToolStripMenuItem("Klucze obce");
                Add(fk, "Nowy klucz obcy...", AddForeignKeyAsync);
                Add(fk, "Usuń klucz obcy...", DropForeignKeyAsync);
                menu.Items.Add(fk);
                var maint = new ToolStripMenuItem("Konserwacja");
                // The maintenance submenu is built from SchemaOps.MaintenanceKinds: one item per
                // caption, each passing its keyword to MaintenanceAsync.
                foreach (var (caption, keyword) in SchemaOps.MaintenanceKinds)
                    Add(maint, caption, async () => await MaintenanceAsync(keyword, info));
                menu.Items.Add(maint);
                AddMenu(menu, "Duplikuj tabelę...", async () => await DuplicateTableAsync(info));
                menu.Items.Add(new ToolStripSeparator());
                AddMenu(menu, "Opróżnij (TRUNCATE)...", async () => await TruncateTableAsync(info));
                // The string tells DropObjectAsync which object type keyword to use; the other
                // kinds below pass their own.
                AddMenu(menu, "Usuń", async () => await DropObjectAsync(info, "TABLE"));
                menu.Items.Add(new ToolStripSeparator());
                AddMenu(menu, "Zmień nazwę", async () => await RenameTableAsync(info));
                AddMenu(menu, "Właściwości...", async () => await DesignExistingTableAsync(info));
                break;
            case NodeKind.View:
                AddMenu(menu, "Otwórz (Dane)", () => { _activeObject = info; SetMode(ViewMode.Data); return Task.CompletedTask; });
                AddMenu(menu, "Pokaż definicję (Objekt IDE)", () => { _activeObject = info; SetMode(ViewMode.ObjectIde); return Task.CompletedTask; });
                AddMenu(menu, "Kopiuj nazwę", () => { Clipboard.SetText(info.Schema + "." + info.Name); return Task.CompletedTask; });
                menu.Items.Add(new ToolStripSeparator());
                AddMenu(menu, "Usuń", async () => await DropObjectAsync(info, "VIEW"));
                break;
            case NodeKind.Procedure:
                AddMenu(menu, "Pokaż definicję (Objekt IDE)", () => { _activeObject = info; SetMode(ViewMode.ObjectIde); return Task.CompletedTask; });
                AddMenu(menu, "Usuń", async () => await DropObjectAsync(info, "PROCEDURE"));
                break;
            case NodeKind.Function:
                AddMenu(menu, "Pokaż definicję (Objekt IDE)", () => { _activeObject = info; SetMode(ViewMode.ObjectIde); return Task.CompletedTask; });
                AddMenu(menu, "Usuń", async () => await DropObjectAsync(info, "FUNCTION"));
                break;
            case NodeKind.Trigger:
                AddMenu(menu, "Pokaż definicję (Objekt IDE)", () => { _activeObject = info; SetMode(ViewMode.ObjectIde); return Task.CompletedTask; });
                AddMenu(menu, "Usuń", async () => await DropObjectAsync(info, "TRIGGER"));
                break;
            case NodeKind.Event:
                AddMenu(menu, "Pokaż definicję (Objekt IDE)", () => { _activeObject = info; SetMode(ViewMode.ObjectIde); return Task.CompletedTask; });
                AddMenu(menu, "Usuń", async () => await DropObjectAsync(info, "EVENT"));
                break;
            case NodeKind.Sequence:
                AddMenu(menu, "Pokaż definicję (Objekt IDE)", () => { _activeObject = info; SetMode(ViewMode.ObjectIde); return Task.CompletedTask; });
                AddMenu(menu, "Usuń", async () => await DropObjectAsync(info, "SEQUENCE"));
                break;
            case NodeKind.Processes:
                AddMenu(menu, "Pokaż połączenia", () => { _activeObject = info; SetMode(ViewMode.Objects); return Task.CompletedTask; });
                // Refresh differs from Show only by calling RenderContent after SetMode.
                AddMenu(menu, "Odśwież", () => { _activeObject = info; SetMode(ViewMode.Objects); RenderContent(); return Task.CompletedTask; });
                break;
            case NodeKind.Users:
                AddMenu(menu, "Pokaż użytkowników", () => { _activeObject = info; SetMode(ViewMode.Objects); return Task.CompletedTask; });
                AddMenu(menu, "Dodaj użytkownika...", async () => await AddUserAsync());
                menu.Items.Add(new ToolStripSeparator());
                AddMenu(menu, "Uprawnienia (widok pełny)...", async () => await OpenUsersFormAsync());
                AddMenu(menu, "Odśwież", () => { _activeObject = info; SetMode(ViewMode.Objects); RenderContent(); return Task.CompletedTask; });
                break;
            case NodeKind.Variables:
                AddMenu(menu, "Pokaż zmienne", () => { _activeObject = info; SetMode(ViewMode.Objects); return Task.CompletedTask; });
                AddMenu(menu, "Odśwież", () => { _activeObject = info; SetMode(ViewMode.Objects); RenderContent(); return Task.CompletedTask; });
                break;
            case NodeKind.ServerStatus or NodeKind.Replication or NodeKind.Galera or NodeKind.Plugins or NodeKind.Engines:
                AddMenu(menu, "Pokaż", () => { _activeObject = info; SetMode(ViewMode.Objects); return Task.CompletedTask; });
                AddMenu(menu, "Odśwież", () => { _activeObject = info; SetMode(ViewMode.Objects); RenderContent(); return Task.CompletedTask; });
                break;
        }
        // UiLanguage.Apply runs once every item and submenu has been added, so all captions go
        // through it.
        UiLanguage.Apply(menu);
        return menu;
    }

    /// <summary>
    /// Adds a submenu item whose click, like AddMenu's, runs the action through RunUiActionAsync.
    /// </summary>
    static void Add(ToolStripMenuItem parent, string text, Func<Task> action)
    {
        var mi = new ToolStripMenuItem(text);
        mi.Click += async (_, _) => await RunUiActionAsync(action);
        parent.DropDownItems.Add(mi);
    }

    Task ReloadFolder(TreeNode node, NodeInfo info)
    {
        // Clearing Loaded and putting back an untagged "..." child resets the node to its unloaded
        // state. Collapsing and expanding it again opens it afresh.
        info.Loaded = false; node.Nodes.Clear(); node.Nodes.Add(new TreeNode("..."));
        node.Collapse(); node.Expand();
        return Task.CompletedTask;
    }

    async Task DeleteSelectedNodeAsync()
    {
        // Uses the same kind-to-keyword mapping as the context menu; databases go to
        // DropDatabaseAsync instead.
        var info = SelectedNodeInfo();
        if (info == null) return;
        switch (info.Kind)
        {
            case NodeKind.Db: await DropDatabaseAsync(info.Schema); break;
            case NodeKind.Table: await DropObjectAsync(info, "TABLE"); break;
            case NodeKind.View: await DropObjectAsync(info, "VIEW"); break;
            case NodeKind.Procedure: await DropObjectAsync(info, "PROCEDURE"); break;
            case NodeKind.Function: await DropObjectAsync(info, "FUNCTION"); break;
            case NodeKind.Trigger: await DropObjectAsync(info, "TRIGGER"); break;
            case NodeKind.Event: await DropObjectAsync(info, "EVENT"); break;
            case NodeKind.Sequence: await DropObjectAsync(info, "SEQUENCE"); break;
        }
    }

    async Task PropertiesForSelectedAsync()
    {
        var info = SelectedNodeInfo();
        // The table designer serves as the properties dialog and applies only to tables.
        if (info != null && info.Kind == NodeKind.Table) await DesignExistingTableAsync(info);
    }

    // ── zmiana nazwy / opróżnianie zaznaczonej tabeli ────────────────────

    async Task RenameSelectedAsync()
    {
        var info = SelectedNodeInfo();
        // Renaming and truncating act only on a selected table node; anything else is ignored.
        if (info != null && info.Kind == NodeKind.Table) await RenameTableAsync(info);
    }

    async Task TruncateSelectedAsync()
    {
        var info = SelectedNodeInfo();
        if (info != null && info.Kind == NodeKind.Table) await TruncateTableAsync(info);
    }

    /// <summary>
    /// Aktywny wgląd danych: widok tabeli w panelu treści, gdy okno jest w trybie danych.
    /// </summary>
    TableDataView? ActiveDataView() =>
        _mode == ViewMode.Data && _contentHost.Controls.Count > 0
            ? _contentHost.Controls[0] as TableDataView : null;

    System.Data.DataTable? ActiveDataTable()
    {
        // Returns the DataTable behind the grid that is visible in the current mode, or null when
        // the mode has no grid or the DataSource is not a DataTable.
        switch (_mode)
        {
            case ViewMode.Data:
                return ActiveDataView()?.Data;
            case ViewMode.Objects:
                // In Objects mode the first DataGridView found depth-first under the content panel
                // is used.
                return FindDescendant<DataGridView>(_contentHost)?.DataSource as System.Data.DataTable;
            case ViewMode.SqlEditor:
                // zakładka wyników zapytania — DataGridView z DataTable
                var sel = _resultsTabs.SelectedTab;
                if (sel == null) return null;
                return FindDescendant<DataGridView>(sel)?.DataSource as System.Data.DataTable;
            default:
                return null;
        }
    }

    /// <summary>
    /// Searches depth-first in pre-order: each child is tested, then its subtree, before the next
    /// sibling. The root itself is never tested, and null means no match.
    /// </summary>
    static T? FindDescendant<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) return t;
            var found = FindDescendant<T>(c);
            if (found != null) return found;
        }
        return null;
    }

    void CloseActiveResultTab()
    {
        // Only the selected tab is removed; with no tabs open nothing happens.
        var sel = _resultsTabs.SelectedTab;
        if (sel != null) _resultsTabs.TabPages.Remove(sel);
    }

    void ResultsTabsMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        // Each tab header is hit-tested with GetTabRect, so the menu belongs to the tab under the
        // pointer, which need not be the selected one.
        for (var i = 0; i < _resultsTabs.TabPages.Count; i++)
        {
            var rect = _resultsTabs.GetTabRect(i);
            if (!rect.Contains(e.Location)) continue;
            var page = _resultsTabs.TabPages[i];
            var menu = new ContextMenuStrip();
            var closeItem = new ToolStripMenuItem("Zamknij kartę");
            // The captured page is closed even if the selection changes before the click; closing
            // all empties the tab collection.
            closeItem.Click += (_, _) => _resultsTabs.TabPages.Remove(page);
            var closeAll = new ToolStripMenuItem("Zamknij wszystkie karty");
            closeAll.Click += (_, _) => _resultsTabs.TabPages.Clear();
            menu.Items.Add(closeItem);
            menu.Items.Add(closeAll);
            menu.Show(_resultsTabs, e.Location);
            return;
        }
    }
}
