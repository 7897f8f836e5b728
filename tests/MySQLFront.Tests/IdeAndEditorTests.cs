/*
 * Drives the object IDE and the SQL editor of a connected main window against a live test server,
 * in the same style as the data tests. Ui.Run takes the steps and then the dialog handlers, in the
 * order the dialogs appear. The tests cover a routine's definition being edited, run, posted and
 * reloaded, and an index being added and removed. They also cover errors from an unreachable
 * server, runs under a lowered row limit, and the editor's own commands.
 */
namespace MySQLFront.Tests;

/// <summary>The object IDE mode and the SQL editor.</summary>
public class IdeAndEditorTests
{
    static readonly Func<Form, bool> Ok = f => Ui.Press(f, DialogResult.OK);

    /// <summary>
    /// An unloaded node shows one '...' child; the wait ends once real children have replaced it.
    /// </summary>
    static async Task<TreeNode> ExpandedAsync(TreeNode node)
    {
        node.Expand();
        await Ui.Until(() => node.Nodes.Count > 0 && node.Nodes[0].Text != "...");
        return node;
    }

    /// <summary>
    /// Takes the first match across every ToolStrip under root and throws when nothing matches.
    /// </summary>
    static ToolStripItem Item(Control root, Func<ToolStripItem, bool> match) =>
        Ui.All<ToolStrip>(root).SelectMany(s => s.Items.Cast<ToolStripItem>()).First(match);

    [Fact]
    public void IdeEditsExecutesPostsAndReloadsDefinitionAndChangesTableIndexes()
    {
        string s = TestDb.NewSchema();
        TestDb.Exec($"CREATE TABLE {s}.t (id INT PRIMARY KEY, n INT); CREATE PROCEDURE {s}.p() SELECT 1 AS x");
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            var tree = Ui.All<TreeView>(form).Single();
            async Task<TreeNode> Db() => await ExpandedAsync(tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == s));
            // The database's second child, once expanded, holds the procedure p first.
            tree.SelectedNode = (await ExpandedAsync((await Db()).Nodes[1])).Nodes[0];
            // SqlEditor also counts as a multiline TextBox, so it is excluded to reach the
            // definition box.
            TextBox Box() => Ui.All<TextBox>(form).Single(b => b.Multiline && b is not SqlEditor);
            // A short routine shows its CREATE statement, not the longer sql_mode beside it; its text
            // runs in its own database.
            await Ui.Until(() => Box().Text.Contains("SELECT 1 AS x"));
            Box().Text = "CREATE OR REPLACE PROCEDURE p() SELECT 2 AS x";
            // The edit commands act on the focused box, not on the hidden SQL editor.
            Box().Focus();
            Box().Select(0, 0);
            Ui.Menu(form, "&Edycja", "Zaznacz &wszystko");
            // Select all has to cover the whole definition box.
            Assert.Equal(Box().TextLength, Box().SelectionLength);
            // Wykonaj runs the box's text as it stands; the version posted below is then checked
            // on the server.
            Item(form, i => i.Text == "Wykonaj").PerformClick();
            await Ui.Until(() => Ui.Status(form).StartsWith("Wykonano definicję"));
            Box().Text = "CREATE OR REPLACE PROCEDURE p() SELECT 3 AS x";
            Item(form, i => i.ToolTipText?.StartsWith("Zatwierdź definicję") == true).PerformClick();
            // The server's stored routine body must now be the posted SELECT 3 AS x.
            await Ui.Until(() => TestDb.Scalar($"SELECT ROUTINE_DEFINITION FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA='{s}'") as string == "SELECT 3 AS x");
            Item(form, i => i.Text == "Wczytaj ponownie").PerformClick();
            // Reloading fetches the server's version, which now includes DEFINER.
            await Ui.Until(() => Box().Text.Contains("DEFINER") && Box().Text.Contains("SELECT 3 AS x"));

            tree.SelectedNode = (await Db()).Nodes[0];
            Ui.Menu(form, "&Widok", "Objekt &IDE");
            var view = Ui.All<TableStructureView>(form).Single();
            // The indexes grid is the view's second DataGridView, and the primary key is its only
            // row at first.
            DataGridView Indexes() => Ui.All<DataGridView>(view).ElementAt(1);
            await Ui.Until(() => Indexes().Rows.Count == 1);
            // The new-index dialog is answered by the custom handler: name ix_n, the second list
            // entry checked, then Utwórz.
            Item(view, i => i.Text == "Nowy indeks...").PerformClick();
            await Ui.Until(() => Indexes().Rows.Count == 2 && (string)Indexes().Rows[1].Cells[0].Value == "ix_n");
            // Removing asks for confirmation, answered by the final Yes handler.
            Item(view, i => i.Text == "Usuń indeks...").PerformClick();
            await Ui.Until(() => Indexes().Rows.Count == 1);
        },
        Ok, Ok, Ok,
        f =>
        {
            Ui.All<TextBox>(f).First(t => t.Parent == f).Text = "ix_n";
            Ui.All<CheckedListBox>(f).Single().SetItemChecked(1, true);
            Ui.All<Button>(f).First(b => b.Text == "Utwórz").PerformClick();
            return true;
        },
        Ok, f => Ui.Press(f, DialogResult.Yes));
        TestDb.Exec("DROP DATABASE " + s);
    }

    [Fact]
    public void StructureViewReportsAServerItCannotReach()
    {
        string s = TestDb.NewSchema(), connection = TestDb.ConnectionString();
        TestDb.Exec($"CREATE TABLE {s}.t (id INT PRIMARY KEY)");
        var texts = new List<string>();
        Ui.Run(async () =>
        {
            var host = new Form();
            // The view reads connection through the lambda, so switching it after the first load
            // sends the later refresh and the design command to the unreachable server.
            var view = new TableStructureView(() => connection, s, "t");
            host.Controls.Add(view);
            host.Show();
            await view.LoadAsync();
            connection = TestDb.Unreachable();
            Item(view, i => i.Text == "Odśwież").PerformClick();
            await Ui.Until(() => texts.Count == 1);
            Item(view, i => i.Text == "Projektuj tabelę...").PerformClick();
            await Ui.Until(() => texts.Count == 2);
        }, DataAndFilesTests.Capture(texts), DataAndFilesTests.Capture(texts));
        // Both errors, from Odśwież and from Projektuj tabelę..., appear as messages that begin
        // with MySQLFront and a line break.
        Assert.All(texts, t => Assert.StartsWith("MySQLFront\n", t));
        TestDb.Exec("DROP DATABASE " + s);
    }

    [Fact]
    public void EditorRunsTextAndSelectionCutsAtLimitLogsAndCancels()
    {
        string s = TestDb.NewSchema();
        TestDb.Exec($"CREATE TABLE {s}.t (n INT); INSERT INTO {s}.t VALUES (1),(2),(3)");
        // The saved result-row limit is lowered to 100 so that the 150-row sequence below gets
        // cut; the finally block writes back the old value.
        var settings = AppSettings.Load();
        int limit = settings.MaxResultRows;
        settings.MaxResultRows = 100;
        settings.Save();
        string? ask = null;
        try
        {
            Ui.Run(async () =>
            {
                var form = await MainWindowTests.ConnectedAsync();
                var sql = Ui.All<SqlEditor>(form).Single();
                var cancel = Item(form, i => i.ToolTipText == "Przerwij wykonywane zapytanie");
                // An empty text keeps the editor's current text and selection.
                void Run(string item, string text) { if (text != "") sql.Text = text; Ui.Menu(form, "&Baza danych", item); }
                // A run reloads the selected table's database in the tree and keeps the editor, its status and that selection.
                var tree = Ui.All<TreeView>(form).Single();
                tree.SelectedNode = (await ExpandedAsync(tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == s))).Nodes[0];
                Ui.Menu(form, "&Widok", "&Edytor SQL");
                Run("&Uruchom", $"UPDATE {s}.t SET n = n + 1");
                // The cancel button must be disabled again once the UPDATE is done.
                await Ui.Until(() => Ui.Status(form) == "Wykonano. Dotkniętych rekordów: 3." && !cancel.Enabled);
                Assert.Equal(("t", sql), (tree.SelectedNode.Text, Ui.All<SqlEditor>(form).SingleOrDefault()));
                // With nothing selected, Uruchom wybrane asks for a selection, and the handler
                // stores that message in ask.
                Run("Uruchom &wybrane", $"SELECT 1;\nSELECT seq FROM {s}.seq_1_to_150");
                await Ui.Until(() => ask != null);
                Assert.Contains("Zaznacz fragment zapytania", ask);
                // 'SELECT 1;\n' is 10 characters long, so the selection is exactly the second
                // statement, which returns 150 rows from seq_1_to_150.
                sql.Select(10, sql.TextLength - 10);
                Run("Uruchom &wybrane", "");
                await Ui.Until(() => Ui.Status(form) == "Zapytanie zwróciło 100 wierszy. Wynik obcięto do limitu 100 wierszy.");
                Assert.Equal(100, Ui.All<DataGridView>(form).Single().Rows.Count);

                // SLEEP(30) keeps the run busy long enough to start an export and cancel.
                Run("&Uruchom", "SELECT SLEEP(30)");
                await Ui.Until(() => cancel.Enabled);
                // A table export waits while the run is busy, so the stop command still reaches the run.
                tree.SelectedNode = tree.SelectedNode.Parent;
                var objects = Ui.All<DataGridView>(form).Single();
                await Ui.Until(() => objects.Rows.Count == 1);
                objects.Rows[0].Selected = true;
                // The export's file dialog is answered with a temporary .csv path.
                objects.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Eksport do CSV...").PerformClick();
                cancel.PerformClick();
                await Ui.Until(() => Ui.Status(form) == "Zapytanie przerwane przez użytkownika.");

                Ui.Menu(form, "&Widok", "&Log SQL");
                var log = Ui.All<TextBox>(form).Single(b => b.ReadOnly && b.Multiline).Lines;
                // Log lines start with a [hh:mm:ss] stamp; the first holds the selected SELECT and
                // the second the earlier UPDATE.
                Assert.Matches($@"^\[\d\d:\d\d:\d\d\] SELECT seq FROM {s}", log[0]);
                Assert.EndsWith($"UPDATE {s}.t SET n = n + 1", log[1]);
                // The tab that holds the focus closes too.
                Ui.All<TextBox>(form).Single(b => b.ReadOnly && b.Multiline).Focus();
                // Two closes empty the tab control.
                Ui.Menu(form, "&Plik", "&Zamknij");
                Ui.Menu(form, "&Plik", "&Zamknij");
                Assert.Empty(Ui.All<TabControl>(form).Single().TabPages);
            }, Ok, f => { ask = Ui.Texts(f); return Ui.Press(f, DialogResult.OK); }, DataAndFilesTests.FileAnswer(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv")));
        }
        finally { settings.MaxResultRows = limit; settings.Save(); }
        TestDb.Exec("DROP DATABASE " + s);
    }

    [Fact]
    public void EditorUndoRedoFindReplaceAndFormatSelection()
    {
        string? replaced = null;
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            var sql = Ui.All<SqlEditor>(form).Single();
            // The second item of the second main menu is the redo command, whose Enabled state is
            // checked.
            var redo = ((ToolStripMenuItem)form.MainMenuStrip!.Items[1]).DropDownItems[1];
            sql.Text = "a";
            sql.Text = "ab";
            // Two undos take the text back through 'a' to empty and leave redo available.
            Ui.Menu(form, "&Edycja", "&Cofnij");
            Ui.Menu(form, "&Edycja", "&Cofnij");
            Assert.Equal(("", true), (sql.Text, redo.Enabled));
            Ui.Menu(form, "&Edycja", "Wykonaj &ponownie");
            Assert.Equal("a", sql.Text);
            // A new edit clears the redo history.
            sql.Text = "x";
            Assert.False(redo.Enabled);

            sql.Text = "xa ya xa";
            Ui.Menu(form, "&Szukaj", "Zas&tąp...");
            var find = Application.OpenForms.OfType<FindForm>().Single();
            var boxes = Ui.All<TextBox>(find).ToList();
            Button Button(string text) => Ui.All<Button>(find).Single(b => b.Text == text);
            (boxes[0].Text, boxes[1].Text) = ("x", "z");
            // Both x's become z; the handler stores the report, which is checked at the end.
            Button("Zamień wszystko").PerformClick();
            Assert.Equal("za ya za", sql.Text);
            boxes[0].Text = "a";
            // From the end (8), Poprzedni finds the a at 7, then the one at 4.
            sql.Select(8, 0);
            Button("Poprzedni").PerformClick();
            Button("Poprzedni").PerformClick();
            Assert.Equal(4, sql.SelectionStart);
            Assert.True(find.ClientRectangle.Contains(Button("Zamień").Bounds));
            Button("Zamień").PerformClick();
            // Zamień replaces the selected a at 4 and then selects the next a, at 7.
            Assert.Equal(("za yz za", 7), (sql.Text, sql.SelectionStart));
            find.Close();
            // No a follows the one at 7, so the search wraps to index 1.
            Ui.Menu(form, "&Szukaj", "Szukaj &następnego");
            Assert.Equal(1, sql.SelectionStart);

            sql.Text = "select 1;\nselect a from t where b=1";
            // Only the second statement is selected, so only it is formatted, with its keywords in
            // capitals.
            sql.Select(10, sql.TextLength - 10);
            Ui.Menu(form, "&Rozszerzenia", "Format SQL");
            Assert.StartsWith("select 1;\nSELECT a", sql.Text);
        }, Ok, f => { replaced = Ui.Texts(f); return Ui.Press(f, DialogResult.OK); });
        // Two x's were replaced by Zamień wszystko, and the report gives that count.
        Assert.Contains("Zamieniono 2 wystąpień.", replaced);
    }
}
