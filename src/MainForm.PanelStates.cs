/*
 * Two nested panel states of the main window. The first loads server accounts and roles into a
 * list view, opens an edit dialog, and drops an account after a Yes answer. The second filters a
 * grid of client connections by its first column and ends the selected connection with KILL after
 * confirmation. Each database action opens a scope from the owner, runs its work, then reloads the
 * affected view. Any exception is caught and passed to the owner's error display instead of
 * leaving the method.
 */
using System.Data;
using MySQLFront.Database;
using MySqlConnector;

namespace MySQLFront;

public sealed partial class MainForm : LocalizedForm
{
    /// <summary>
    /// Stan panelu kont serwera: lista kont i ról, edycja oraz usuwanie.
    /// </summary>
    private sealed partial class UsersPanelState
    {
        /// <summary>
        /// Odśwież listę kont serwera pobieraną przez Provider.GetAccountsAsync.
        /// </summary>
        internal async Task RefreshUsersListAsync()
        {
            try
            {
                using var scope = await owner.OpenScopeAsync();
                var accounts = await scope.Provider.GetAccountsAsync();
                // The awaits above can finish after the window has closed, so a disposed list is
                // left untouched.
                if (list.IsDisposed) return;
                // The cached accounts are replaced only after a successful fetch, so a failed
                // fetch keeps the previous cache and list items.
                this.accounts.Clear();
                this.accounts.AddRange(accounts);
                list.BeginUpdate();
                list.Items.Clear();
                foreach (var a in accounts)
                {
                    var item = new ListViewItem(a.Display) { Tag = a, ImageKey = a.IsRole ? IconRole : IconUsers };
                    item.SubItems.Add(a.IsRole ? "rola" : "konto");
                    // A limit of zero means no limit: 0 shows "bez limitu", while 500 shows "500".
                    // The next column uses the same rule.
                    item.SubItems.Add(a.MaxQueriesPerHour == 0 ? "bez limitu" : a.MaxQueriesPerHour.ToString());
                    item.SubItems.Add(a.MaxUserConnections == 0 ? "bez limitu" : a.MaxUserConnections.ToString());
                    list.Items.Add(item);
                }
                list.EndUpdate();
                header.Text = $"Użytkownik ({accounts.Count})";
                owner._statusLabel.Text = $"Konta serwera: {accounts.Count}";
            }
            catch (Exception ex) { owner.ShowError(ex.Message); }
        }

        /// <summary>
        /// Edycja konta w formularzu UserForm; po zatwierdzeniu lista jest odświeżana.
        /// </summary>
        internal async Task EditAccountAsync(UserAccount account)
        {
            try
            {
                using var scope = await owner.OpenScopeAsync();
                var databases = await scope.Provider.GetDatabasesAsync(SystemSchemas);
                // The scope is disposed only when the method ends, so its connection stays open
                // while the modal dialog is shown and during the refresh.
                using var form = new UserForm(scope.Provider, databases, account);
                // The list is reloaded only when the dialog returns OK, so cancelling leaves it as
                // it was.
                if (form.ShowDialog(owner) == DialogResult.OK)
                    await RefreshUsersListAsync();
            }
            catch (Exception ex) { owner.ShowError(ex.Message); }
        }

        /// <summary>
        /// Usuwanie konta/roli (DROP USER … / DROP ROLE …) po potwierdzeniu.
        /// </summary>
        internal async Task DropSelectedAccountAsync()
        {
            if (SelectedAccount() is not UserAccount account)
                return;
            var kind = account.IsRole ? "rolę" : "użytkownika";
            if (UiMessageBox.Show(owner, $"Czy na pewno usunąć {kind} „{account.Display}”?",
                    "MySQLFront", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                using var scope = await owner.OpenScopeAsync();
                // A role is dropped by its escaped name alone. A user is dropped by the user@host
                // pair of escaped literals, because the same user name can exist for several
                // hosts.
                var sql = account.IsRole
                    ? "DROP ROLE " + Sql.EscapeId(account.User)
                    : "DROP USER " + Sql.EscapeLiteral(account.User) + "@" + Sql.EscapeLiteral(account.Host);
                using var cmd = new MySqlCommand(sql, scope.Connection);
                await cmd.ExecuteNonQueryAsync();
                await RefreshUsersListAsync();
            }
            catch (Exception ex) { owner.ShowError(ex.Message); }
        }
    }

    private sealed partial class SystemPanelState
    {
        public DataGridView grid = null!;
        public ToolStripTextBox filter = null!;
        public MainForm owner = null!;
        public NodeKind kind;
        public DataTable? data;

        /// <summary>
        /// Filtruje wiersze po pierwszej kolumnie (LIKE), ze znakami specjalnymi
        /// wpisanego tekstu zamienionymi na literały.
        /// </summary>
        internal void ApplyFilter()
        {
            // The filter works only when the grid is bound directly to a DataTable.
            if (grid.DataSource is not DataTable t) return;
            // The quote is doubled to stay inside the quoted filter string, and the LIKE wildcards
            // and bracket are wrapped in brackets. For example, typing 50% becomes 50[%], so only
            // a literal percent sign matches.
            var text = filter.Text.Trim().Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
            // Empty text or a table without columns clears the filter and shows every row.
            t.DefaultView.RowFilter = text.Length == 0 || t.Columns.Count == 0
                ? "" : $"[{t.Columns[0].ColumnName}] LIKE '%{text}%'";
        }

        internal async void HandleRefreshClick(object? s, EventArgs e)
        {
            await RefreshAsync();
        }

        /// <summary>
        /// Zakończenie wybranego połączenia klienta (KILL) po potwierdzeniu.
        /// </summary>
        internal async void HandleKillConnectionClick(object? s, EventArgs e)
        {
            if (grid.CurrentRow?.DataBoundItem is not DataRowView rowView) return;
            // The first column of the current row is taken as the connection identifier, and an
            // empty value ends the handler without asking.
            var connectionId = Convert.ToString(rowView.Row[0]);
            if (string.IsNullOrEmpty(connectionId)) return;

            if (UiMessageBox.Show(owner, $"Zakończyć połączenie o identyfikatorze {connectionId}?",
                    "MySQLFront",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            try
            {
                using var scope = await owner.OpenScopeAsync();
                // The identifier is converted to a number before it goes into the statement. A
                // non-numeric value throws and is reported through the catch below.
                using var cmd = new MySqlCommand($"KILL {Convert.ToInt64(connectionId)}", scope.Connection);
                await cmd.ExecuteNonQueryAsync();
                await RefreshAsync();
            }
            catch (Exception ex) { owner.ShowError(ex.Message); }
        }

        internal async void HandleUsersSelected(object? s, EventArgs e)
        {
            await owner.OpenUsersFormAsync();
        }

        internal async void HandleUsersCellDoubleClick(object? s, DataGridViewCellEventArgs e)
        {
            await owner.OpenUsersFormAsync();
        }

        internal void HandleFilterChanged(object? s, EventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// This returns the stored table, which stays null until something assigns it.
        /// </summary>
        internal DataTable? GetData()
        {
            return data;
        }
    }
}
