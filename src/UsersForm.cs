/*
 * The "Użytkownicy i uprawnienia" window: the account list (its logic and handlers live in
 * UsersForm.Accounts.cs), privileges granted and revoked per scope (a database or * for global),
 * and the selected account's SHOW GRANTS. EditUserDialog asks for the name, host, password and
 * limits of a new or changed account; the list logic saves them.
 */
using MySQLFront.Database;
using MySqlConnector;

namespace MySQLFront;

partial class MainForm
{
    internal sealed partial class UsersForm : LocalizedForm
    {
        /// <summary>
        /// Called on every OpenAsync, so each privilege operation connects with the string returned
        /// at that moment.
        /// </summary>
        private readonly Func<string> _connString;
        /// <summary>
        /// Item 0 is the bare *, so Scope can send the selected text unchanged as the scope for
        /// GRANT and REVOKE.
        /// </summary>
        private readonly ComboBox _scope = new() { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(8, 28), Width = 230 };
        /// <summary>
        /// GrantAsync reads only the checked items here. The checks are left in place after a
        /// grant.
        /// </summary>
        internal readonly CheckedListBox _privileges = new() { BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true, Location = new Point(8, 56), Size = new Size(230, 150) };
        /// <summary>
        /// Anchored on all four sides, so it widens with the bottom panel as the window is resized.
        /// </summary>
        internal readonly TextBox _grants = new()
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Location = new Point(250, 28),
            Size = new Size(600, 200), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
        };

        /// <summary>
        /// The connString delegate serves the grant, revoke and SHOW GRANTS work. The schemas fill
        /// the scope list after *. The account list itself is loaded in OnLoad through the owner.
        /// </summary>
        public UsersForm(Func<string> connString, List<string> schemas)
        {
            _connString = connString;
            Text = "Użytkownicy i uprawnienia";
            Font = new Font("Segoe UI", 9F);
            ShowIcon = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 600);

            var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            toolbar.Items.Add("Nowy...", null, AddClicked);
            toolbar.Items.Add("Właściwości...", null, EditClicked);
            toolbar.Items.Add("Usuń", null, DeleteClicked);
            toolbar.Items.Add(new ToolStripSeparator());
            toolbar.Items.Add("Odśwież", null, ReloadClicked);
            // Forwarded through the owner that OnLoad sets, so this entry acts only after the form
            // is loaded.
            toolbar.Items.Add("Napraw tabele uprawnień...", null, RepairPrivilegeTablesClicked);
            header = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Text = "Użytkownicy" };
            // MultiSelect is off, so SelectedAccount, which reads the first selected item, sees
            // the single chosen row.
            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            // The columns follow the order of the sub-items LoadAccountsAsync adds: display name,
            // never-expires flag, expiry, concurrent connections, updates per hour, queries per
            // hour.
            list.Columns.Add("Konto", 220);
            list.Columns.Add("Hasło nie wygasa", 110);
            list.Columns.Add("Hasło wygasa", 120);
            list.Columns.Add("Jednoczesnych połączeń", 150);
            list.Columns.Add("Modyfikacji/h", 100);
            list.Columns.Add("Zapytań/h", 100);
            list.MouseDown += ListMouseDown;
            list.DoubleClick += ListDoubleClick;
            list.KeyDown += ListKeyDown;
            // This also fires when the selection is removed, which clears the grants box. Each
            // change opens its own connection to read SHOW GRANTS.
            list.SelectedIndexChanged += async (_, _) => await ShowGrantsAsync();
            // ListMouseDown selects the row under the cursor on a right-click, so Properties and
            // Delete in this menu act on that row.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Nowy...", null, async (_, _) => await AddAccountAsync());
            menu.Items.Add("Właściwości...", null, async (_, _) => await EditSelectedAsync());
            menu.Items.Add("Usuń", null, async (_, _) => await DeleteAccountAsync());
            list.ContextMenuStrip = menu;

            // Sized before its anchored children are added, so they keep their distances to its edges.
            var bottom = new Panel { Dock = DockStyle.Bottom, Size = new Size(860, 280) };
            bottom.Controls.Add(new Label { Text = "Zakres (baza, * = globalnie):", AutoSize = true, Location = new Point(8, 8) });
            _scope.Items.Add("*");
            _scope.Items.AddRange(schemas.Cast<object>().ToArray());
            _scope.SelectedIndex = 0;
            bottom.Controls.Add(_scope);
            _privileges.Items.AddRange(DatabaseProvider.ScopePrivileges);
            bottom.Controls.Add(_privileges);
            // Placed below the privileges list, which ends at y 206 (56 + 150).
            var grant = new Button { Text = "Nadaj wybrane uprawnienia", Location = new Point(8, 212), Size = new Size(230, 28) };
            grant.Click += async (_, _) => await GrantAsync();
            var revoke = new Button { Text = "Odbierz wszystkie", Location = new Point(8, 244), Size = new Size(230, 28) };
            revoke.Click += async (_, _) => await RevokeAsync();
            bottom.Controls.Add(grant);
            bottom.Controls.Add(revoke);
            bottom.Controls.Add(new Label { Text = "Aktualne uprawnienia (SHOW GRANTS):", AutoSize = true, Location = new Point(250, 8) });
            bottom.Controls.Add(_grants);
            // Anchored bottom-right inside the panel. As the CancelButton it also closes the
            // window on Esc.
            var close = new Button { Text = "Zamknij", DialogResult = DialogResult.Cancel, Size = new Size(90, 28), Location = new Point(760, 244), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            bottom.Controls.Add(close);
            CancelButton = close;

            // Docking lays out later-added controls first, so the toolbar, header and bottom panel
            // claim their edges. The list, added first, fills what remains.
            Controls.Add(list);
            Controls.Add(bottom);
            Controls.Add(header);
            Controls.Add(toolbar);
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Shown by the main window, which does the account work (scopes, messages).
            owner = (MainForm)Owner;
            // Needs owner set on the line above, because LoadAccountsAsync opens its scope and
            // reports errors through it.
            await LoadAccountsAsync();
        }

        /// <summary>Połączenie na jedną operację na uprawnieniach (z parametrów bieżącej sesji).</summary>
        private async Task<DbScope> OpenAsync()
        {
            // Opens a fresh connection for each call. The caller owns the returned scope and
            // disposes it with await using.
            var conn = new MySqlConnection(_connString());
            await conn.OpenAsync();
            // The provider is detected on the connection just opened, so the server kind is known
            // before any grant statement is built.
            return new DbScope(conn, await DatabaseProvider.DetectAsync(conn));
        }

        /// <summary>
        /// The cast holds because every scope item is a string and the constructor sets
        /// SelectedIndex to 0.
        /// </summary>
        private string Scope => (string)_scope.SelectedItem;

        private async Task ShowGrantsAsync()
        {
            // With nothing selected, the box is cleared and no connection is opened.
            if (SelectedAccount is not { } account) { _grants.Text = ""; return; }
            try
            {
                await using var scope = await OpenAsync();
                // Each grant goes on its own line. On failure the exception message replaces the
                // grants in the box.
                _grants.Text = string.Join(Environment.NewLine, await scope.Provider.GetGrantsAsync(account));
            }
            catch (Exception ex) { _grants.Text = ex.Message; }
        }

        private async Task GrantAsync()
        {
            // Grant and revoke act only on the selected account and do nothing when there is none.
            if (SelectedAccount is not { } account) return;
            var privileges = _privileges.CheckedItems.Cast<string>().ToList();
            // This check runs before any connection is opened, so an empty choice costs no round
            // trip.
            if (privileges.Count == 0)
            {
                UiMessageBox.Show(this, "Zaznacz co najmniej jedno uprawnienie.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                await using var scope = await OpenAsync();
                // Sends every checked privilege for the selected scope, which is either * or a
                // database name.
                await scope.Provider.GrantAsync(account, privileges, Scope);
            }
            catch (Exception ex) { UiMessageBox.Show(this, "Nie udało się nadać uprawnień:\n" + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            // Runs after both success and failure, so the box shows the account's grants as the
            // server now reports them.
            await ShowGrantsAsync();
        }

        private async Task RevokeAsync()
        {
            if (SelectedAccount is not { } account) return;
            try
            {
                await using var scope = await OpenAsync();
                // Revokes everything on the chosen scope, whichever privileges are checked.
                await scope.Provider.RevokeAllAsync(account, Scope);
            }
            catch (Exception ex) { UiMessageBox.Show(this, "Nie udało się odebrać uprawnień:\n" + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            // Refreshes the grants box after both success and failure, as GrantAsync does.
            await ShowGrantsAsync();
        }
    }
}

/// <summary>Nazwa, host, hasło i limity nowego lub zmienianego konta.</summary>
public sealed class EditUserDialog : LocalizedForm
{
    /// <summary>
    /// Read only when OK is pressed. A set account passes its stored host and role flag into the
    /// result.
    /// </summary>
    private readonly UserAccount? _account;
    internal readonly TextBox _user = new() { BorderStyle = BorderStyle.FixedSingle, Width = 230 };
    internal readonly TextBox _host = new() { BorderStyle = BorderStyle.FixedSingle, Width = 230, Text = "%" };
    internal readonly TextBox _password = new() { BorderStyle = BorderStyle.FixedSingle, Width = 230, UseSystemPasswordChar = true };
    /// <summary>
    /// The same four limits and range as in UserForm. A Maximum of int.MaxValue keeps the (int)
    /// casts on OK in range.
    /// </summary>
    internal readonly NumericUpDown[] _limits = Enumerable.Range(0, 4).Select(_ => new NumericUpDown { Maximum = int.MaxValue, Width = 120 }).ToArray();

    /// <summary>Konto z okna (nazwa, host, limity), ważne po OK.</summary>
    public UserAccount User { get; private set; } = new();
    /// <summary>
    /// Returned exactly as typed, with no trim. An empty value is handed to the save unchanged.
    /// </summary>
    public string Password => _password.Text;

    public EditUserDialog(MainForm owner, UserAccount? account)
    {
        _account = account;
        Text = account is null ? "Nowy użytkownik" : "Właściwości — " + account.Display;
        // Copies the main window's font, so the owner must not be null.
        Font = owner.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 330);
        int y = 16;
        string[] labels = { "Użytkownik:", "Host:", "Hasło:", "Zapytań na godzinę:", "Modyfikacji na godzinę:", "Połączeń na godzinę:", "Jednoczesnych połączeń:" };
        Control[] fields = { _user, _host, _password, _limits[0], _limits[1], _limits[2], _limits[3] };
        // Seven rows 32 pixels apart start at 16, so the last row sits at 208 and y ends at 240,
        // where the hint label goes.
        for (int i = 0; i < fields.Length; i++, y += 32)
        {
            Controls.Add(new Label { Text = labels[i], AutoSize = true, Location = new Point(16, y + 3) });
            fields[i].Location = new Point(180, y);
            Controls.Add(fields[i]);
        }
        Controls.Add(new Label { Text = "0 = bez ograniczenia (domyślnie).", AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(16, y) });
        if (account is not null)
        {
            _user.Text = account.User;
            _host.Text = account.Host;
            _user.ReadOnly = _host.ReadOnly = true;
            // Roles have no password or limits.
            foreach (Control c in _limits.Append<Control>(_password)) c.Enabled = !account.IsRole;
            // Limits are loaded for roles too and only disabled, so OK returns the stored values.
            _limits[0].Value = account.MaxQueriesPerHour;
            _limits[1].Value = account.MaxUpdatesPerHour;
            _limits[2].Value = account.MaxConnectionsPerHour;
            _limits[3].Value = account.MaxUserConnections;
            // 16 + 2 * 32 + 3 is 83, the password label's height. At x 416 the hint sits just
            // right of the 230-wide box, which ends at 410.
            Controls.Add(new Label { Text = "(bez zmiany)", AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(416, 16 + 2 * 32 + 3) });
        }
        var ok = new Button { Text = "OK", Width = 100, Height = 30, Location = new Point(294, 286) };
        // The button has no DialogResult, so a blank name leaves the dialog open. User is built
        // only after the name passes.
        ok.Click += (_, _) =>
        {
            if (_user.Text.Trim().Length == 0)
            {
                UiMessageBox.Show(this, "Podaj nazwę użytkownika.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A blank host becomes % for a new account. An edited account keeps its stored host
            // and role flag.
            User = new UserAccount
            {
                User = _user.Text.Trim(), Host = _account?.Host ?? (_host.Text.Trim() is { Length: > 0 } h ? h : "%"), IsRole = _account?.IsRole == true,
                MaxQueriesPerHour = (int)_limits[0].Value, MaxUpdatesPerHour = (int)_limits[1].Value,
                MaxConnectionsPerHour = (int)_limits[2].Value, MaxUserConnections = (int)_limits[3].Value,
            };
            DialogResult = DialogResult.OK;
        };
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(410, 286) };
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(ok);
        Controls.Add(cancel);
    }
}
