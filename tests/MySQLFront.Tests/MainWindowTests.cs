/*
 * Drives the main window end to end on the shared window thread through Ui.Run, which hands each
 * modal dialog the code opens to the next answer lambda after the body. Open shows a new MainForm.
 * ConnectedAsync first saves a single session for the test server, then waits for the status bar
 * to report a connection. The tests cover menus, view modes and the side panel, editing and saving
 * sessions, and connecting, disconnecting and a failed login. They check status text, the tree and
 * the dialog texts the answers capture.
 */
namespace MySQLFront.Tests;

/// <summary>The main window as a user starts and drives it.</summary>
public class MainWindowTests
{
    /// <summary>
    /// Show, not ShowDialog, so the test body keeps running while Ui's timer answers any modal
    /// dialog the window opens.
    /// </summary>
    internal static MainForm Open()
    {
        var form = new MainForm();
        form.Show();
        return form;
    }

    /// <summary>Starts the program with one saved session for the test server and opens it.</summary>
    internal static async Task<MainForm> ConnectedAsync()
    {
        // Overwrites the stored sessions so that exactly one exists; the caller's first answer has
        // to deal with the session dialog that appears at start.
        SessionStore.Save(new List<Account> { TestDb.Account() });
        var form = Open();
        // Polls every 100 ms, for up to 30 seconds by Ui.Until's default.
        await Ui.Until(() => Ui.Status(form).StartsWith("Połączono:"));
        return form;
    }

    [Fact]
    public void StartShowsWindowSessionDialogHelpAndModes()
    {
        // With no session file, the answers below are used in order: the sessions dialog (kept
        // open, its reference saved), the "Dodaj sesję" dialog, the options dialog, and the two
        // help message boxes.
        File.Delete(SessionStore.FilePath);
        Form? sessions = null;
        string? added = null;
        var messages = new List<string>();
        Ui.Run(async () =>
        {
            var form = Open();
            // Waits until the add dialog has been answered and the sessions dialog has closed, so
            // the menus below act on the main window.
            await Ui.Until(() => added != null && !sessions!.Visible);
            Assert.Equal("Dodaj sesję", added);
            Assert.Equal(8, form.MainMenuStrip!.Items.Count);
            Assert.Single(Ui.All<TreeView>(form));
            Assert.Single(Ui.All<SqlEditor>(form));

            // The keys (the menu shortcuts) go on reaching the window when the focused editor is taken away.
            Ui.All<SqlEditor>(form).Single().Focus();
            Ui.Menu(form, "&Widok", "&Obiekty");
            Assert.Empty(Ui.All<SqlEditor>(form));
            Assert.True(form.ContainsFocus);
            Assert.Contains(Ui.All<Label>(form), l => l.Text.StartsWith("Wybierz bazę danych"));
            Ui.Menu(form, "&Widok", "&Dane");
            Assert.Contains(Ui.All<Label>(form), l => l.Text.StartsWith("Wybierz tabelę lub widok"));
            // Brings the editor back through the toolbar rather than the menu, searching the
            // buttons of every ToolStrip.
            Ui.All<ToolStrip>(form).SelectMany(s => s.Items.OfType<ToolStripButton>()).First(b => b.Text == "Edytor SQL").PerformClick();
            Assert.Single(Ui.All<SqlEditor>(form));

            var split = Ui.All<SplitContainer>(form).First();
            // The same entry toggles the tree pane, so a second click restores it.
            Ui.Menu(form, "&Widok", "&Panel boczny", "Drzewo obiektów");
            Assert.True(split.Panel1Collapsed);
            Ui.Menu(form, "&Widok", "&Panel boczny", "Drzewo obiektów");
            Assert.False(split.Panel1Collapsed);
            // Saved settings give the editor a new font, not a new size.
            Ui.Menu(form, "&Ustawienia", "Ustawienia programu...");
            Assert.True(Ui.All<SqlEditor>(form).Single().Height > 100);

            // Both boxes are answered by the last two answers, which record their texts in order:
            // messages[0] from the index and messages[1] from the info box.
            Ui.Menu(form, "&Pomoc", "&Indeks...");
            Ui.Menu(form, "&Pomoc", "&Informacje...");
            Assert.Contains("F12 — Otwórz sesję", messages[0]);
            Assert.Contains("Bieżący serwer: brak połączenia", messages[1]);
        },
        f => { sessions = f; return true; },
        f =>
        {
            added = f.Text;
            // Queued, so the sessions dialog gets Cancel only after this answer has cancelled the
            // add dialog and returned.
            sessions!.BeginInvoke(new Action(() => sessions.DialogResult = DialogResult.Cancel));
            return Ui.Press(f, DialogResult.Cancel);
        },
        f => Ui.Press(f, DialogResult.OK),
        f => { messages.Add(Ui.Texts(f)); return Ui.Press(f, DialogResult.OK); },
        f => { messages.Add(Ui.Texts(f)); return Ui.Press(f, DialogResult.OK); });
    }

    [Fact]
    public void SessionsAreEditedDeletedAndSurviveRestart()
    {
        // Both sessions are saved first, and the dialog below edits the same list instance.
        var first = TestDb.Account();
        first.Name = "pierwsza";
        first.Password = "tajne-hasło";
        var second = TestDb.Account();
        second.Name = "druga";
        var accounts = new List<Account> { first, second };
        SessionStore.Save(accounts);
        Ui.Run(() =>
        {
            // Properties opens the property dialog (first answer), its certificates button opens a
            // nested dialog (second answer), and Delete asks for a confirmation that is answered
            // Yes (third answer).
            var dialog = new SessionForm(accounts);
            dialog.Show();
            var list = Ui.All<ListView>(dialog).Single();
            list.Items[0].Selected = true;
            Ui.All<Button>(dialog).First(b => b.Text == "Właściwości...").PerformClick();
            list.Items[1].Selected = true;
            Ui.All<Button>(dialog).First(b => b.Text == "Usuń").PerformClick();
            dialog.Close();
            return Task.CompletedTask;
        },
        f =>
        {
            // Queued so that this answer returns before the certificates dialog opens, leaving the
            // timer free to hand that dialog to the next answer.
            f.BeginInvoke(new Action(() =>
            {
                Ui.All<Button>(f).First(b => b.Text == "Certyfikaty i limity...").PerformClick();
                // Finds the host box by its current text, which assumes no earlier box holds the
                // same text.
                Ui.All<TextBox>(f).First(t => t.Text == first.Host).Text = "localhost";
                Ui.Press(f, DialogResult.OK);
            }));
            return true;
        },
        f =>
        {
            Ui.All<TextBox>(f).First().Text = "/etc/ssl/ca.pem";
            Ui.All<NumericUpDown>(f).First().Value = 42;
            return Ui.Press(f, DialogResult.OK);
        },
        f => Ui.Press(f, DialogResult.Yes));

        // Only the first session survives the delete, and its edits were written to the store.
        var kept = Assert.Single(SessionStore.Load());
        Assert.Equal(("pierwsza", "localhost", "tajne-hasło", "/etc/ssl/ca.pem", 42),
            (kept.Name, kept.Host, kept.Password, kept.SslCa, kept.ConnectionTimeout));
        // The password loads back correctly, yet its plain text does not appear in the file.
        Assert.DoesNotContain("tajne", File.ReadAllText(SessionStore.FilePath));
    }

    [Fact]
    public void ConnectFillsTreeDisconnectEmptiesItAndFailedConnectStaysDisconnected()
    {
        string? error = null;
        Ui.Run(async () =>
        {
            var form = await ConnectedAsync();
            Assert.Contains("MariaDB", Ui.Status(form));
            // Connecting writes LastLogin into the stored session.
            Assert.NotNull(SessionStore.Load()[0].LastLogin);
            var tree = Ui.All<TreeView>(form).Single();
            Assert.Contains(tree.Nodes[0].Nodes.Cast<TreeNode>(), n => n.Text == "Połączenia");
            Ui.Menu(form, "&Plik", "&Rozłącz");
            await Ui.Until(() => Ui.Status(form) == "Rozłączono.");
            Assert.Empty(tree.Nodes);

            // The second answer fills the connection dialog: the text boxes placed directly on the
            // form are taken by position (1 host, 2 user, 3 password), and the password is a wrong
            // one.
            Ui.Menu(form, "&Plik", "&Nowe połączenie...");
            await Ui.Until(() => error != null && Ui.Status(form) == "Brak połączenia.");
            Assert.Empty(tree.Nodes);
        },
        f => Ui.Press(f, DialogResult.OK),
        f =>
        {
            var account = TestDb.Account();
            var boxes = Ui.All<TextBox>(f).Where(t => t.Parent == f).ToList();
            boxes[1].Text = account.Host;
            Ui.All<NumericUpDown>(f).Single().Value = account.Port;
            boxes[2].Text = account.User;
            boxes[3].Text = "złe hasło";
            return Ui.Press(f, DialogResult.OK);
        },
        f => { error = Ui.Texts(f); return Ui.Press(f, DialogResult.OK); });
        // The message box shows the server's refusal without an exception type name.
        Assert.Contains("Access denied", error);
        Assert.DoesNotContain("Exception", error);
    }
}
