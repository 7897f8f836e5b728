/*
 * Tests the users panel of the main window, the users and privileges dialog and the account
 * queries of the database provider against a live server. The UI tests fill in the account dialogs
 * through handlers passed to Ui.Run. They check each change by reading mysql.user directly or by
 * signing in as the new account. Each test drops its accounts first so a leftover from an earlier
 * run does not break the add.
 */
using MySQLFront.Database;
using MySqlConnector;

namespace MySQLFront.Tests;

/// <summary>The users panel, the users and privileges dialog and the account queries.</summary>
public class UsersTests
{
    /// <summary>
    /// Searches every tool strip under root; First throws when no item has that text.
    /// </summary>
    static ToolStripItem Find(Control root, string text) =>
        Ui.All<ToolStrip>(root).SelectMany(s => s.Items.Cast<ToolStripItem>()).First(b => b.Text == text);

    static void Click(Form form, string text) => Ui.All<Button>(form).First(b => b.Text == text).PerformClick();

    /// <summary>
    /// Returns null once the account no longer exists, which is how the drop is detected.
    /// </summary>
    static object? MaxQuestions(string user) => TestDb.Scalar($"SELECT max_questions FROM mysql.user WHERE User='{user}'");

    [Fact]
    public void PanelAddsEditsAndDropsAccount()
    {
        string db = TestDb.NewSchema();
        TestDb.Exec("DROP USER IF EXISTS mf_panel; CREATE TABLE " + db + ".t (a INT)");
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            var tree = Ui.All<TreeView>(form).Single();
            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "Użytkownik");
            ListView List() => Ui.All<ListView>(form).Single();
            await Ui.Until(() => Ui.All<ListView>(form).Any());
            // Opens the UserForm that the second handler fills in: user, password, the test schema
            // as scope and the SELECT privilege.
            Find(List().Parent, "Dodaj użytkownika...").PerformClick();
            // The account is added without a host, so it is listed as mf_panel@%.
            await Ui.Until(() => List().Items.Cast<ListViewItem>().Any(i => i.Text == "mf_panel@%"));
            // The new account signs in with its password and reads the chosen database.
            using (var c = new MySqlConnection(new MySqlConnectionStringBuilder(TestDb.ConnectionString()) { UserID = "mf_panel", Password = "pw1" }.ConnectionString))
            {
                c.Open();
                Assert.Equal(0L, new MySqlCommand($"SELECT COUNT(*) FROM {db}.t", c).ExecuteScalar());
            }
            // The item is selected before each action because the actions work on the selected
            // account.
            List().Items.Cast<ListViewItem>().First(i => i.Text == "mf_panel@%").Selected = true;
            // The UserForm opened here is filled in by the third handler, which sets the first
            // limit to 7 and saves.
            Find(List().Parent, "Właściwości...").PerformClick();
            await Ui.Until(() => Convert.ToInt32(MaxQuestions("mf_panel")) == 7);
            // The list must also be reloaded, with the new limit in its third column.
            await Ui.Until(() => List().Items.Cast<ListViewItem>().Any(i => i.Text == "mf_panel@%" && i.SubItems[2].Text == "7"));
            List().Items.Cast<ListViewItem>().First(i => i.Text == "mf_panel@%").Selected = true;
            Find(List().Parent, "Usuń").PerformClick();
            await Ui.Until(() => MaxQuestions("mf_panel") == null);
        },
        f => Ui.Press(f, DialogResult.OK),
        f =>
        {
            // Returns false for any other form, so the add step is applied only to the user form.
            if (f is not UserForm u) return false;
            u._user.Text = "mf_panel";
            u._password.Text = "pw1";
            u._scope.SelectedItem = db;
            u._privileges.SetItemChecked(u._privileges.Items.IndexOf("SELECT"), true);
            Click(f, "Dodaj Użytkownika");
            return true;
        },
        f =>
        {
            if (f is not UserForm u) return false;
            u._limits[0].Value = 7;
            Click(f, "Zapisz");
            return true;
        },
        f => Ui.Press(f, DialogResult.Yes));
    }

    [Fact]
    public void DialogGrantsAndRevokesOnScopeAndDeletes()
    {
        string db = TestDb.NewSchema();
        TestDb.Exec("DROP USER IF EXISTS mf_dlg");
        string grants = "";
        // Set once the users dialog appears; the body waits until that dialog is disposed.
        Form? shown = null;
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            Ui.Menu(form, "&Baza danych", "&Właściwości", "Użytkownicy i uprawnienia...");
            await Ui.Until(() => shown?.IsDisposed == true, 60);
        },
        f => Ui.Press(f, DialogResult.OK),
        f =>
        {
            if (f is not MainForm.UsersForm users) return false;
            shown = f;
            // Queues the steps to run after the handler has returned, so the dialog is showing
            // while they click through it.
            f.BeginInvoke(new Action(async () =>
            {
                // Opens the EditUserDialog that the fourth handler fills in with mf_dlg@localhost
                // and a limit of 2 in its fourth field.
                Find(f, "Nowy...").PerformClick();
                var list = Ui.All<ListView>(f).Single();
                await Ui.Until(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == "mf_dlg@localhost"));
                list.Items.Cast<ListViewItem>().First(i => i.Text == "mf_dlg@localhost").Selected = true;
                // The scope is the dialog's only combo box.
                Ui.All<ComboBox>(f).Single().SelectedItem = db;
                users._privileges.SetItemChecked(users._privileges.Items.IndexOf("INSERT"), true);
                Click(f, "Nadaj wybrane uprawnienia");
                await Ui.Until(() => users._grants.Text.Contains($"GRANT INSERT ON `{db}`.*"));
                // Kept for the assertion after the run that the connection limit set in the edit
                // dialog shows in the grants.
                grants = users._grants.Text;
                Click(f, "Odbierz wszystkie");
                await Ui.Until(() => !users._grants.Text.Contains(db));
                Find(f, "Usuń").PerformClick();
                // The list must be non-empty as well, so a list that is still reloading is not
                // taken as proof of the delete.
                await Ui.Until(() => list.Items.Count > 0 && !list.Items.Cast<ListViewItem>().Any(i => i.Text == "mf_dlg@localhost"));
                // Closing the dialog disposes it, which ends the wait in the test body.
                f.Close();
            }));
            return true;
        },
        f =>
        {
            if (f is not EditUserDialog d) return false;
            d._user.Text = "mf_dlg";
            d._host.Text = "localhost";
            d._limits[3].Value = 2;
            Click(f, "OK");
            return true;
        },
        f => Ui.Press(f, DialogResult.Yes));
        Assert.Contains("MAX_USER_CONNECTIONS 2", grants);
        Assert.Null(TestDb.Scalar("SELECT 1 FROM mysql.user WHERE User='mf_dlg'"));
    }

    [Fact]
    public async Task AccountQueriesReadRolesLimitsAndExpiry()
    {
        // Sets up a role, an account with all four hourly limits, one whose password expires after
        // 30 days and one whose password never expires.
        TestDb.Exec("DROP ROLE IF EXISTS mf_role; DROP USER IF EXISTS mf_lim, mf_exp, mf_never; CREATE ROLE mf_role; " +
            "CREATE USER mf_lim IDENTIFIED BY 'x' WITH MAX_QUERIES_PER_HOUR 50 MAX_UPDATES_PER_HOUR 60 MAX_CONNECTIONS_PER_HOUR 70 MAX_USER_CONNECTIONS 3; " +
            "CREATE USER mf_exp PASSWORD EXPIRE INTERVAL 30 DAY; CREATE USER mf_never PASSWORD EXPIRE NEVER; FLUSH USER_RESOURCES");
        using var conn = TestDb.Open();
        var provider = await DatabaseProvider.DetectAsync(conn);
        // Accounts are keyed by their display text, name@host, while the role is shown by name
        // alone.
        var accounts = (await provider.GetUserAccountsAsync()).Users.ToDictionary(a => a.Display);
        Assert.True(accounts["mf_role"].IsRole);
        var lim = accounts["mf_lim@%"];
        Assert.Equal(new[] { 50, 60, 70, 3 }, new[] { lim.MaxQueriesPerHour, lim.MaxUpdatesPerHour, lim.MaxConnectionsPerHour, lim.MaxUserConnections });
        Assert.False(lim.IsRole || lim.PasswordNeverExpires);
        Assert.Null(lim.CredentialsExpire);
        // The expiry should be about 30 days from now, so one day of slack on either side is
        // allowed.
        Assert.InRange(accounts["mf_exp@%"].CredentialsExpire!.Value, DateTime.Now.AddDays(29), DateTime.Now.AddDays(31));
        Assert.True(accounts["mf_never@%"].PasswordNeverExpires);

        // Without access to mysql.user the panel gets the account's own grantee, read only.
        using (var own = new MySqlConnection(new MySqlConnectionStringBuilder(TestDb.ConnectionString()) { UserID = "mf_lim", Password = "x" }.ConnectionString))
        {
            await own.OpenAsync();
            var list = await (await DatabaseProvider.DetectAsync(own)).GetUserAccountsAsync();
            Assert.True(list.ReadOnlySource);
            Assert.Equal("mf_lim@%", Assert.Single(list.Users).Display);
        }
        // A failed setting is reported and the others still run.
        TestDb.Exec("DROP USER mf_lim");
        Assert.Equal(4, (await provider.SetUserSettingsAsync(lim, "")).Count);
    }
}
