/*
 * Runs SQL typed in the main window against the open connection, shows the results in tabs,
 * exports tables or result grids, opens and saves script files, and routes toolbar and menu
 * commands. Long operations follow one pattern: SetBusy(true), a fresh _runCts whose token is
 * passed down, the work done inside a DbScope, then a finally block that disposes the token
 * source, sets it to null and calls SetBusy(false). CancelRunningQuery reads that same _runCts, so
 * the stop command cancels whichever run or export is in flight. Successful statements are
 * prepended to _sqlLog and shown in a log tab that is reused once created.
 */
using System.Data;
using System.Drawing.Drawing2D;
using System.Text;
using MySQLFront.Database;
using MySqlConnector;

namespace MySQLFront;

public sealed partial class MainForm : LocalizedForm
{
    /// <summary>
    /// Streams a whole table straight from a data reader into a file, with no DataTable, using the
    /// cancellable _runCts token. While a run or another export holds that token, it does nothing.
    /// </summary>
    private async Task ExportTableAsync(NodeInfo info, bool csv)
    {
        if (_conn == null || _busy) return;
        using var dialog = new SaveFileDialog
        {
            Filter = csv ? "Plik CSV (*.csv)|*.csv" : "Skrypt SQL (*.sql)|*.sql",
            FileName = info.Name + (csv ? ".csv" : ".sql")
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        SetBusy(true);
        _runCts = new CancellationTokenSource();
        try
        {
            using var scope = await OpenScopeAsync();
            var columns = await scope.Provider.GetColumnsAsync(info.Schema, info.Name);
            // CSV keeps every column, but SQL inserts leave out generated columns, because MySQL
            // rejects explicit values for them in an INSERT.
            List<ColumnMeta> writable = csv
                ? columns
                : columns.Where(column => !column.IsGenerated).ToList();
            if (writable.Count == 0) throw new InvalidOperationException("Obiekt nie ma kolumn możliwych do wyeksportowania.");
            // Column and table names go through Sql.EscapeId and Sql.Qualified, so names with
            // spaces or reserved words still form valid SELECT text.
            var cols = string.Join(", ", writable.Select(column => Sql.EscapeId(column.Name)));
            var sql = $"SELECT {cols} FROM {Sql.Qualified(info.Schema, info.Name)}";
            using var cmd = new MySqlCommand(sql, scope.Connection);
            using var reader = await cmd.ExecuteReaderAsync(_runCts.Token);
            if (csv) await ExportHelper.WriteCsvAsync(reader, dialog.FileName, _runCts.Token);
            else await ExportHelper.WriteSqlInsertsAsync(reader, info.Schema, info.Name, dialog.FileName, _runCts.Token);
            _statusLabel.Text = "Eksport zakończony: " + dialog.FileName;
        }
        catch (OperationCanceledException) { _statusLabel.Text = "Eksport przerwany przez użytkownika."; }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { _runCts.Dispose(); _runCts = null; SetBusy(false); }
    }
    private void ExportActive(bool csv)
    {
        // Exports what is already loaded in the active grid rather than re-querying. When no
        // schema or object is active, the SQL export uses the names "baza" and "tabela".
        var table = ActiveDataTable();
        if (table == null) { UiMessageBox.Show(this, "Brak aktywnych wyników do eksportu.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (csv) ExportHelper.ExportCsvInteractive(table, "eksport");
        else ExportHelper.ExportSqlInteractive(table, _activeSchema ?? "baza", _activeObject?.Name ?? "tabela");
    }

    private async Task OpenSqlFileAsync()
    {
        using var ofd = new OpenFileDialog { Filter = "Skrypty SQL (*.sql)|*.sql|Wszystkie pliki (*.*)|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        _sql.Text = await File.ReadAllTextAsync(ofd.FileName, Encoding.UTF8);
        // Remembering the path lets a later plain save write back to this file without asking.
        _sqlFilePath = ofd.FileName;
        SetMode(ViewMode.SqlEditor);
    }

    private async Task SaveSqlFileAsync(bool forceDialog)
    {
        var path = _sqlFilePath;
        // forceDialog gives "save as" behaviour. A cancelled dialog returns before anything is
        // written.
        if (forceDialog || path == null)
        {
            using var sfd = new SaveFileDialog { Filter = "Skrypty SQL (*.sql)|*.sql", FileName = "zapytanie.sql" };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            path = sfd.FileName;
        }
        await File.WriteAllTextAsync(path, _sql.Text, Encoding.UTF8);
        // The remembered path is updated only after the write succeeds, so a failed write keeps
        // the previous path.
        _sqlFilePath = path;
    }

    private void OpenSqlLogTab()
    {
        SetMode(ViewMode.SqlEditor);
        // An existing log tab is reused only if it is still alive and still in the tab control.
        // Its "log" tag keeps ClearQueryTabs, which removes only "query" tabs, from closing it.
        if (_logTab != null && !_logTab.IsDisposed && _resultsTabs.TabPages.Contains(_logTab))
        {
            _resultsTabs.SelectedTab = _logTab;
            return;
        }
        _logBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f)
        };
        RefreshLogBox();
        _logTab = new TabPage("Log SQL") { Tag = "log" };
        _logTab.Controls.Add(_logBox);
        _resultsTabs.TabPages.Add(_logTab);
        _resultsTabs.SelectedTab = _logTab;
    }

    private void RefreshLogBox()
    {
        if (_logBox == null) return;
        // _sqlLog is newest-first, so the latest statement appears at the top.
        _logBox.Text = string.Join("\r\n",
            _sqlLog.Select(e => $"[{e.When:HH:mm:ss}] {e.Sql}"));
    }

    private async Task RunClick()
    {
        await RunAsync(true);
    }

    /// <summary>
    /// When wholeTextIfNoSelection is true, the selection runs if there is one and otherwise the
    /// whole editor text. When it is false, a selection is required.
    /// </summary>
    private async Task RunAsync(bool wholeTextIfNoSelection)
    {
        if (_conn == null || _busy) return;
        string sql;
        if (wholeTextIfNoSelection)
            sql = string.IsNullOrEmpty(_sql.SelectedText) ? _sql.Text : _sql.SelectedText;
        else
        {
            if (string.IsNullOrEmpty(_sql.SelectedText))
            {
                UiMessageBox.Show(this, "Zaznacz fragment zapytania do wykonania.", "MySQLFront",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            sql = _sql.SelectedText;
        }
        if (string.IsNullOrWhiteSpace(sql)) return;

        SetMode(ViewMode.SqlEditor);
        SetBusy(true);
        _runCts = new CancellationTokenSource();
        try
        {
            await RunSqlCoreAsync(sql, "Wynik", _runCts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException || _runCts.IsCancellationRequested)
        {
            _statusLabel.Text = "Zapytanie przerwane przez użytkownika.";
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { _runCts.Dispose(); _runCts = null; SetBusy(false); }
    }

    private async Task RunSqlCoreAsync(string sql, string titlePrefix, CancellationToken token = default)
    {
        using var scope = await OpenScopeAsync();
        using var cmd = new MySqlCommand(sql, scope.Connection);
        using var reader = await cmd.ExecuteReaderAsync(token);
        // FieldCount > 0 means the statement returned a result set. Otherwise only the
        // affected-row count is reported, which is read after the reader is closed.
        if (reader.FieldCount > 0)
        {
            var (dt, truncated) = await ResultTable.ReadAsync(reader, _settings.MaxResultRows, token);
            ClearQueryTabs();
            // The number is counted after query tabs are cleared, so it counts only the remaining
            // tabs. With just the log tab open, the title becomes "Wynik 2".
            AddResultTab($"{titlePrefix} {_resultsTabs.TabPages.Count + 1}", dt);
            _statusLabel.Text = $"Zapytanie zwróciło {dt.Rows.Count} wierszy." +
                (truncated ? $" Wynik obcięto do limitu {_settings.MaxResultRows} wierszy." : "");
        }
        else
        {
            reader.Close();
            ClearQueryTabs();
            _statusLabel.Text = $"Wykonano. Dotkniętych rekordów: {reader.RecordsAffected}.";
        }
        // A statement is logged only when it succeeds. An exception above skips this, so failed or
        // cancelled runs stay out of the log.
        _sqlLog.Insert(0, (DateTime.Now, sql.TrimEnd()));
        if (_logBox != null) RefreshLogBox();
        // The object tree is reloaded because the statement may have created, altered or dropped
        // objects.
        if (_activeSchema != null) await LoadObjectTreeAsync(_activeSchema);
    }

    private void ClearQueryTabs()
    {
        // Removing from the end keeps the indices of pages not yet visited valid.
        for (int i = _resultsTabs.TabPages.Count - 1; i >= 0; i--)
            if (Equals(_resultsTabs.TabPages[i].Tag, "query"))
            {
                // The removed page is disposed with its grid, so repeated runs leave no handles behind.
                var page = _resultsTabs.TabPages[i];
                _resultsTabs.TabPages.RemoveAt(i);
                page.Dispose();
            }
    }

    private void AddResultTab(string title, DataTable dt)
    {
        var grid = new DataGridView { Tag = "dane", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, BackgroundColor = SystemColors.Window, DataSource = dt };
        // The context menu gets the DataTable itself rather than the grid.
        GridContextMenu.Attach(grid, () => dt);
        var page = new TabPage(title) { Tag = "query" };
        page.Controls.Add(grid);
        _resultsTabs.TabPages.Add(page);
        _resultsTabs.SelectedTab = page;
    }

    private async Task ClearClick()
    {
        _sql.Clear();
        ClearQueryTabs();
        await Task.CompletedTask;
    }

    // ───────── Stanowe pomocnicze ─────────
    private void SetBusy(bool value)
    {
        _busy = value;
        // Run commands are enabled only when idle and connected, and cancel only while busy, so a
        // second run cannot start over the first.
        var connected = !value && _conn != null;
        _btnRun.Enabled = connected;
        _btnRunSelection.Enabled = connected;
        _miRun.Enabled = connected;
        _btnCancel.Enabled = value;
        Cursor = value ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>
    /// A request is ignored when nothing is running or a cancel is already pending, which keeps
    /// repeated clicks from overwriting the status text.
    /// </summary>
    private void CancelRunningQuery()
    {
        var cts = _runCts;
        if (cts == null || cts.IsCancellationRequested) return;
        _runCts.Cancel();
        _statusLabel.Text = "Przerywanie zapytania...";
    }

    private void ShowError(string message)
    {
        UiMessageBox.Show(this, message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }


    /// <summary>
    /// Click handlers are async void, so RunUiActionAsync catches every exception and shows it.
    /// Because the method is static, the message box has no owner window.
    /// </summary>
    private static ToolStripButton MakeIconButton(Image icon, string tooltip, Func<Task> action)
    {
        var b = new ToolStripButton { Image = icon, DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = tooltip, AccessibleName = tooltip };
        b.Click += async (_, _) => await RunUiActionAsync(action);
        return b;
    }

    private static async Task RunUiActionAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { UiMessageBox.Show(ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Matching ignores case, so "INFORMATION_SCHEMA" and "Mysql" count as system schemas.
    /// </summary>
    private static readonly HashSet<string> SystemSchemas = new(StringComparer.OrdinalIgnoreCase)
    {
        "information_schema","performance_schema","mysql","sys"
    };

    /// <summary>
    /// The wrappers below adapt synchronous actions to the Func&lt;Task&gt; shape that
    /// MakeIconButton expects.
    /// </summary>
    private Task StopQueryAsync()
    {
        CancelRunningQuery();
        return Task.CompletedTask;
    }

    private Task CutAsync()
    {
        EditOnActive(t => t.Cut());
        return Task.CompletedTask;
    }

    private Task CopyAsync()
    {
        EditOnActive(t => t.Copy());
        return Task.CompletedTask;
    }

    private Task PasteAsync()
    {
        EditOnActive(t => t.Paste());
        return Task.CompletedTask;
    }

    private async Task DeleteCurrentDatabaseAsync()
    {
        await DropDatabaseAsync(CurrentSchemaOrSelected());
    }

    private async Task CreateTableAsync()
    {
        await NewTableAsync(CurrentSchemaOrSelected());
    }

    private async Task SaveSqlAsync()
    {
        await SaveSqlFileAsync(false);
    }

    private Task UndoAsync()
    {
        Undo();
        return Task.CompletedTask;
    }

    private Task RedoAsync()
    {
        Redo();
        return Task.CompletedTask;
    }

    private Task FindAsync()
    {
        ShowFind(false, false);
        return Task.CompletedTask;
    }

    private Task ReplaceAsync()
    {
        ShowFind(false, true);
        return Task.CompletedTask;
    }

    private Task RunSqlAsync()
    {
        return RunAsync(false);
    }

    private Task DataFirstAsync()
    {
        ActiveDataView()?.MoveFirstPublic();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moving to the previous or next row, and saving, can await the data view. The other data
    /// commands complete at once.
    /// </summary>
    private async Task DataPreviousAsync()
    {
        var v = ActiveDataView();
        if (v != null) await v.MovePrevPublic();
    }

    private async Task DataNextAsync()
    {
        var v = ActiveDataView();
        if (v != null) await v.MoveNextPublic();
    }

    private Task DataLastAsync()
    {
        ActiveDataView()?.MoveLastPublic();
        return Task.CompletedTask;
    }

    private Task DataInsertAsync()
    {
        ActiveDataView()?.AddRowPublic();
        return Task.CompletedTask;
    }

    private Task DataDeleteAsync()
    {
        ActiveDataView()?.DeleteSelectedPublic();
        return Task.CompletedTask;
    }

    private async Task DataSaveAsync()
    {
        var v = ActiveDataView();
        if (v != null) await v.SavePublic();
    }

    private Task DataCancelAsync()
    {
        ActiveDataView()?.RevertPublic();
        return Task.CompletedTask;
    }

    private Task FormatSqlAsync()
    {
        FormatSqlEditor();
        return Task.CompletedTask;
    }

    private void Tree_AfterSelect(object? s, TreeViewEventArgs e)
    {
        OnTreeSelectionChanged();
    }

    private async void SearchBox_KeyDown(object? s, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // Suppressing the key stops Enter from also reaching the text box as a normal keypress.
        e.SuppressKeyPress = true;
        await SearchObjectAsync();
    }


    private void Sql_KeyDown(object? s, KeyEventArgs e)
    {
        // F9 runs the selection, or the whole text when nothing is selected. The task is discarded
        // because RunAsync handles its own errors.
        if (e.KeyCode == Keys.F9)
        {
            e.SuppressKeyPress = true;
            _ = RunAsync(true);
        }
    }

    private void StatusLink_Clicked(object? s, EventArgs e)
    {
        PushHistory();
    }

    private async void Toolbar_SessionsClick(object? s, EventArgs e)
    {
        await OpenSessionsAsync();
    }

    /// <summary>
    /// Ties an open connection to its provider for one operation. Disposing the scope disposes only
    /// the connection, and the provider is left as is.
    /// </summary>
    private sealed class DbScope : IDisposable, IAsyncDisposable
    {
        public MySqlConnection Connection { get; }
        public DatabaseProvider Provider { get; }
        public DbScope(MySqlConnection connection, DatabaseProvider provider) => (Connection, Provider) = (connection, provider);
        public void Dispose() => Connection.Dispose();
        public async ValueTask DisposeAsync() => await Connection.DisposeAsync();
    }

}
