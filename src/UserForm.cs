/*
 * Adds or edits a server account. A new account gets its name, host, password, sign-in method,
 * REQUIRE SSL, ACCOUNT LOCK and limits in one CREATE USER, then the checked privileges on the chosen
 * scope in one GRANT. An existing account gets its password (when typed) and limits through
 * SetUserSettingsAsync, whose failed steps are shown while the others stay saved, and shows its
 * SHOW GRANTS. The form saves through the provider it is given and closes with OK once saved.
 */
using MySQLFront.Database;

namespace MySQLFront;

/// <summary>Nowe konto lub właściwości istniejącego (limity, hasło).</summary>
public sealed class UserForm : LocalizedForm
{
    /// <summary>
    /// Every save and the SHOW GRANTS read go through this provider. The form opens no connection
    /// of its own.
    /// </summary>
    private readonly DatabaseProvider _provider;
    /// <summary>
    /// Null means a new account is created. Otherwise this account is edited, and the constructor,
    /// OnLoad and SaveAsync all branch on it.
    /// </summary>
    private readonly UserAccount? _account;
    internal readonly TextBox _user = new() { BorderStyle = BorderStyle.FixedSingle, Width = 250 };
    internal readonly TextBox _host = new() { BorderStyle = BorderStyle.FixedSingle, Width = 250, Text = "%" };
    internal readonly TextBox _password = new() { BorderStyle = BorderStyle.FixedSingle, Width = 250, UseSystemPasswordChar = true };
    private readonly ComboBox _method = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    private readonly CheckBox _ssl = new() { Text = "Wymagaj szyfrowanego połączenia (REQUIRE SSL)", AutoSize = true };
    private readonly CheckBox _locked = new() { Text = "Konto zablokowane (ACCOUNT LOCK)", AutoSize = true };
    internal readonly ComboBox _scope = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    internal readonly CheckedListBox _privileges = new() { BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true };
    /// <summary>
    /// Four limit boxes in a fixed order: queries, updates and connections per hour, then
    /// concurrent connections. Maximum is int.MaxValue and the minimum stays at its default of 0,
    /// so the (int) casts in SaveAsync always fit.
    /// </summary>
    internal readonly NumericUpDown[] _limits = Enumerable.Range(0, 4).Select(_ => new NumericUpDown { Maximum = int.MaxValue, Width = 120 }).ToArray();
    private readonly TextBox _grants = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };

    public UserForm(DatabaseProvider provider, List<string> databases, UserAccount? account)
    {
        _provider = provider;
        _account = account;
        bool add = account is null;
        Text = add ? "Nowy użytkownik" : "Właściwości — " + account!.Display;
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 430);

        var tabs = new TabControl { Location = new Point(12, 12), Size = new Size(456, 360) };
        var general = new TabPage("Ogólne");
        int y = 16;
        Row(general, "Użytkownik:", _user, ref y);
        Row(general, "Host:", _host, ref y);
        Row(general, "Hasło:", _password, ref y);
        if (add)
        {
            _method.Items.Add("(domyślna serwera)");
            // Index 0 stands for the server's default method, and SaveAsync sends null for it. The
            // two named methods depend on whether the server is MariaDB.
            _method.Items.AddRange(provider.Version.Kind == ServerKind.MariaDb
                ? new object[] { "mysql_native_password", "ed25519" }
                : new object[] { "caching_sha2_password", "mysql_native_password" });
            _method.SelectedIndex = 0;
            Row(general, "Metoda logowania:", _method, ref y);
            // Four rows at 16, 50, 84 and 118 leave y at 152, so the check boxes go at 152 and
            // 180.
            _ssl.Location = new Point(12, y);
            _locked.Location = new Point(12, y + 28);
            general.Controls.Add(_ssl);
            general.Controls.Add(_locked);
        }
        else
        {
            // Name and host stay as they are; an empty password keeps the old one.
            _user.Text = account!.User;
            _host.Text = account.Host;
            _user.ReadOnly = _host.ReadOnly = true;
            // After the three rows y is 118, so this hint sits just below the password box at 84.
            general.Controls.Add(new Label { Text = "(bez zmiany)", AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(180, y) });
            // Roles have no password or limits.
            _password.Enabled = !account.IsRole;
        }
        tabs.TabPages.Add(general);

        // Privileges are chosen only when creating. An existing account gets no rights tab, and
        // its grants are shown read-only on the SHOW GRANTS tab instead.
        if (add)
        {
            var rights = new TabPage("Prawa");
            y = 16;
            // The first item is a display label. SaveAsync maps index 0 to the * scope rather than
            // sending this text.
            _scope.Items.Add("* (globalnie)");
            _scope.Items.AddRange(databases.Cast<object>().ToArray());
            _scope.SelectedIndex = 0;
            Row(rights, "Zakres:", _scope, ref y);
            _privileges.Items.AddRange(DatabaseProvider.ScopePrivileges);
            _privileges.Location = new Point(12, y);
            _privileges.Size = new Size(420, 270);
            rights.Controls.Add(_privileges);
            tabs.TabPages.Add(rights);
        }

        // Built for every new account and for existing accounts that are not roles.
        if (account is null || !account.IsRole)
        {
            var limits = new TabPage("Limity");
            y = 16;
            string[] labels = { "Zapytań na godzinę:", "Modyfikacji na godzinę:", "Połączeń na godzinę:", "Jednoczesnych połączeń:" };
            // A new account starts every limit at 0, the no-limit value.
            int[] values = account is null ? new int[4]
                : new[] { account.MaxQueriesPerHour, account.MaxUpdatesPerHour, account.MaxConnectionsPerHour, account.MaxUserConnections };
            for (int i = 0; i < 4; i++)
            {
                _limits[i].Value = values[i];
                Row(limits, labels[i], _limits[i], ref y);
            }
            limits.Controls.Add(new Label { Text = "0 = bez ograniczenia (domyślnie).", AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(12, y) });
            tabs.TabPages.Add(limits);
        }

        if (!add)
        {
            var grants = new TabPage("Aktualne uprawnienia (SHOW GRANTS)");
            grants.Controls.Add(_grants);
            tabs.TabPages.Add(grants);
        }
        Controls.Add(tabs);

        var ok = new Button { Text = add ? "Dodaj Użytkownika" : "Zapisz", Width = 130, Height = 30, Location = new Point(232, 386) };
        // The button has no DialogResult, so the form stays open until SaveAsync sets OK. A failed
        // create or an empty name leaves it open.
        ok.Click += async (_, _) => await SaveAsync();
        // Cancel closes through its DialogResult without any server call.
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(378, 386) };
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(ok);
        Controls.Add(cancel);
    }

    /// <summary>
    /// Declared async void because it overrides the load event method. Only an existing account
    /// fetches its grants, and a failure is written into the grants box instead of a message box.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (_account is null) return;
        try { _grants.Text = string.Join(Environment.NewLine, await _provider.GetGrantsAsync(_account)); }
        catch (Exception ex) { _grants.Text = ex.Message; }
    }

    /// <summary>
    /// Lays out one labelled row: the label at x 12 and y+3, the control at x 180 and y. It then
    /// moves y down 34 pixels for the next row.
    /// </summary>
    private static void Row(Control page, string label, Control control, ref int y)
    {
        page.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(12, y + 3) });
        control.Location = new Point(180, y);
        page.Controls.Add(control);
        y += 34;
    }

    private async Task SaveAsync()
    {
        // When editing, Host comes from the stored account, because the box is read-only then. For
        // a new account a blank host becomes %. The limits are read from the boxes even when the
        // limits tab was not built.
        var user = new UserAccount
        {
            User = _user.Text.Trim(), Host = _account?.Host ?? (_host.Text.Trim() is { Length: > 0 } h ? h : "%"), IsRole = _account?.IsRole == true,
            MaxQueriesPerHour = (int)_limits[0].Value, MaxUpdatesPerHour = (int)_limits[1].Value,
            MaxConnectionsPerHour = (int)_limits[2].Value, MaxUserConnections = (int)_limits[3].Value,
        };
        // The edit path always closes with OK, because steps that succeeded are already saved. Any
        // failure messages are shown first.
        if (_account is not null)
        {
            List<string> errors;
            try { errors = await _provider.SetUserSettingsAsync(user, _password.Text); }
            catch (Exception ex) { errors = new() { ex.Message }; }
            if (errors.Count > 0)
                UiMessageBox.Show(this, "Nie udało się zapisać zmian:\n" + string.Join("\n", errors), "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.OK;
            return;
        }
        // Only new accounts reach this check. An edited name is filled in and read-only.
        if (user.User.Length == 0)
        {
            UiMessageBox.Show(this, "Podaj nazwę użytkownika.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The method is null for index 0, so the server default applies. Otherwise the
            // selected method name is passed.
            await _provider.CreateUserAsync(user, _password.Text, _method.SelectedIndex > 0 ? (string)_method.SelectedItem : null, _ssl.Checked, _locked.Checked);
        }
        catch (Exception ex)
        {
            // Nothing was created, so the dialog stays open for a correction.
            UiMessageBox.Show(this, "Nie udało się utworzyć użytkownika:\n" + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // With no item checked, no GRANT is sent and the new account keeps only what CREATE USER
        // gave it.
        var privileges = _privileges.CheckedItems.Cast<string>().ToList();
        try
        {
            if (privileges.Count > 0)
                await _provider.GrantAsync(user, privileges, _scope.SelectedIndex == 0 ? "*" : (string)_scope.SelectedItem);
        }
        catch (Exception ex)
        {
            // The account exists already; only the grant is reported.
            UiMessageBox.Show(this, "Nie udało się nadać uprawnień:\n" + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Reached after a successful create whether or not the grant worked.
        DialogResult = DialogResult.OK;
    }
}
