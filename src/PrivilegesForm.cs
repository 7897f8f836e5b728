/*
 * Full view of an account's server-level (ON *.*) privileges: LoadAsync lists the privileges the
 * server names in SHOW PRIVILEGES and ticks the ones the account holds. On save the newly ticked
 * ones are granted, the unticked ones revoked, the two limits and PASSWORD EXPIRE set, each as its
 * own statement; what failed is shown and the dialog stays open, and what succeeded stays saved.
 */
using MySQLFront.Database;
using MySqlConnector;

namespace MySQLFront;

/// <summary>Uprawnienia globalne konta (widok pełny).</summary>
public sealed class PrivilegesForm : LocalizedForm
{
    private readonly MySqlUser _user;
    private readonly bool _roleAdmin;
    internal readonly CheckedListBox _privileges = new() { BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true, Dock = DockStyle.Fill, MultiColumn = true, ColumnWidth = 210 };
    internal readonly NumericUpDown _maxQuestions = new() { Maximum = int.MaxValue, Width = 120, Location = new Point(180, 16) };
    internal readonly NumericUpDown _maxConnections = new() { Maximum = int.MaxValue, Width = 120, Location = new Point(180, 50) };
    private readonly CheckBox _expired = new() { Text = "Hasło wygasło (PASSWORD EXPIRE)", AutoSize = true, Location = new Point(12, 40) };

    /// <param name="editable">Czy można zmieniać i zapisywać.</param>
    /// <param name="roleAdmin">Czy sesja ma ROLE_ADMIN (tylko wtedy można je nadać).</param>
    public PrivilegesForm(MySqlUser user, bool editable, bool roleAdmin)
    {
        _user = user;
        _roleAdmin = roleAdmin;
        Text = "Uprawnienia — " + user.User + "@" + user.Host;
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 470);

        Controls.Add(new Label { Text = user.User + "@" + user.Host, AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(12, 14) });
        // An expired password can only be renewed with a new password, so it cannot be unticked here.
        _expired.Checked = user.PasswordExpired;
        _expired.Enabled = editable && !user.PasswordExpired;
        Controls.Add(_expired);
        var tabs = new TabControl { Location = new Point(12, 70), Size = new Size(456, 340) };
        var rights = new TabPage("Prawa");
        rights.Controls.Add(_privileges);
        var limits = new TabPage("Limity");
        limits.Controls.Add(new Label { Text = "Zapytań na godzinę:", AutoSize = true, Location = new Point(12, 19) });
        limits.Controls.Add(new Label { Text = "Jednoczesnych połączeń:", AutoSize = true, Location = new Point(12, 53) });
        limits.Controls.Add(new Label { Text = "0 = bez ograniczenia (domyślnie).", AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(12, 90) });
        _maxQuestions.Value = user.MaxQuestions;
        _maxConnections.Value = user.MaxUserConnections;
        limits.Controls.Add(_maxQuestions);
        limits.Controls.Add(_maxConnections);
        tabs.TabPages.Add(rights);
        tabs.TabPages.Add(limits);
        Controls.Add(tabs);
        _privileges.Enabled = _maxQuestions.Enabled = _maxConnections.Enabled = editable;

        var ok = new Button { Text = "Zapisz", Width = 100, Height = 30, Location = new Point(262, 426), Enabled = editable };
        ok.Click += async (_, _) => await SaveAsync();
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(378, 426) };
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(ok);
        Controls.Add(cancel);
    }

    /// <summary>Wypełnia listę uprawnieniami z SHOW PRIVILEGES i zaznacza posiadane.</summary>
    public async Task LoadAsync()
    {
        using var cmd = new MySqlCommand("SHOW PRIVILEGES", _user.Provider!.Connection);
        using var r = await cmd.ExecuteReaderAsync();
        _privileges.Items.Clear();
        while (await r.ReadAsync())
        {
            string name = r.GetString(0).ToUpperInvariant();
            // USAGE means none, GRANT OPTION and PROXY are not granted ON *.* by name.
            if (name is "USAGE" or "GRANT OPTION" or "PROXY" || (name == "ROLE_ADMIN" && !_roleAdmin)) continue;
            _privileges.Items.Add(name, _user.Privileges.Contains(name));
        }
    }

    private async Task SaveAsync()
    {
        var provider = _user.Provider!;
        string account = DatabaseProvider.AccountName(_user.User, _user.Host);
        var wanted = _privileges.CheckedItems.Cast<string>().ToList();
        var grant = wanted.Except(_user.Privileges).ToList();
        var revoke = _user.Privileges.Where(p => _privileges.Items.Contains(p) && !wanted.Contains(p)).ToList();
        var errors = new List<string>();
        async Task<bool> Run(string sql, params (string Name, object Value)[] values)
        {
            try
            {
                using var cmd = new MySqlCommand(sql, provider.Connection);
                foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value);
                await cmd.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception e) { errors.Add(e.Message); return false; }
        }
        // Each step that succeeds moves the loaded state on, so a second save repeats only what failed.
        if (grant.Count > 0 && await Run($"GRANT {string.Join(", ", grant)} ON *.* TO {account}"))
            _user.Privileges.AddRange(grant);
        if (revoke.Count > 0 && await Run($"REVOKE {string.Join(", ", revoke)} ON *.* FROM {account}"))
            _user.Privileges.RemoveAll(revoke.Contains);
        if (_maxQuestions.Value != _user.MaxQuestions && await Run($"ALTER USER {account} WITH MAX_QUERIES_PER_HOUR @v", ("@v", (int)_maxQuestions.Value)))
            _user.MaxQuestions = (int)_maxQuestions.Value;
        if (_maxConnections.Value != _user.MaxUserConnections && await Run($"ALTER USER {account} WITH MAX_USER_CONNECTIONS @v", ("@v", (int)_maxConnections.Value)))
            _user.MaxUserConnections = (int)_maxConnections.Value;
        if (_expired.Checked && !_user.PasswordExpired && await Run($"ALTER USER {account} PASSWORD EXPIRE"))
            _user.PasswordExpired = true;
        if (errors.Count == 0)
            DialogResult = DialogResult.OK;
        else
            UiMessageBox.Show(this, "Nie udało się zapisać zmian:\n" + string.Join("\n", errors), "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
