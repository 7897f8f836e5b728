/*
 * The users panel's state (the same list view, header and account list that BuildUsersPanel
 * holds), its edit and drop actions, the full privileges view for a grid row, the role manager
 * and the Yes/No question that the users window asks through the main window.
 */
using MySQLFront.Database;

namespace MySQLFront;

public sealed partial class MainForm
{
    /// <summary>Stan ostatnio zbudowanego panelu użytkowników.</summary>
    private UsersPanelState? _usersPanel;

    private sealed partial class UsersPanelState
    {
        public MainForm owner = null!;
        public ListView list = null!;
        public Label header = null!;
        /// <summary>Ta sama lista co w panelu, w kolejności pozycji listy.</summary>
        public List<UserAccount> accounts = null!;

        public UserAccount? SelectedAccount() => list.SelectedIndices.Count == 1 ? accounts[list.SelectedIndices[0]] : null;
    }

    private Task EditUserAsync(UserAccount account) => _usersPanel?.EditAccountAsync(account) ?? Task.CompletedTask;

    // The panel passes its selected account, which is the one SelectedAccount() gives the state.
    private Task DropUserAsync(UserAccount account) => _usersPanel?.DropSelectedAccountAsync() ?? Task.CompletedTask;

    private bool Confirm(string text) =>
        UiMessageBox.Show(this, text, "MySQLFront", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>Uprawnienia serwerowe konta z zaznaczonego wiersza siatki (kolumny Użytkownik, Host).</summary>
    private async Task ManageSelectedUserPrivilegesAsync(DataGridView grid)
    {
        if (grid.CurrentRow is not { Index: >= 0 } row) return;
        try
        {
            var user = new MySqlUser(GridValue(grid, row.Index, "Użytkownik") ?? "", GridValue(grid, row.Index, "Host") ?? "%");
            await _provider!.GetUserPrivilegesAsync(user);
            using var form = new PrivilegesForm(user, true, (await _provider.GetActiveRolesAsync()).Contains("ROLE_ADMIN"));
            await form.LoadAsync();
            if (form.ShowDialog(this) == DialogResult.OK)
                Status("Zapisano uprawnienia serwerowe konta " + user.User + "@" + user.Host + ".");
        }
        catch (Exception e) { ShowError(e.Message); }
    }

    /// <summary>
    /// Menedżer ról: role serwera z ich SHOW GRANTS i tworzenie nowej roli (okno podaje
    /// potrzebne do tego uprawnienie, błąd serwera jest pokazywany).
    /// </summary>
    private async Task ManageRolesAsync(string privilege)
    {
        try
        {
            using var scope = await OpenScopeAsync();
            var provider = scope.Provider;
            using var form = new LocalizedForm
            {
                Text = "Role", Font = new Font("Segoe UI", 9F), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
                MinimizeBox = false, ShowIcon = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(560, 360),
            };
            var roles = new ListBox { Location = new Point(12, 12), Size = new Size(200, 300) };
            var grants = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Location = new Point(224, 12), Size = new Size(324, 300) };
            var add = new Button { Text = "Nowa rola...", Location = new Point(12, 320), Size = new Size(120, 28) };
            var close = new Button { Text = "Zamknij", DialogResult = DialogResult.Cancel, Location = new Point(458, 320), Size = new Size(90, 28) };
            var hint = new Label { Text = $"Tworzenie ról: uprawnienie {privilege} lub CREATE USER.", ForeColor = SystemColors.GrayText, Location = new Point(142, 320), Size = new Size(306, 32) };
            form.CancelButton = close;
            form.Controls.AddRange(new Control[] { roles, grants, add, close, hint });
            async Task LoadRolesAsync(string? selected)
            {
                roles.Items.Clear();
                foreach (var a in await provider.GetAccountsAsync())
                    if (a.IsRole) roles.Items.Add(a.User);
                roles.SelectedItem = selected;
            }
            roles.SelectedIndexChanged += async (_, _) =>
            {
                try
                {
                    grants.Text = roles.SelectedItem is string role
                        ? string.Join(Environment.NewLine, await provider.GetGrantsAsync(new UserAccount { User = role, IsRole = true }))
                        : "";
                }
                catch (Exception ex) { grants.Text = ex.Message; }
            };
            add.Click += async (_, _) =>
            {
                using var prompt = new PromptForm("Nowa rola", "Nazwa roli:", "");
                if (prompt.ShowDialog(form) != DialogResult.OK || prompt.Value.Trim().Length == 0) return;
                try
                {
                    await provider.CreateRoleAsync(prompt.Value.Trim());
                    await LoadRolesAsync(prompt.Value.Trim());
                    Status("Utworzono rolę " + prompt.Value.Trim() + ".");
                }
                catch (Exception ex)
                {
                    UiMessageBox.Show(form, "Nie udało się utworzyć roli:\n" + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            await LoadRolesAsync(null);
            form.ShowDialog(this);
            if (_usersPanel is not null) await _usersPanel.RefreshUsersListAsync();
        }
        catch (Exception e) { ShowError(e.Message); }
    }
}
