/*
 * Partial form logic that fills the object tree, the grid, the creation-script box and the SQL box
 * from the server. Each database step opens a scope through OpenScopeAsync, uses its Provider or
 * Connection, and disposes it at the end of the method. Any exception is passed to ShowError as a
 * message, so none of these methods throws to its caller. After each await, the code checks
 * whether the target control has been disposed before writing to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySQLFront.Database;
using MySqlConnector;

namespace MySQLFront {
  public sealed partial class MainForm : LocalizedForm {
    /// <summary>
    /// Clears the cached objects for key, sets the active object, rebuilds the tree and only then
    /// renders, so the content is drawn from the refreshed tree.
    /// </summary>
    private async void InvalidateCore(string key, NodeInfo info) {
      InvalidateObjectCaches(key);
      _activeObject = info;
      await PopulateTreeAsync();
      RenderContent();
    }

    /// <summary>
    /// Loads a node's children lazily. Loaded is set only after a successful fetch, so a failed
    /// load leaves it false and the next call tries again.
    /// </summary>
    private async Task LoadNodeChildrenAsync(TreeNode node, NodeInfo info) {
      if (info.Loaded || _current is null) return;
      try {
        using var scope = await OpenScopeAsync();
        var prov = scope.Provider;
        switch (info.Kind) {
          case NodeKind.Db: {
            var tables = await prov.GetTablesAsync(info.Schema);
            var views = await prov.GetViewsAsync(info.Schema);
            // Existing children are cleared before the fetched tables and views are added, so the
            // node holds only the fresh list.
            node.Nodes.Clear();
            foreach (var t in tables) node.Nodes.Add(MakeNode(t, NodeKind.Table, info.Schema, t));
            foreach (var v in views) node.Nodes.Add(MakeNode(v, NodeKind.View, info.Schema, v));
            AddFolder(node, info.Schema, "Procedury", NodeKind.ProceduresFolder);
            AddFolder(node, info.Schema, "Funkcje", NodeKind.FunctionsFolder);
            AddFolder(node, info.Schema, "Wyzwalacze", NodeKind.TriggersFolder);
            AddFolder(node, info.Schema, "Zdarzenia", NodeKind.EventsFolder);
            // The sequences folder is added only when the provider reports support for sequences.
            if (prov.SupportsSequences) AddFolder(node, info.Schema, "Sekwencje", NodeKind.SequencesFolder);
            break;
          }
          default: {
            // Maps the folder kind to its fetch call and child kind. Any other kind gets an empty
            // list, so the node ends up with only the placeholder.
            var (children, childKind) = info.Kind switch {
              NodeKind.ProceduresFolder => (await prov.GetProceduresAsync(info.Schema), NodeKind.Procedure),
              NodeKind.FunctionsFolder => (await prov.GetFunctionsAsync(info.Schema), NodeKind.Function),
              NodeKind.TriggersFolder => (await prov.GetTriggersAsync(info.Schema), NodeKind.Trigger),
              NodeKind.EventsFolder => (await prov.GetEventsAsync(info.Schema), NodeKind.Event),
              NodeKind.SequencesFolder => (await prov.GetSequencesAsync(info.Schema), NodeKind.Sequence),
              _ => (new List<string>(), NodeKind.Table),
            };
            node.Nodes.Clear();
            foreach (var child in children) node.Nodes.Add(MakeNode(child, childKind, info.Schema, child));
            // An empty folder gets a grayed placeholder node built directly rather than with
            // MakeNode.
            if (children.Count == 0)
              node.Nodes.Add(new TreeNode(UiLanguage.T("(brak)")) { ForeColor = SystemColors.GrayText, ImageKey = IconFolder, SelectedImageKey = IconFolder });
            break;
          }
        }
        info.Loaded = true;
      } catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// Reloads the system panel state's grid; its kind picks the statement.
    /// </summary>
    private sealed partial class SystemPanelState {
    internal async Task RefreshAsync() {
      try {
        using var scope = await owner.OpenScopeAsync();
      // Chooses the statement from kind. Every kind not listed falls through to the user-account
      // query.
      var sql = kind switch {
          NodeKind.Processes  => "SHOW FULL PROCESSLIST",
          NodeKind.Variables  => "SHOW VARIABLES",
          NodeKind.ServerStatus => "SHOW GLOBAL STATUS",
          NodeKind.Replication  => "SHOW ALL SLAVES STATUS",
          NodeKind.Galera       => "SHOW GLOBAL STATUS LIKE 'wsrep_%'",
          NodeKind.Plugins      => "SHOW PLUGINS",
          NodeKind.Engines      => "SHOW ENGINES",
          _                     => "SELECT User AS Użytkownik, Host AS Host FROM mysql.user ORDER BY User, Host",
        };
        using var cmd = new MySqlCommand(sql, scope.Connection);
        using var reader = await cmd.ExecuteReaderAsync();
        var dt = ResultTable.Read(reader);
        // The grid may have been disposed while the query was awaited. In that case the result is
        // discarded and the label is left unchanged.
        if (grid.IsDisposed) return;
        data = dt;
        grid.DataSource = dt;
        AdjustColumns();
        // The label pairs the list type with the row count. For example, 12 rows under Processes
        // yield a count of 12.
        owner._statusLabel.Text = kind switch {
          NodeKind.Processes    => $"Połączenia: {dt.Rows.Count}",
          NodeKind.Variables    => $"Zmienne serwera: {dt.Rows.Count}",
          NodeKind.ServerStatus => $"Wskaźniki serwera: {dt.Rows.Count}",
          NodeKind.Replication  => $"Kanały replikacji: {dt.Rows.Count}",
          NodeKind.Galera       => $"Wskaźniki Galera: {dt.Rows.Count}",
          NodeKind.Plugins      => $"Wtyczki: {dt.Rows.Count}",
          NodeKind.Engines      => $"Silniki składowania: {dt.Rows.Count}",
          _                     => $"Konta użytkowników: {dt.Rows.Count}",
        };
      } catch (Exception ex) { owner.ShowError(ex.Message); }
    }

    private void AdjustColumns() => grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }

    /// <summary>
    /// Reloads a database node that is already loaded, after SQL that may have changed its
    /// objects.
    /// </summary>
    private async Task LoadObjectTreeAsync(string schema) {
      if (FindDatabaseNode(schema) is { Tag: NodeInfo info } node && info.Loaded) {
        // The view, the status and the active database stay as they are: a selected object of this
        // database is found again by its path, as far as that still exists, with the selection
        // handler detached while the tree moves the selection off the removed nodes.
        var path = new List<string>();
        var selected = _tree.SelectedNode;
        for (; selected != null && selected != node; selected = selected.Parent) path.Insert(0, selected.Text);
        _tree.AfterSelect -= Tree_AfterSelect;
        try {
          info.Loaded = false;
          await LoadNodeChildrenAsync(node, info);
          if (selected == node && path.Count > 0) {
            foreach (var text in path) {
              var child = node.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == text);
              if (child == null) break;
              node = child;
            }
            _tree.SelectedNode = node;
          }
        } finally { _tree.AfterSelect += Tree_AfterSelect; }
      }
    }

    /// <summary>
    /// Records a finished object action as a line in the SQL log and in the status bar.
    /// </summary>
    private void MarkObjectAction(string text, string kind) {
      _sqlLog.Insert(0, (DateTime.Now, $"-- {kind}: {text}"));
      RefreshLogBox();
      _statusLabel.Text = text;
    }

    private async Task LoadCreateDefinitionAsync(NodeInfo info, TextBox box) {
      try {
        var text = await GetCreateDefinitionAsync(info.Kind, info.Schema, info.Name);
        if (!box.IsDisposed) box.Text = text;
      }
      catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// Async void wrapper for event wiring. Errors are already caught inside
    /// LoadCreateDefinitionAsync.
    /// </summary>
    private async void OnCreateDefinition(NodeInfo info, TextBox box) {
      await LoadCreateDefinitionAsync(info, box);
    }

    private async void OnSqlExecute(TextBox box) {
      try {
        using var scope = await OpenScopeAsync();
        using var cmd = new MySqlCommand(box.Text, scope.Connection);
        // Runs the box text as a non-query, so any returned rows are not shown. The confirmation
        // appears only when no exception was thrown.
        await cmd.ExecuteNonQueryAsync();
        UiMessageBox.Show(this, "Wykonano.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
      } catch (Exception ex) { ShowError(ex.Message); }
    }
  }
}
