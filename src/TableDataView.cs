/*
 * Shows one table's rows a page at a time in a grid, loading each page over a fresh connection
 * with a COUNT query and a LIMIT/OFFSET query built from the typed WHERE text. Edits stay in the
 * in-memory DataTable until SaveAsync replays its pending changes as INSERT, UPDATE and DELETE
 * statements in one transaction, finds rows by their original primary-key values, and then
 * reloads. _offset, _data, _columns and _pk are shared state: LoadAsync replaces them, and every
 * edit, save and navigation path reads them, so a load must happen before editing. When the table
 * has no primary key, editing, adding and deleting are all switched off.
 */
using MySqlConnector;
using MySQLFront.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MySQLFront
{
    /// <summary>Data tab: paged grid with inline editing, PK-based insert/update/delete and server-side filter.</summary>
    public sealed class TableDataView : LocalizedUserControl
    {
        /// <summary>
        /// Called by every OpenAsync, so each load and save uses whatever connection string it
        /// returns at that moment.
        /// </summary>
        readonly Func<string> _connectionString;
        readonly string _schema, _table;
        readonly DataGridView _grid;
        readonly TextBox _filter;
        readonly ToolStripStatusLabel _status;
        readonly ToolStripButton _btnSave, _btnRevert, _btnPrev, _btnNext;
        readonly ToolStripTextBox _pageSizeBox;

        /// <summary>
        /// Column metadata and primary-key column names are replaced on every LoadAsync; the insert
        /// and update skip rules and BuildPkWhere read them, so they always reflect the last load.
        /// An empty _pk turns the view into read-only preview.
        /// </summary>
        List<ColumnMeta> _columns = new List<ColumnMeta>();
        List<string> _pk = new List<string>();
        /// <summary>
        /// Replaced by a new table on every load, so any unsaved edits are dropped when the view
        /// reloads.
        /// </summary>
        DataTable _data = new DataTable();
        /// <summary>
        /// Zero-based index of the first row on the current page, used directly as the SQL OFFSET.
        /// </summary>
        int _offset;
        /// <summary>
        /// Stays -1 until the first COUNT query completes.
        /// </summary>
        long _totalRows = -1;

        public TableDataView(Func<string> connectionString, string schema, string table, int pageSize = 100)
        {
            _connectionString = connectionString;
            _schema = schema;
            _table = table;
            Dock = DockStyle.Fill;

            // Top filter bar
            var top = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            top.Items.Add(new ToolStripLabel("Filtr (WHERE):"));
            _filter = new TextBox { BorderStyle = BorderStyle.FixedSingle };
            _filter.MinimumSize = new System.Drawing.Size(260, 0); // Mono sizes a hosted control by its text
            var filterHost = new ToolStripControlHost(_filter) { AutoSize = false, Size = new System.Drawing.Size(260, 23), Margin = new Padding(2, 2, 2, 2) };
            top.Items.Add(filterHost);
            var btnApply = new ToolStripButton("Zastosuj") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            // Resets to the first page because the old offset may lie past the end of the newly
            // filtered rows.
            btnApply.Click += async (_, _) => { _offset = 0; await LoadAsync(); };
            _filter.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _offset = 0; await LoadAsync(); } };
            top.Items.Add(btnApply);
            top.Items.Add(new ToolStripSeparator());
            var btnRefresh = new ToolStripButton("Odśwież") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            btnRefresh.Click += async (_, _) => await LoadAsync();
            top.Items.Add(btnRefresh);
            var btnNew = new ToolStripButton("Nowy wiersz") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            btnNew.Click += (_, _) => AddNewRow();
            top.Items.Add(btnNew);
            var btnDel = new ToolStripButton("Usuń wiersz") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            btnDel.Click += (_, _) => DeleteSelectedRows();
            top.Items.Add(btnDel);
            top.Items.Add(new ToolStripSeparator());
            _btnSave = new ToolStripButton("Zapisz zmiany") { DisplayStyle = ToolStripItemDisplayStyle.Text, Enabled = false };
            _btnSave.Click += async (_, _) => await SaveAsync();
            top.Items.Add(_btnSave);
            _btnRevert = new ToolStripButton("Cofnij zmiany") { DisplayStyle = ToolStripItemDisplayStyle.Text, Enabled = false };
            _btnRevert.Click += (_, _) => { _data.RejectChanges(); UpdateDirtyState(); };
            top.Items.Add(_btnRevert);
            top.Items.Add(new ToolStripSeparator());
            var btnCsv = new ToolStripButton("Eksport CSV...") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            btnCsv.Click += (_, _) => ExportHelper.ExportCsvInteractive(_data, _table);
            top.Items.Add(btnCsv);
            var btnSql = new ToolStripButton("Eksport SQL...") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            btnSql.Click += (_, _) => ExportHelper.ExportSqlInteractive(_data, _schema, _table);
            top.Items.Add(btnSql);

            // Bottom pagination bar
            var bottom = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Bottom };
            _btnPrev = new ToolStripButton("◀ Poprzednie") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            // Math.Max keeps the offset at zero or above; for example, offset 50 with page size
            // 100 goes to 0, not -50.
            _btnPrev.Click += async (_, _) => { _offset = Math.Max(0, _offset - PageSize); await LoadAsync(); };
            _btnNext = new ToolStripButton("Następne ▶") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            _btnNext.Click += async (_, _) => { _offset += PageSize; await LoadAsync(); };
            bottom.Items.Add(_btnPrev);
            bottom.Items.Add(_btnNext);
            bottom.Items.Add(new ToolStripLabel("  Strona (wierszy):"));
            _pageSizeBox = new ToolStripTextBox { Text = pageSize.ToString(), Width = 50 };
            bottom.Items.Add(_pageSizeBox);

            // Status strip (also at bottom)
            var status = new StatusStrip();
            _status = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            status.Items.Add(_status);

            _grid = new DataGridView
            {
                Tag = "dane",
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                BackgroundColor = System.Drawing.SystemColors.Window,
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2
            };
            // Passes a getter rather than the table itself, because _data is swapped for a new
            // instance on every load.
            GridContextMenu.Attach(_grid, () => _data);

            // The Fill grid is added first so it docks last and takes only the space left over by
            // the strips added after it.
            Controls.Add(_grid);
            Controls.Add(status);
            Controls.Add(bottom);
            Controls.Add(top);
        }

        /// <summary>
        /// Read fresh on every use, so an edited page size takes effect on the next load; empty,
        /// non-numeric or non-positive text such as "abc" or "0" falls back to 100.
        /// </summary>
        int PageSize => int.TryParse(_pageSizeBox.Text, out int n) && n > 0 ? n : 100;

        /// <summary>Current grid data.</summary>
        public DataTable Data => _data;

        public void AddRowPublic() => AddNewRow();
        public void DeleteSelectedPublic() => DeleteSelectedRows();
        public Task SavePublic() => SaveAsync();
        public void RevertPublic() { _data.RejectChanges(); UpdateDirtyState(); }

        /// <summary>Start editing the current grid cell.</summary>
        public void BeginEditCurrentCell()
        {
            if (_grid.CurrentCell == null) return;
            _grid.BeginEdit(selectAll: true);
        }

        // --- Record navigation (first / prev / next / last) ---

        public void MoveFirstPublic() => SetCurrentRow(0);
        /// <summary>
        /// With no rows this passes -1, which SetCurrentRow ignores.
        /// </summary>
        public void MoveLastPublic() => SetCurrentRow(_grid.Rows.Count - 1);

        public async Task MovePrevPublic()
        {
            // Moves within the page when possible; from the first row it loads the previous page
            // and selects its last row, and on the first page it does nothing.
            int idx = _grid.CurrentRow?.Index ?? 0;
            if (idx > 0) { SetCurrentRow(idx - 1); return; }
            if (_offset == 0) return;
            _offset = Math.Max(0, _offset - PageSize);
            await LoadAsync();
            MoveLastPublic();
        }

        public async Task MoveNextPublic()
        {
            int idx = _grid.CurrentRow?.Index ?? -1;
            if (idx >= 0 && idx < _grid.Rows.Count - 1) { SetCurrentRow(idx + 1); return; }
            // No rows follow this page once it reaches the filtered total, so navigation stops here.
            if (_offset + _grid.Rows.Count >= _totalRows) return; // już ostatni wiersz
            _offset += PageSize;
            await LoadAsync();
            MoveFirstPublic();
        }

        void SetCurrentRow(int index)
        {
            if (index < 0 || index >= _grid.Rows.Count || _grid.ColumnCount == 0) return;
            // Keeps the same column while changing rows, falling back to column 0 when there is no
            // current cell or its index is out of range.
            int col = _grid.CurrentCell?.ColumnIndex ?? 0;
            if (col < 0 || col >= _grid.ColumnCount) col = 0;
            _grid.CurrentCell = _grid.Rows[index].Cells[col];
        }

        async Task<MySqlConnection> OpenAsync()
        {
            // The caller owns the returned open connection and must dispose it.
            var c = new MySqlConnection(_connectionString());
            await c.OpenAsync();
            return c;
        }

        public async Task LoadAsync()
        {
            _status.Text = "Wczytywanie...";
            try
            {
                using var conn = await OpenAsync();
                // The provider, columns and primary key are fetched again on every load, so schema
                // changes show up after a refresh.
                var provider = await DatabaseProvider.DetectAsync(conn);
                _columns = await provider.GetColumnsAsync(_schema, _table);
                _pk = await provider.GetPrimaryKeyAsync(_schema, _table);

                // The filter text goes into both the count and the page query as raw SQL after
                // WHERE, so it must be a valid condition; a syntax error reaches the catch below
                // as a message box.
                string where = BuildWhere();
                using (var countCmd = new MySqlCommand(
                    $"SELECT COUNT(*) FROM {Sql.Qualified(_schema, _table)}{where}", conn))
                    _totalRows = Convert.ToInt64(await countCmd.ExecuteScalarAsync());

                // Ordering by the primary key keeps paging stable between loads; without a key
                // there is no ORDER BY and the row order across pages is left to the server.
                string orderBy = _pk.Count > 0 ? " ORDER BY " + string.Join(",", _pk.Select(Sql.EscapeId)) : "";
                // Example: page size 100 and offset 200 give LIMIT 100 OFFSET 200, which is rows
                // 201 to 300 of the filtered set.
                string sql = $"SELECT * FROM {Sql.Qualified(_schema, _table)}{where}{orderBy} LIMIT {PageSize} OFFSET {_offset}";
                using (var cmd = new MySqlCommand(sql, conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                    _data = ResultTable.Read(reader);

                _grid.DataSource = _data;
                _grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells); // Mono sizes new columns before their rows
                // mark generated columns as read-only
                foreach (DataGridViewColumn col in _grid.Columns)
                {
                    // Matches grid columns to metadata by exact column name; generated columns
                    // cannot be written, so they are locked.
                    var meta = _columns.FirstOrDefault(c => c.Name == col.Name);
                    if (meta != null && meta.IsGenerated) col.ReadOnly = true;
                }
                // Without a primary key the whole grid is read-only, because updates and deletes
                // could not target a single row.
                bool editable = _pk.Count > 0;
                _grid.ReadOnly = !editable;

                UpdateDirtyState();
                long shown = _data.Rows.Count;
                string editInfo = editable ? "" : "  ⚠ brak klucza głównego — tylko podgląd";
                // Example: offset 200, 37 rows shown and 237 in total give "Wiersze 201–237 z
                // 237"; an empty result gives "0–0 z 0".
                _status.Text = $"Wiersze {(_totalRows == 0 ? 0 : _offset + 1)}–{_offset + shown} z {_totalRows}{editInfo}";
                _btnPrev.Enabled = _offset > 0;
                // Stays enabled while rows remain past this page; in the example above 200 + 37 is
                // not less than 237, so Next is disabled.
                _btnNext.Enabled = _offset + shown < _totalRows;

                // Handlers are attached to each new table after it is bound, so the Save and
                // Revert buttons follow every edit and delete on the current page.
                _data.RowChanged += delegate { UpdateDirtyState(); };
                _data.RowDeleted += delegate { UpdateDirtyState(); };
            }
            catch (Exception ex)
            {
                // The error is reported in the status text and a message box and is not rethrown
                // to the caller.
                _status.Text = "Błąd wczytywania.";
                UiMessageBox.Show(this, ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        string BuildWhere()
        {
            string f = _filter.Text.Trim();
            // Whitespace-only filter text counts as empty and adds no WHERE clause.
            return f.Length == 0 ? "" : " WHERE " + f;
        }

        void AddNewRow()
        {
            if (_pk.Count == 0)
            {
                UiMessageBox.Show(this, "Tabela nie ma klucza głównego — dodawanie wierszy jest niedostępne.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The new row is in the Added state, so SaveAsync turns it into an INSERT; its cells
            // start with the DataTable's column defaults.
            _data.Rows.Add(_data.NewRow());
            UpdateDirtyState();
            _grid.ClearSelection();
            // The new row is appended last, so this focuses that row's first cell for immediate
            // typing.
            _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[0];
        }

        void DeleteSelectedRows()
        {
            if (_pk.Count == 0)
            {
                UiMessageBox.Show(this, "Tabela nie ma klucza głównego — usuwanie wierszy jest niedostępne.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only rows bound to a DataRowView are used, and Distinct makes sure each DataRow is
            // deleted only once.
            var rows = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Where(r => r.DataBoundItem is DataRowView)
                .Select(r => ((DataRowView)r.DataBoundItem).Row)
                .Distinct()
                .ToList();
            if (rows.Count == 0) return;
            if (UiMessageBox.Show(this, $"Usunąć {rows.Count} wiersz(y)?", "MySQLFront", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Delete marks loaded rows as Deleted so they are removed at save time, while rows
            // that were only Added are dropped outright.
            foreach (var r in rows) r.Delete();
            UpdateDirtyState();
        }

        void UpdateDirtyState()
        {
            // GetChanges returns null when no row is added, modified or deleted, which disables
            // both Save and Revert.
            bool dirty = _data.GetChanges() != null;
            _btnSave.Enabled = dirty;
            _btnRevert.Enabled = dirty;
        }

        async Task SaveAsync()
        {
            // Works on a copy of the pending rows with their row states preserved, processed in
            // table order rather than grouped by kind.
            var changes = _data.GetChanges();
            if (changes == null) return;

            // The connection opens inside the try, so an unreachable server is reported like a
            // failed statement.
            MySqlConnection? conn = null;
            MySqlTransaction? tx = null;
            try
            {
                conn = await OpenAsync();
                tx = await conn.BeginTransactionAsync();
                foreach (DataRow row in changes.Rows)
                {
                    switch (row.RowState)
                    {
                        case DataRowState.Added:
                            await ExecuteInsertAsync(conn, tx, row); break;
                        case DataRowState.Modified:
                            await ExecuteUpdateAsync(conn, tx, row); break;
                        case DataRowState.Deleted:
                            await ExecuteDeleteAsync(conn, tx, row); break;
                    }
                }
                // AcceptChanges runs only after a successful commit, so after a failure _data
                // still holds every pending change for a retry or a revert.
                await tx.CommitAsync();
                _data.AcceptChanges();
                UpdateDirtyState();
                // Reloading picks up values that the server filled in, such as auto-increment keys
                // and column defaults.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // Rollback undoes every statement already sent in this save, so the table is
                // either fully updated or left unchanged.
                if (tx != null) await tx.RollbackAsync();
                UiMessageBox.Show(this, "Nie udało się zapisać zmian:\n\n" + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { tx?.Dispose(); conn?.Dispose(); }
        }

        async Task ExecuteInsertAsync(MySqlConnection conn, MySqlTransaction tx, DataRow row)
        {
            var cols = new List<string>();
            var vals = new List<string>();
            var cmd = new MySqlCommand { Connection = conn, Transaction = tx };
            try
            {
                int i = 0;
                foreach (DataColumn col in row.Table.Columns)
                {
                    var meta = _columns.FirstOrDefault(c => c.Name == col.ColumnName);
                    if (meta != null && meta.IsGenerated) continue;
                    object v = row[col];
                    // A null value is left out when the column is auto-increment or has a default,
                    // so the server fills it in; in any other case NULL is sent explicitly.
                    if ((v == null || v == DBNull.Value) && meta != null && (meta.IsAutoIncrement || meta.Default != null)) continue;
                    cols.Add(Sql.EscapeId(col.ColumnName));
                    // Parameters are numbered only for the columns that are included, giving @p0,
                    // @p1 and so on.
                    string p = "@p" + i++;
                    vals.Add(p);
                    cmd.Parameters.AddWithValue(p, v ?? DBNull.Value);
                }
                cmd.CommandText = $"INSERT INTO {Sql.Qualified(_schema, _table)} ({string.Join(",", cols)}) VALUES ({string.Join(",", vals)})";
                await cmd.ExecuteNonQueryAsync();
            }
            finally { cmd.Dispose(); }
        }

        async Task ExecuteUpdateAsync(MySqlConnection conn, MySqlTransaction tx, DataRow row)
        {
            var cmd = new MySqlCommand { Connection = conn, Transaction = tx };
            try
            {
                var sets = new List<string>();
                int i = 0;
                foreach (DataColumn col in row.Table.Columns)
                {
                    var meta = _columns.FirstOrDefault(c => c.Name == col.ColumnName);
                    if (meta != null && meta.IsGenerated) continue;
                    object oldV = row[col, DataRowVersion.Original];
                    object newV = row[col, DataRowVersion.Current];
                    // Compares the Original and Current versions of each cell; a cell edited back
                    // to its old value counts as unchanged and is left out of SET.
                    if (Equals(newV, oldV)) continue;
                    string p = "@s" + i++;
                    sets.Add(Sql.EscapeId(col.ColumnName) + "=" + p);
                    cmd.Parameters.AddWithValue(p, newV ?? DBNull.Value);
                }
                // When nothing actually differs, no statement is sent at all.
                if (sets.Count == 0) return;

                // The "w" prefix keeps the key parameters (@w0…) apart from the SET parameters
                // (@s0…) in the same command.
                string where = BuildPkWhere(row, cmd, "w");
                cmd.CommandText = $"UPDATE {Sql.Qualified(_schema, _table)} SET {string.Join(",", sets)} WHERE {where}";
                await cmd.ExecuteNonQueryAsync();
            }
            finally { cmd.Dispose(); }
        }

        async Task ExecuteDeleteAsync(MySqlConnection conn, MySqlTransaction tx, DataRow row)
        {
            var cmd = new MySqlCommand { Connection = conn, Transaction = tx };
            try
            {
                string where = BuildPkWhere(row, cmd, "d");
                cmd.CommandText = $"DELETE FROM {Sql.Qualified(_schema, _table)} WHERE {where}";
                await cmd.ExecuteNonQueryAsync();
            }
            finally { cmd.Dispose(); }
        }

        string BuildPkWhere(DataRow row, MySqlCommand cmd, string prefix)
        {
            var parts = new List<string>();
            int i = 0;
            foreach (string key in _pk)
            {
                string p = "@" + prefix + i++;
                // Uses the Original version so a row whose key columns were edited is still found
                // by its old key; for Deleted rows the Original version is also the only one that
                // can be read.
                object v = row[key, DataRowVersion.Original];
                // A NULL key value is matched with IS NULL because "= NULL" never matches; its
                // parameter name is skipped, but the index still advances.
                if (v == DBNull.Value) { parts.Add(Sql.EscapeId(key) + " IS NULL"); continue; }
                parts.Add(Sql.EscapeId(key) + "=" + p);
                cmd.Parameters.AddWithValue(p, v);
            }
            return string.Join(" AND ", parts);
        }
    }
}
