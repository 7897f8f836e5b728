/*
 * Builds the main window's workspace: SetMode records the chosen view, ticks the matching toolbar
 * button and calls RenderContent, which swaps in a single panel for that view. The objects, users
 * and server panels are built fresh on every render; each starts its own fire-and-forget load
 * through OpenScopeAsync and reports through Status or ShowError. Data panels are cached per
 * schema and object, so they keep their state across renders. Grid and list actions go through
 * RunUiActionAsync, and the privilege-table check and repair send their reports to result tabs in
 * the SQL editor view.
 */
using System.Data;
using System.Runtime.InteropServices;
using MySQLFront.Database;
using MySqlConnector;

namespace MySQLFront;

/// <summary>
/// Główne okno MySQLFront. Pełni rolę powłoki: menu, pasek narzędzi,
/// zakładki (<see cref="ViewMode"/>), drzewo obiektów i pasek stanu.
/// </summary>
public sealed partial class MainForm : LocalizedForm
{
    /// <summary>
    /// Builds a menu item with an optional shortcut; a null shortcut leaves ShortcutKeys at its
    /// default of none.
    /// </summary>
    private static ToolStripMenuItem MenuItem(string text, Keys? shortcut, EventHandler onClick)
    {
        var item = new ToolStripMenuItem(text);
        if (shortcut is not null) item.ShortcutKeys = shortcut.Value;
        item.Click += onClick;
        return item;
    }

    /// <summary>
    /// Creates a toolbar button that switches the workspace to the given mode; the SetMode call
    /// also updates the checked state of every mode button.
    /// </summary>
    private ToolStripButton MakeModeButton(Image icon, string text, string tooltip, ViewMode mode)
    {
        var button = new ToolStripButton
        {
            Image = icon,
            Text = text,
            ToolTipText = tooltip,
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            TextImageRelation = TextImageRelation.ImageBeforeText,
            Overflow = ToolStripItemOverflow.Never,
        };
        button.Click += (_, _) => SetMode(mode);
        return button;
    }

    private void SetMode(ViewMode mode)
    {
        // _mode must be set before RenderContent, because RenderContent picks its panel by
        // switching on this field.
        _mode = mode;
        _modeObjects.Checked = mode == ViewMode.Objects;
        _modeData.Checked = mode == ViewMode.Data;
        _modeIde.Checked = mode == ViewMode.ObjectIde;
        _modeSql.Checked = mode == ViewMode.SqlEditor;
        // The content is rebuilt before the contextual menus are refreshed, so the menu state is
        // computed for the panel that is now shown.
        RenderContent();
        RefreshContextualMenuState();
    }

    private void RenderContent()
    {
        // Only one panel is hosted at a time. The editor panel and the cached data views are
        // re-added later, so this clears the host rather than keeping old panels hidden. A focused
        // control in it hands the focus to the host first: Mono would send the keys on to it.
        if (_contentHost.ContainsFocus) _contentHost.Focus();
        _contentHost.Controls.Clear();
        // In Objects mode, server-level tree nodes map to their own panels, and any other node (or
        // none) falls back to the schema's object list.
        Control panel = _mode switch
        {
            ViewMode.SqlEditor => _sqlEditorPanel,
            ViewMode.Objects => _activeObject?.Kind switch
            {
                NodeKind.Processes => BuildSystemPanel(NodeKind.Processes),
                NodeKind.Users => BuildUsersPanel(),
                NodeKind.Variables => BuildSystemPanel(NodeKind.Variables),
                NodeKind.ServerStatus => BuildSystemPanel(NodeKind.ServerStatus),
                NodeKind.Replication => BuildSystemPanel(NodeKind.Replication),
                NodeKind.Galera => BuildSystemPanel(NodeKind.Galera),
                NodeKind.Plugins => BuildSystemPanel(NodeKind.Plugins),
                NodeKind.Engines => BuildSystemPanel(NodeKind.Engines),
                _ => BuildObjectsPanel(),
            },
            ViewMode.Data => BuildDataPanel(),
            ViewMode.ObjectIde => BuildIdePanel(),
            _ => Placeholder(""),
        };
        _contentHost.Controls.Add(panel);
        // Runs for every render, because the objects, users and system panels are new controls
        // each time.
        UiLanguage.Apply(panel);
    }

    /// <summary>Jednostka rozmiaru (B/KB/...).</summary>
    private static string FormatSize(long bytes)
    {
        // Zero and negative sizes produce an empty cell rather than "0 B".
        if (bytes <= 0) return "";
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        // Divides by 1024 until the value drops below 1024 or the largest unit is reached. For
        // example, 1536 becomes 1.5 at index 1 (KB), and 150000 becomes about 146.5 KB.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        // Bytes and values of 100 or more get no decimals. So 512 gives "512 B", 150000 gives "146
        // KB" and 1536 gives "1.5 KB", with the decimal separator taken from the current culture.
        return v >= 100 || i == 0 ? $"{v:0} {units[i]}" : $"{v:0.0} {units[i]}";
    }

    private static Control Placeholder(string text) =>
        new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = SystemColors.GrayText,
        };

    /// <summary>
    /// Lista obiektów bazy (zakładka „Objekty"): Nazwa/Zbiór znaków/Silnik/.../
    /// Data aktualizacji per typ obiektu.
    /// </summary>
    private Control BuildObjectsPanel()
    {
        // The schema of the selected tree node takes priority, and the active schema is the
        // fallback when no node is selected.
        string? schema = _activeObject?.Schema ?? _activeSchema;
        if (string.IsNullOrEmpty(schema) || _provider is null)
            return Placeholder("Wybierz bazę danych w drzewie, aby zobaczyć listę obiektów.");

        var host = new Panel { Dock = DockStyle.Fill };
        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
            ForeColor = Color.FromArgb(37, 99, 235),
            Text = "Baza: " + schema,
        };
        var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        var btnRefresh = new ToolStripButton("Odśwież") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        toolbar.Items.Add(btnRefresh);
        DataGridView grid = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = SystemColors.Window,
            Tag = schema,
        };
        // Docking works from the last added control, so the toolbar goes to the top, the header
        // sits under it and the grid fills what is left. Changing the order of these Add calls
        // changes the layout.
        host.Controls.Add(grid);
        host.Controls.Add(header);
        host.Controls.Add(toolbar);

        // Catches every exception, so the fire-and-forget calls to this function never leave a
        // faulted task unobserved.
        async Task LoadAsync()
        {
            try
            {
                using var scope = await OpenScopeAsync();
                header.Text = "Baza: " + schema;
                // Sizes come as a lookup keyed by table name. A table missing from the lookup gets
                // blank size cells instead of failing.
                var sizes = await scope.Provider.GetSchemaTableSizesAsync(schema);
                var rows = await scope.Provider.GetTableListAsync(schema);
                // Columns are added without a type, so they hold text. Numbers and dates are
                // pre-formatted before the rows are added.
                var dt = new DataTable();
                dt.Columns.Add("Nazwa");
                dt.Columns.Add("Zbiór znaków");
                dt.Columns.Add("Silnik");
                dt.Columns.Add("Wierszy");
                dt.Columns.Add("Rozmiar wiersza");
                dt.Columns.Add("Rozmiar danych");
                dt.Columns.Add("Rozmiar indeksów");
                dt.Columns.Add("Wolne");
                dt.Columns.Add("Utworzona");
                dt.Columns.Add("Auto incrementacja");
                dt.Columns.Add("Ostatnia aktualizacja");
                dt.Columns.Add("Ostatnie sprawdzenie");
                dt.Columns.Add("Klasyfikacja");
                dt.Columns.Add("Komentarz");
                foreach (var r in rows)
                {
                    // TryGetValue leaves size null when there is no entry, and every size cell
                    // below checks for that null.
                    sizes.TryGetValue(r.Name, out var size);
                    dt.Rows.Add(r.Name,
                        r.TableType == "VIEW" ? "" : r.Collation,
                        r.TableType == "VIEW" ? "" : r.Engine,
                        r.Rows is { } rc ? rc.ToString("N0") : "",
                        size is not null && r.Rows is > 0 ? FormatSize(size.DataLength / r.Rows.Value) : "",
                        size is null ? "" : FormatSize(size.DataLength),
                        size is null ? "" : FormatSize(size.IndexLength),
                        size is null ? "" : FormatSize(size.FreeBytes),
                        r.CreateTime?.ToLocalTime().ToString(),
                        r.AutoIncrement is > 0 ? r.AutoIncrement.Value.ToString("N0") : "",
                        r.TableModified?.ToLocalTime().ToString(),
                        r.TableChecked?.ToLocalTime().ToString(),
                        r.TableType,
                        r.Comment);
                }
                grid.ClearSelection();
                // Clearing DataSource first makes the grid drop the previous columns and rebuild
                // them from the new table.
                grid.DataSource = null;
                grid.DataSource = dt;
                // The name column takes the first position, and a FillWeight of 160 against the
                // default 100 makes it wider than the other fill columns.
                grid.Columns[0].FillWeight = 160;
                Status($"Baza {schema}: {dt.Rows.Count} obiektów.");
            }
            catch (Exception e)
            {
                ShowError(e.Message);
            }
        }

        var menu = new ContextMenuStrip();
        AddItem(menu, "Otwórz (Dane)", () =>
        {
            // When SelectedObjectInGrid finds nothing, a table node is built from the "Nazwa"
            // cell, so views picked this way are still opened as tables.
            OpenDataTab(SelectedObjectInGrid(grid) ??
                new NodeInfo { Kind = NodeKind.Table, Schema = schema, Name = ObjectGridValue(grid, "Nazwa") });
            return Task.CompletedTask;
        });
        AddItem(menu, "Pokaż definicję (Objekt IDE)", () =>
        {
            OpenIdeTab(SelectedObjectInGrid(grid) ??
                new NodeInfo { Kind = NodeKind.Table, Schema = schema, Name = ObjectGridValue(grid, "Nazwa") });
            return Task.CompletedTask;
        });
        menu.Items.Add(new ToolStripSeparator());
        // LoadAsync is passed as the completion callback, so the list is reloaded after an import.
        AddItem(menu, "Import danych CSV...", () => ImportCsvAsync(SelectedObjectInGrid(grid), () => LoadAsync()));
        AddItem(menu, "Eksport do CSV...", () =>
        {
            // Both exports act only when SelectedTableInGrid returns a table; otherwise the menu
            // item does nothing.
            NodeInfo? n = SelectedTableInGrid(grid, schema);
            return n is null ? Task.CompletedTask : ExportTableAsync(n, true);
        });
        AddItem(menu, "Eksport do SQL (INSERT)...", () =>
        {
            NodeInfo? n = SelectedTableInGrid(grid, schema);
            return n is null ? Task.CompletedTask : ExportTableAsync(n, false);
        });
        AddItem(menu, "Kopiuj nazwę", () =>
        {
            // Falls back to the schema plus the grid's name cell when no object node can be
            // resolved from the selection.
            string text = SelectedObjectInGrid(grid)?.FullName ?? schema + "." + ObjectGridValue(grid, "Nazwa");
            TryClipboardSetText(() => Clipboard.SetText(text));
            return Task.CompletedTask;
        }, Keys.Control | Keys.C);
        menu.Items.Add(new ToolStripSeparator());
        AddItem(menu, "Nowa tabela...", () => NewTableAsync(schema));
        // These actions act on the selected row; the table-only ones say so for a view, and a
        // view is dropped with DROP VIEW.
        AddItem(menu, "Duplikuj tabelę...", () => SelectedTableInGrid(grid, schema) is { } t ? DuplicateTableAsync(t) : Task.CompletedTask);
        AddItem(menu, "Usuń", () => SelectedObjectInGrid(grid) is { } o
            ? DropObjectAsync(o, o.Kind == NodeKind.View ? "VIEW" : o.Kind == NodeKind.Sequence ? "SEQUENCE" : "TABLE")
            : Task.CompletedTask, Keys.Delete);
        AddItem(menu, "Opróżnij (TRUNCATE)...", () =>
            SelectedTableInGrid(grid, schema) is { } t ? TruncateTableAsync(t) : Task.CompletedTask);
        menu.Items.Add(new ToolStripSeparator());
        AddItem(menu, "Zmień nazwę", () => SelectedObjectInGrid(grid) is { } o ? RenameTableAsync(o) : Task.CompletedTask, Keys.F2);
        AddItem(menu, "Właściwości...", () => SelectedTableInGrid(grid, schema) is { } t ? DesignExistingTableAsync(t) : Task.CompletedTask, Keys.Control | Keys.Enter);
        grid.ContextMenuStrip = menu;
        // Any mouse button pressed on a data row makes that row the only selected one, so a
        // right click picks the row the menu acts on. Presses on the header, where RowIndex is
        // -1, leave the selection as it is.
        grid.CellMouseDown += (_, e) =>
        {
            if (e.RowIndex >= 0) { grid.ClearSelection(); grid.Rows[e.RowIndex].Selected = true; }
        };
        btnRefresh.Click += async (_, _) => await LoadAsync();
        grid.CellDoubleClick += async (_, _) => await RunUiActionAsync(() =>
        {
            OpenDataTab(SelectedObjectInGrid(grid) ??
                new NodeInfo { Kind = NodeKind.Table, Schema = schema, Name = ObjectGridValue(grid, "Nazwa") });
            return Task.CompletedTask;
        });
        // The panel is returned right away, and the grid fills in when the load finishes.
        _ = LoadAsync();
        return host;
    }

    /// <summary>
    /// Obiekt z zaznaczonego wiersza listy obiektów (baza w Tag siatki); rodzaj wynika z kolumny
    /// „Klasyfikacja”. Null, gdy nic nie jest zaznaczone.
    /// </summary>
    private static NodeInfo? SelectedObjectInGrid(DataGridView grid)
    {
        if (grid.SelectedRows.Count == 0) return null;
        DataGridViewRow row = grid.SelectedRows[0];
        NodeKind kind = row.Cells["Klasyfikacja"].Value?.ToString() switch
        {
            "VIEW" or "SYSTEM VIEW" => NodeKind.View,
            "SEQUENCE" => NodeKind.Sequence,
            _ => NodeKind.Table,
        };
        return new NodeInfo { Kind = kind, Schema = (string)grid.Tag, Name = row.Cells["Nazwa"].Value?.ToString() ?? "" };
    }

    /// <summary>Zaznaczona tabela; dla widoku lub sekwencji mówi, że operacja dotyczy tabel.</summary>
    private NodeInfo? SelectedTableInGrid(DataGridView grid, string schema)
    {
        NodeInfo? n = SelectedObjectInGrid(grid);
        if (n is null || n.Kind == NodeKind.Table) return n;
        UiMessageBox.Show(this, $"Obiekt {schema}.{n.Name} nie jest tabelą.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    private static string? ObjectGridValue(DataGridView grid, string column) => grid.CurrentRow?.Cells[column].Value?.ToString();

    private static string? GridValue(DataGridView grid, int row, string column) => grid.Rows[row].Cells[column].Value?.ToString();

    private void OpenDataTab(NodeInfo info)
    {
        _activeObject = info;
        SetMode(ViewMode.Data);
    }

    private void OpenIdeTab(NodeInfo info)
    {
        _activeObject = info;
        SetMode(ViewMode.ObjectIde);
    }

    /// <summary>Schowek bywa zajęty przez inny program; błąd trafia wtedy na pasek stanu.</summary>
    private void TryClipboardSetText(Action set)
    {
        try { set(); }
        catch (ExternalException e) { Status(e.Message); }
    }

    private void Status(string text) => _statusLabel.Text = text;

    private static string ReplicationThreadText(string? state, string? running) =>
        string.IsNullOrEmpty(state) ? running ?? "" : $"{running} ({state})";

    private static string ReplicationSource(Dictionary<string, string?> values) =>
        values.GetValueOrDefault("Source_Host") ?? values.GetValueOrDefault("Master_Host") ?? "(replikacja)";

    /// <summary>
    /// Lista użytkowników i ról serwera (zakładka „Objekty", gałąź „Użytkownicy"):
    /// kolumny Konto/Rodzaj/Limit zapytań/Jednoczesnych połączeń. Dwuklik otwiera
    /// okno właściwości konta, menu kontekstowe oferuje Dodaj/Usuń/Właściwości.
    /// </summary>
    private Control BuildUsersPanel()
    {
        var host = new Panel { Dock = DockStyle.Fill };
        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
            ForeColor = Color.FromArgb(37, 99, 235),
            Text = "Użytkownik",
        };
        // The icon images are registered under IconUsers and IconRole, and the same values pick
        // each list item's icon in LoadAsync.
        var imageList = new ImageList
        {
            ImageSize = new Size(16, 16),
            ColorDepth = ColorDepth.Depth32Bit,
        };
        imageList.Images.Add(IconUsers, Icons.TreeUsers());
        imageList.Images.Add(IconRole, Icons.TreeRole());
        var list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            SmallImageList = imageList,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BorderStyle = BorderStyle.None,
        };
        list.Columns.Add("Konto", 220);
        list.Columns.Add("Rodzaj", 90);
        list.Columns.Add("Limit zapytań/h", 110);
        list.Columns.Add("Jednoczesnych połączeń", 150);
        // Holds the accounts in the same order as the list items, so a selected index can be used
        // directly as an index into this list. LoadAsync and the panel state refill this one list.
        var accounts = new List<UserAccount>();
        _usersPanel = new UsersPanelState { owner = this, list = list, header = header, accounts = accounts };

        var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        ToolStripButton btnAdd = new("Dodaj użytkownika...") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        btnAdd.Click += async (_, _) => await RunUiActionAsync(AddUserAsync);
        ToolStripButton btnEdit = new("Właściwości...") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        // Properties, Delete, Enter and double-click all act only when exactly one item is
        // selected. No selection or several selected items do nothing.
        btnEdit.Click += async (_, _) => await RunUiActionAsync(() =>
            list.SelectedIndices.Count == 1
                ? EditUserAsync(accounts[list.SelectedIndices[0]])
                : Task.CompletedTask);
        ToolStripButton btnDelete = new("Usuń") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        btnDelete.Click += async (_, _) => await RunUiActionAsync(() =>
            list.SelectedIndices.Count == 1
                ? DropUserAsync(accounts[list.SelectedIndices[0]])
                : Task.CompletedTask);
        ToolStripButton btnRefresh = new("Odśwież") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        ToolStripButton btnPrivileges = new("Uprawnienia (widok pełny)...") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        btnRefresh.Click += async (_, _) => await LoadAsync();
        btnPrivileges.Click += async (_, _) => await RunUiActionAsync(async () =>
        {
            if (list.SelectedIndices.Count != 1) return;
            UserAccount ac = accounts[list.SelectedIndices[0]];
            // Roles open the role manager instead of the per-user privileges form.
            if (ac.IsRole)
            {
                ManageRolesAsync("ROLE_ADMIN");
                return;
            }
            // Uses the form's _provider instead of a scope. The ROLE_ADMIN check decides the last
            // flag passed to PrivilegesForm.
            var active = await _provider!.GetActiveRolesAsync();
            // The user object carries the account's query and connection limits, and
            // GetUserPrivilegesAsync then fills in its privileges before the form loads.
            var user = new MySqlUser(ac.User, ac.Host)
            { PasswordExpired = true, MaxQuestions = ac.MaxQueriesPerHour, MaxUserConnections = ac.MaxUserConnections };
            await _provider.GetUserPrivilegesAsync(user);
            using var form = new PrivilegesForm(user, true, active.Contains("ROLE_ADMIN"));
            await form.LoadAsync();
            if (form.ShowDialog(this) == DialogResult.OK)
                Status("Zapisano uprawnienia serwerowe konta " + ac.Display + ".");
        });
        ToolStripButton btnRepair = new("Napraw tabele uprawnień...") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        btnRepair.Click += async (_, _) => await RunUiActionAsync(RepairPrivilegeTablesAsync);
        toolbar.Items.AddRange(new ToolStripItem[]
        {
            btnAdd, btnEdit, btnDelete, new ToolStripSeparator(), btnRefresh, btnPrivileges, btnRepair,
        });

        var menu = new ContextMenuStrip();
        AddItem(menu, "Dodaj użytkownika...", AddUserAsync);
        menu.Items.Add(new ToolStripSeparator());
        AddItem(menu, "Usuń", () => list.SelectedIndices.Count == 1
            ? DropUserAsync(accounts[list.SelectedIndices[0]])
            : Task.CompletedTask, Keys.Delete);
        AddItem(menu, "Właściwości...", () => list.SelectedIndices.Count == 1
            ? EditUserAsync(accounts[list.SelectedIndices[0]])
            : Task.CompletedTask, Keys.Control | Keys.Enter);
        list.ContextMenuStrip = menu;
        list.MouseUp += (_, e) =>
        {
            // A left click on empty space clears the selection, so the single-selection actions
            // stop targeting the last clicked account.
            if (e.Button == MouseButtons.Left && list.HitTest(e.Location).Item is null)
                list.SelectedItems.Clear();
        };
        void OpenSelected()
        {
            if (list.SelectedIndices.Count == 1)
                _ = RunUiActionAsync(() => EditUserAsync(accounts[list.SelectedIndices[0]]));
        }
        list.DoubleClick += (_, _) => OpenSelected();
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) OpenSelected();
        };
        // Same docking order as the objects panel: the list fills, with the header and toolbar
        // docked above it.
        host.Controls.Add(list);
        host.Controls.Add(header);
        host.Controls.Add(toolbar);

        async Task LoadAsync()
        {
            try
            {
                using var scope = await OpenScopeAsync();
                header.Text = "Użytkownik";
                var data = await scope.Provider.GetUserAccountsAsync();
                // The list is rebuilt from scratch with one item per account, in order, which
                // keeps the index mapping to accounts valid.
                accounts.Clear();
                accounts.AddRange(data.Users);
                list.Items.Clear();
                foreach (var ac in accounts)
                {
                    if (ac.IsRole)
                    {
                        // Roles show only the bare name, and their limit columns stay empty
                        // because limits apply only to user accounts.
                        var item = new ListViewItem(ac.User, IconRole) { Tag = ac };
                        item.SubItems.Add("rola");
                        item.SubItems.Add("");
                        item.SubItems.Add("");
                        list.Items.Add(item);
                    }
                    else
                    {
                        // Users show the full account name and both limits, formatted as plain
                        // numbers.
                        var item = new ListViewItem(ac.Display, IconUsers) { Tag = ac };
                        item.SubItems.Add("użytkownik");
                        item.SubItems.Add(ac.MaxQueriesPerHour.ToString());
                        item.SubItems.Add(ac.MaxUserConnections.ToString());
                        list.Items.Add(item);
                    }
                }
                // The full privileges button is hidden when the account data comes from a
                // read-only source.
                btnPrivileges.Visible = !data.ReadOnlySource;
                Status($"Użytkownicy: {list.Items.Count} kont.");
            }
            catch (Exception e)
            {
                // On failure the view shows an empty list with the privileges button hidden, and
                // the error goes to the status bar instead of a dialog.
                header.Text = "Użytkownik";
                list.Items.Clear();
                btnPrivileges.Visible = false;
                Status(e.Message);
            }
        }
        _ = LoadAsync();
        return host;
    }

    /// <summary>
    /// Sprawdza (CHECK TABLE) i naprawia (REPAIR TABLE) tabele uprawnień mysql.
    /// Sprawdzenie jest zawsze bezpieczne (tylko odczyt); po potwierdzeniu
    /// uszkodzone tabele są przebudowywane poleceniem REPAIR TABLE — z wynikiem
    /// w panelu Wyników.
    /// </summary>
    private async Task RepairPrivilegeTablesAsync()
    {
        // Each table is checked on its own, so a table that cannot be checked does not stop the
        // others.
        string[] tables = { "user", "global_priv", "db", "tables_priv", "columns_priv", "procs_priv", "proxies_priv", "roles_mapping" };
        try
        {
            using var scope = await OpenScopeAsync();
            var broken = new List<string>();
            var report = new DataTable();
            report.Columns.Add("Tabela");
            report.Columns.Add("Wynik sprawdzenia");
            foreach (string t in tables)
            {
                try
                {
                    // Table names are escaped with Sql.EscapeId even though they come from the
                    // fixed list above.
                    using var cmd = new MySqlCommand("CHECK TABLE mysql." + Sql.EscapeId(t), scope.Connection);
                    using var r = await cmd.ExecuteReaderAsync();
                    var messages = new List<string>();
                    while (await r.ReadAsync())
                    {
                        // CHECK TABLE returns Table, Op, Msg_type and Msg_text columns, so indexes
                        // 2 and 3 are the message type and text. Missing columns read as empty
                        // strings.
                        string msgType = r.FieldCount > 2 ? Convert.ToString(r.GetValue(2)) ?? "" : "";
                        string msgText = r.FieldCount > 3 ? Convert.ToString(r.GetValue(3)) ?? "" : "";
                        // Only rows other than a plain "status: OK" are reported. A table with no
                        // such rows is shown as "OK".
                        if (!string.Equals(msgType, "status", StringComparison.OrdinalIgnoreCase) || msgText != "OK")
                            messages.Add(msgType + ": " + msgText);
                        // Any error row marks the table as broken. A table with several error rows
                        // is added more than once, which is why the list is de-duplicated later.
                        if (string.Equals(msgType, "error", StringComparison.OrdinalIgnoreCase)) broken.Add(t);
                    }
                    report.Rows.Add(t, messages.Count == 0 ? "OK" : string.Join(" | ", messages));
                }
                catch (MySqlException e)
                {
                    // A server error while checking one table is recorded in the report, and the
                    // loop moves on to the next table.
                    report.Rows.Add(t, "nie udało się sprawdzić: " + e.Message);
                }
            }
            // Switching to the SQL editor and clearing the query tabs makes the check report the
            // only result shown.
            SetMode(ViewMode.SqlEditor);
            ClearQueryTabs();
            AddResultTab("Tabele uprawnień — sprawdzenie", report);
            // Removes the duplicates left by tables that reported several error rows.
            broken = broken.Distinct().ToList();
            if (broken.Count == 0)
            {
                _statusLabel.Text = "Tabele uprawnień są w porządku.";
                UiMessageBox.Show(this, "Sprawdzenie nie wykazało uszkodzeń tabel uprawnień.",
                    "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Repair runs only when the user answers Yes. Any other answer ends here, and only the
            // check report is shown.
            if (UiMessageBox.Show(this,
                    "Uszkodzone tabele uprawnień:\n\n  mysql." + string.Join("\n  mysql.", broken) +
                    "\n\nWykonać na nich REPAIR TABLE? Operacja przebudowuje pliki tabel —\n" +
                    "przed nią warto mieć kopię katalogu danych serwera.",
                    "MySQLFront", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            var repairReport = new DataTable();
            repairReport.Columns.Add("Tabela");
            repairReport.Columns.Add("Wynik naprawy");
            foreach (string t in broken)
            {
                try
                {
                    using var cmd = new MySqlCommand(
                        "REPAIR TABLE mysql." + Sql.EscapeId(t), scope.Connection) { CommandTimeout = 0 };
                    using var r = await cmd.ExecuteReaderAsync();
                    var messages = new List<string>();
                    while (await r.ReadAsync()) messages.Add(r.FieldCount > 3 ? Convert.ToString(r.GetValue(3)) ?? "" : "");
                    repairReport.Rows.Add(t, string.Join(" | ", messages));
                }
                catch (MySqlException e)
                {
                    repairReport.Rows.Add(t, "błąd: " + e.Message);
                }
            }
            try
            {
                // Runs after the repairs so that the server reloads its grant tables from the
                // rebuilt files.
                using var cmd = new MySqlCommand("FLUSH PRIVILEGES", scope.Connection);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (MySqlException)
            {
                // Brak uprawnienia do FLUSH nie unieważnia naprawy.
            }
            AddResultTab("Tabele uprawnień — naprawa", repairReport);
            // Passes the count of repaired tables, with three noun forms, to Plural.Of.
            _statusLabel.Text = "Naprawa tabel uprawnień: " + Plural.Of(broken.Count, "tabela", "tabele", "tabel") + ".";
        }
        catch (Exception e)
        {
            ShowError(e.Message);
        }
    }

    private async Task NewSequenceAsync(string schema)
    {
        // An empty or null schema returns before the dialog is shown.
        if (string.IsNullOrEmpty(schema)) return;
        using var dlg = new SequenceForm(schema);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using var scope = await OpenScopeAsync();
            // SequenceForm builds the statement; it is run here as given.
            using var cmd = new MySqlCommand(dlg.Sql, scope.Connection);
            await cmd.ExecuteNonQueryAsync();
            // The statement is added to the SQL log only after it has run without error, and the
            // log box is then redrawn.
            _sqlLog.Insert(0, (DateTime.Now, dlg.Sql));
            RefreshLogBox();
            _statusLabel.Text = "Utworzono sekwencję w bazie " + schema + ".";
        }
        catch (Exception e)
        {
            ShowError(e.Message);
        }
    }

    private async Task AddUserAsync()
    {
        try
        {
            using var scope = await OpenScopeAsync();
            var dbs = await scope.Provider.GetDatabasesAsync(SystemSchemas);
            // The database list is loaded on the same scope before the account form opens, and the
            // form is given the provider.
            using var form = new UserForm(scope.Provider, dbs, null);
            if (form.ShowDialog(this) != DialogResult.OK) return;
            // Odśwież widok kont, jeśli jest otwarty.
            if (_activeObject?.Kind == NodeKind.Users) RenderContent();
            _statusLabel.Text = "Dodano konto użytkownika.";
        }
        catch (Exception e)
        {
            ShowError(e.Message);
        }
    }

    private static void AddItem(ContextMenuStrip menu, string text, Func<Task> action, Keys shortcut = Keys.None)
    {
        var item = new ToolStripMenuItem(text);
        // Shortcuts are shown next to the item text only when one is given; Keys.None leaves the
        // item without one.
        if (shortcut != Keys.None)
        {
            item.ShortcutKeys = shortcut;
            item.ShowShortcutKeys = true;
        }
        // Every context menu action runs through RunUiActionAsync instead of directly inside the
        // event handler.
        item.Click += async (_, _) => await RunUiActionAsync(action);
        menu.Items.Add(item);
    }

    /// <summary>
    /// Lista/zarządzanie obiektami serwerowymi — Połączenia (KILL), Zmienne
    /// (VARIABLES), Status (STATUS), Replikacja, Galera, Wtyczki, Silniki,
    /// Użytkownicy (mysql.user).
    /// </summary>
    private Control BuildSystemPanel(NodeKind kind)
    {
        var host = new Panel { Dock = DockStyle.Fill };
        var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        DataGridView grid = new()
        {
            // These kinds show the server's own SHOW columns, which UiLanguage leaves untranslated.
            Tag = kind is NodeKind.Processes or NodeKind.Plugins or NodeKind.Engines or NodeKind.Galera ? "dane" : null,
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
            BackgroundColor = SystemColors.Window,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        };
        ToolStripTextBox filter = new() { Width = 160 };
        // The current result table. Refreshes replace it, and the filter and the grid context menu
        // always read the current instance.
        var data = new DataTable();

        // Node kinds not listed, including Users, fall back to the mysql.user title. The first
        // word of the title is also used as the status bar label after a refresh.
        string title = kind switch
        {
            NodeKind.Processes => "Połączenia (SHOW FULL PROCESSLIST)",
            NodeKind.Variables => "Zmienne serwera (SHOW VARIABLES)",
            NodeKind.ServerStatus => "Status serwera (SHOW GLOBAL STATUS)",
            NodeKind.Replication => "Replikacja (SHOW ALL SLAVES STATUS)",
            NodeKind.Galera => "Klaster Galera (wsrep_*)",
            NodeKind.Plugins => "Wtyczki serwera (SHOW PLUGINS)",
            NodeKind.Engines => "Silniki składowania (SHOW ENGINES)",
            _ => "Użytkownicy (mysql.user)",
        };
        toolbar.Items.Add(new ToolStripLabel(title));
        ToolStripButton btnRefresh = new("Odśwież") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        btnRefresh.Click += async (_, _) => await RefreshAsync();
        toolbar.Items.Add(btnRefresh);
        if (kind == NodeKind.Processes)
        {
            ToolStripButton btnKill = new("Zakończ połączenie") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            btnKill.Click += async (_, _) => await KillSelectedProcessAsync(grid);
            toolbar.Items.Add(btnKill);
        }
        if (kind == NodeKind.Users)
        {
            ToolStripButton btnPrivs = new("Uprawnienia...") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            btnPrivs.Click += async (_, _) => await ManageSelectedUserPrivilegesAsync(grid);
            toolbar.Items.Add(btnPrivs);
            // Double-click builds a non-role account from the User and Host cells, with zero
            // limits. A missing host defaults to "%".
            grid.CellDoubleClick += async (_, e) =>
            {
                if (e.RowIndex < 0) return;
                string user = GridValue(grid, e.RowIndex, "Użytkownik") ?? "";
                string host = GridValue(grid, e.RowIndex, "Host") ?? "%";
                await RunUiActionAsync(() => EditUserAsync(
                    new UserAccount { User = user, Host = host }));
            };
        }
        // Only these kinds get a search box. The other kinds still call ApplyFilter, which clears
        // the row filter while the box is empty.
        if (kind is NodeKind.Variables or NodeKind.ServerStatus or NodeKind.Processes or
            NodeKind.Plugins or NodeKind.Engines)
        {
            toolbar.Items.Add(new ToolStripLabel("  Szukaj:"));
            filter.TextChanged += (_, _) => ApplyFilter();
            toolbar.Items.Add(filter);
        }
        // GridContextMenu gets a function rather than the table, so it picks up the table that
        // each refresh assigns.
        GridContextMenu.Attach(grid, () => data);
        host.Controls.Add(grid);
        host.Controls.Add(toolbar);
        _ = RefreshAsync();
        return host;

        // Declared after the return statement, which C# allows for local functions; the handlers
        // above call it later.
        void ApplyFilter()
        {
            string f = filter.Text.Trim();
            // Quotes are doubled, and [, * and % are wrapped in brackets so the DataView
            // expression treats them as literal characters. For example, "a%b" becomes LIKE
            // '%a[%]b%'.
            string like = " LIKE '%" + f.Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]") + "%'";
            // Each column is converted to text and matched with the same pattern, and any column
            // matching makes the row visible. Empty text removes the filter.
            data.DefaultView.RowFilter = f.Length == 0
                ? ""
                : string.Join(" OR ", data.Columns.Cast<DataColumn>().Select(c =>
                    "CONVERT([" + c.ColumnName.Replace("]", "\\]") + "], 'System.String')" + like));
        }

        async Task RefreshAsync()
        {
            try
            {
                using var scope = await OpenScopeAsync();
                switch (kind)
                {
                    case NodeKind.Processes:
                        // SHOW FULL PROCESSLIST includes an Id column, which the kill button reads
                        // from the selected row.
                        data = await Snapshot(scope.Connection, "SHOW FULL PROCESSLIST");
                        break;
                    case NodeKind.Variables:
                    case NodeKind.ServerStatus:
                    {
                        using var cmd = new MySqlCommand(
                            kind == NodeKind.Variables ? "SHOW GLOBAL VARIABLES" : "SHOW GLOBAL STATUS", scope.Connection);
                        using var r = await cmd.ExecuteReaderAsync();
                        // Both statements return name and value as the first two columns, read
                        // here into a fixed two-column table.
                        data = new DataTable();
                        data.Columns.Add("Zmienna");
                        data.Columns.Add("Wartość");
                        while (await r.ReadAsync()) data.Rows.Add(r.GetString(0), r.GetString(1));
                        break;
                    }
                    case NodeKind.Users:
                        data = await Snapshot(scope.Connection,
                            "SELECT User AS Użytkownik, Host AS Host FROM mysql.user ORDER BY User, Host");
                        break;
                    case NodeKind.Plugins:
                        data = await Snapshot(scope.Connection, "SHOW PLUGINS");
                        break;
                    case NodeKind.Engines:
                        data = await Snapshot(scope.Connection, "SHOW ENGINES");
                        break;
                    case NodeKind.Replication:
                        // The replication helper assigns data itself and reports its own server
                        // errors to the status bar.
                        await RefreshReplicationAsync(scope);
                        break;
                    case NodeKind.Galera:
                        // Klaster Galera: zmienne wsrep_*
                        data = await Snapshot(scope.Connection,
                            "SHOW STATUS WHERE Variable_name LIKE 'wsrep_%'");
                        break;
                }
                grid.ClearSelection();
                grid.DataSource = null;
                // As in the objects panel, clearing DataSource first forces the grid to rebuild
                // its columns for the new table.
                grid.DataSource = data;
                // Filter text typed before the refresh is applied again to the new table.
                ApplyFilter();
                // For example, "Zmienne serwera (SHOW VARIABLES)" with 512 rows gives the status
                // "Zmienne: 512 pozycji.".
                Status($"{title.Split(' ')[0]}: {data.Rows.Count} pozycji.");
            }
            catch (Exception e)
            {
                // After a failure, data is reset to an empty table so that the filter and the
                // context menu do not keep working on the old rows.
                data = new DataTable();
                grid.DataSource = null;
                Status(e.Message);
            }
        }

        // Replikacja: SHOW ALL [SLAVES] STATUS zmienia format wyjścia zależnie
        // od wsparcia wielu kanałów (multi-source) — sprawdzamy obecność
        // kolumny Id i skanujemy wiersze po sąsiadującej parze kolumn
        // Value_name/Value.
        async Task RefreshReplicationAsync(DbScope scope)
        {
            // Builds a fixed summary table with one row per replication source, whichever output
            // format the server uses.
            DataTable result = new();
            result.Columns.Add("Źródło");
            result.Columns.Add("Stan wątku I/O");
            result.Columns.Add("Stan wątku SQL");
            result.Columns.Add("Opóźnienie (s)");
            result.Columns.Add("Ostatni błąd I/O");
            result.Columns.Add("Ostatni błąd SQL");
            result.Columns.Add("Pozostało relay-logów");
            try
            {
                using var cmd = new MySqlCommand("SHOW ALL SLAVES STATUS", scope.Connection);
                using var r = await cmd.ExecuteReaderAsync();
                bool multi = false;
                // The output counts as multi-channel when any column is named "Id".
                for (int i = 0; i < r.FieldCount; i++) multi |= r.GetName(i) == "Id";
                void AddValues(string source, Dictionary<string, string?> values)
                {
                    result.Rows.Add(
                        source,
                        ReplicationThreadText(values.GetValueOrDefault("Slave_IO_State"),
                            values.GetValueOrDefault("Slave_IO_Running")),
                        ReplicationThreadText(null, values.GetValueOrDefault("Slave_SQL_Running")),
                        values.GetValueOrDefault("Seconds_Behind_Master") ?? "",
                        values.GetValueOrDefault("Last_IO_Error") ?? "",
                        values.GetValueOrDefault("Last_SQL_Error") ?? "",
                        values.GetValueOrDefault("Relay_Log_Space") ?? "");
                }
                // Single format: one row with one column per field. When there are no rows at all,
                // the else branch runs, its loop reads nothing, and the table stays empty.
                if (!multi && await r.ReadAsync())
                {
                    var single = new Dictionary<string, string?>();
                    for (int i = 0; i < r.FieldCount; i++)
                        single[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i)?.ToString();
                    AddValues(ReplicationSource(single), single);
                }
                else
                {
                    // SHOW [ALL] SLAVES STATUS — wiersze par Value_name/Value
                    while (await r.ReadAsync())
                    {
                        var values = new Dictionary<string, string?>();
                        string? source = null;
                        // Scans adjacent column pairs and keeps only the pairs named Value_name
                        // and Value. Any other columns in the row are ignored.
                        for (int i = 0; i + 1 < r.FieldCount; i++)
                        {
                            if (r.GetName(i) != "Value_name" || r.GetName(i + 1) != "Value") continue;
                            string name = r.IsDBNull(i) ? "" : r.GetString(i);
                            string? value = r.IsDBNull(i + 1) ? null : r.GetValue(i + 1)?.ToString();
                            values[name] = value;
                            // Source_Host always wins, and Master_Host is used only while no
                            // source has been seen. For example, Master_Host=db1 followed by
                            // Source_Host=db2 gives db2.
                            if (name == "Source_Host" || (name == "Master_Host" && source is null))
                                source = value;
                        }
                        AddValues(source ?? "(replikacja)", values);
                    }
                }
            }
            catch (MySqlException e)
            {
                // Server errors are reported in the status bar only, and the partial or empty
                // result table is still assigned below.
                Status("Replikacja: " + e.Message);
            }
            data = result;
        }

        async Task KillSelectedProcessAsync(DataGridView g)
        {
            // Acts on the first selected row only; with no selection, nothing happens.
            if (g.SelectedRows.Count == 0) return;
            string? id = g.SelectedRows[0].Cells["Id"].Value?.ToString();
            if (id is null) return;
            // The Id is parsed to a long, so only a number is put into the KILL statement. Empty
            // or non-numeric cells end here.
            if (!long.TryParse(id, out long processId)) return;
            if (UiMessageBox.Show(this, "Zakończyć połączenie " + processId + "?", "MySQLFront",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                using var scope = await OpenScopeAsync();
                using var cmd = new MySqlCommand("KILL " + processId, scope.Connection);
                await cmd.ExecuteNonQueryAsync();
                _sqlLog.Insert(0, (DateTime.Now, "KILL " + processId));
                RefreshLogBox();
                // After the kill is logged, the process list is reloaded so the ended connection
                // disappears from it.
                await RefreshAsync();
            }
            catch (Exception e)
            {
                ShowError(e.Message);
            }
        }

        // Copies any result set into a DataTable with the same column names. The columns have no
        // type, so every value is stored as text.
        static async Task<DataTable> Snapshot(MySqlConnection conn, string sqlText)
        {
            using var cmd = new MySqlCommand(sqlText, conn);
            using var r = await cmd.ExecuteReaderAsync();
            var t = new DataTable();
            for (int i = 0; i < r.FieldCount; i++) t.Columns.Add(r.GetName(i));
            // One value buffer is reused for every row, since Rows.Add copies the values into the
            // new row.
            var values = new object?[r.FieldCount];
            while (await r.ReadAsync())
            {
                for (int i = 0; i < r.FieldCount; i++) values[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                t.Rows.Add(values);
            }
            return t;
        }
    }

    /// <summary>
    /// Bufor danych obiektu — siatka przeglądania/edycji delegowana do
    /// <see cref="TableDataView"/>, z cache per nazwa obiektu w oknie.
    /// </summary>
    private Control BuildDataPanel()
    {
        // Only table and view nodes have a data view. Any other selection shows a hint instead.
        if (_activeObject is not { Kind: NodeKind.Table or NodeKind.View } n)
            return Placeholder("Wybierz tabelę lub widok w drzewie, aby zobaczyć dane.");
        // Cache key is schema.name, so the same object opened again reuses its view, with its
        // loaded page and edits.
        string key = n.Schema + "." + n.Name;
        if (!_dataCache.TryGetValue(key, out TableDataView? view))
        {
            view = new TableDataView(ConnString, n.Schema, n.Name, _settings.DefaultPageSize);
            _dataCache[key] = view;
            // Loading starts only when the view is created. Cached views are returned as they are,
            // without reloading.
            _ = view.LoadAsync();
        }
        return view;
    }
}
