/*
 * Drives the main window against a live test database to check the object tree, the objects list
 * of a schema, the server panels and the interface language. Each UI test creates its own schema
 * so tests do not see each other's objects. It then runs its steps inside Ui.Run. The handlers
 * passed after the test body answer the dialogs that those steps open, in the order they open.
 * Polling with Ui.Until stands in for the asynchronous loads that the window does in the
 * background.
 */
using System.Data;

namespace MySQLFront.Tests;

/// <summary>The object tree, the objects mode, the server panels and the start language.</summary>
public class TreeAndPanelsTests
{
    /// <summary>
    /// Presses OK on the form it is given, which is the first dialog that each connected test
    /// answers.
    /// </summary>
    static readonly Func<Form, bool> OpenSession = f => Ui.Press(f, DialogResult.OK);

    /// <summary>
    /// Looks only at direct children of the first root node; First throws when no child has that
    /// text, so a missing schema or panel fails the test at once.
    /// </summary>
    static TreeNode Node(TreeView tree, string text) => tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == text);

    /// <summary>
    /// A folder that is not yet loaded holds a single "..." child, so the wait ends only when that
    /// placeholder has been replaced by loaded children; the same node is returned so calls can be
    /// chained.
    /// </summary>
    static async Task<TreeNode> ExpandedAsync(TreeNode node)
    {
        node.Expand();
        await Ui.Until(() => node.Nodes.Count > 0 && node.Nodes[0].Text != "...");
        return node;
    }

    /// <summary>
    /// Single throws unless exactly one tool strip text box carries this accessible name, and the
    /// button is matched by the same text in its tooltip.
    /// </summary>
    static void Search(Form form, string text)
    {
        var items = Ui.All<ToolStrip>(form).SelectMany(s => s.Items.Cast<ToolStripItem>()).ToList();
        items.OfType<ToolStripTextBox>().Single(t => t.AccessibleName == "Szukaj obiektu").Text = text;
        items.OfType<ToolStripButton>().First(b => b.ToolTipText == "Szukaj obiektu").PerformClick();
    }

    [Fact]
    public void TreeLoadsFoldersLazilyRefreshesAndFindsObjects()
    {
        // The second schema is never expanded in the tree, so its table can only be found by a
        // lookup on the server.
        string schema = TestDb.NewSchema(), other = TestDb.NewSchema();
        TestDb.Exec($"CREATE TABLE {schema}.t1 (id INT PRIMARY KEY); CREATE VIEW {schema}.v1 AS SELECT 1 AS x; " +
            $"CREATE PROCEDURE {schema}.p1() SELECT 1; CREATE TABLE {other}.ukryta_processlist (id INT)");
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            var tree = Ui.All<TreeView>(form).Single();
            Assert.DoesNotContain(tree.Nodes[0].Nodes.Cast<TreeNode>(), n => n.Text == "mysql");
            var db = await ExpandedAsync(Node(tree, schema));
            // Tables and views come first and the five folders after them, so index 2 is the
            // procedures folder and index 3 the functions folder.
            Assert.Equal(new[] { "t1", "v1", "Procedury", "Funkcje", "Wyzwalacze", "Zdarzenia", "Sekwencje" },
                db.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal("p1", (await ExpandedAsync(db.Nodes[2])).Nodes[0].Text);
            // An empty folder shows one "(brak)" child rather than none, which is also what lets
            // ExpandedAsync stop waiting.
            Assert.Equal("(brak)", (await ExpandedAsync(db.Nodes[3])).Nodes[0].Text);

            Search(form, "v1");
            // The view sits in a node that is already loaded, so it is selected without waiting.
            Assert.Equal("v1", tree.SelectedNode.Text);
            // A table of a database that is not loaded yet is found on the server, past the hidden
            // information_schema.PROCESSLIST.
            Search(form, "processlist");
            await Ui.Until(() => tree.SelectedNode?.Text == "ukryta_processlist");
            Search(form, "brak-takiego-obiektu");
            await Ui.Until(() => Ui.Status(form).StartsWith("Nie znaleziono obiektu"));

            // The table is created outside the window, so it appears only after a refresh.
            TestDb.Exec($"CREATE TABLE {schema}.t2 (id INT)");
            Ui.Menu(form, "&Widok", "Odśwież");
            // The pattern is false while the schema node is missing, so this waits until the
            // refreshed node exists again and is collapsed; expanding it then reloads its children
            // and lists t2.
            await Ui.Until(() => tree.Nodes[0].Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == schema) is { IsExpanded: false });
            Assert.Contains("t2", (await ExpandedAsync(Node(tree, schema))).Nodes.Cast<TreeNode>().Select(n => n.Text));
        }, OpenSession);
    }

    [Fact]
    public void ObjectsModeListsTablesAndViewsAndActsOnTheSelectedRow()
    {
        string schema = TestDb.NewSchema();
        TestDb.Exec($"CREATE TABLE {schema}.towary (id INT PRIMARY KEY, nazwa TEXT); INSERT INTO {schema}.towary VALUES (1,'a'),(2,'b'); " +
            $"CREATE VIEW {schema}.widok AS SELECT id FROM {schema}.towary");
        // Set by the handler that reads the message shown when TRUNCATE is chosen on the view.
        string? notATable = null;
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            var tree = Ui.All<TreeView>(form).Single();
            tree.SelectedNode = Node(tree, schema);
            // Finds the grid again on every call rather than keeping one instance.
            DataGridView Grid() => Ui.All<DataGridView>(form).Single();
            await Ui.Until(() => Grid().Rows.Count == 2);
            var rows = ((DataTable)Grid().DataSource).Rows;
            // Row counts come back as text, so "2" is compared as a string.
            Assert.Equal(("towary", "2", "BASE TABLE"), ((string)rows[0]["Nazwa"], (string)rows[0]["Wierszy"], (string)rows[0]["Klasyfikacja"]));
            Assert.Equal(("widok", "VIEW"), ((string)rows[1]["Nazwa"], (string)rows[1]["Klasyfikacja"]));

            // The menu acts on the row that the right click picks.
            void Act(int row, string item)
            {
                // OnCellMouseDown is protected, so it is called through reflection with a
                // right-button press on column 0 of the given row, which picks that row before the
                // menu item is clicked.
                typeof(DataGridView).GetMethod("OnCellMouseDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(Grid(), new object[] { new DataGridViewCellMouseEventArgs(0, row, 1, 1, new MouseEventArgs(MouseButtons.Right, 1, 1, 1, 0)) });
                Grid().ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == item).PerformClick();
            }
            Act(1, "Kopiuj nazwę");
            Assert.Equal(schema + ".widok", Clipboard.GetText());
            // Row 1 is the view, so this shows the message captured in notATable instead of
            // emptying anything.
            Act(1, "Opróżnij (TRUNCATE)...");
            // Renames row 0 to "produkty" through the text box handler and its OK.
            Act(0, "Zmień nazwę");
            // COUNT(*) comes back as a long, hence the 1L pattern.
            await Ui.Until(() => TestDb.Scalar($"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA='{schema}' AND TABLE_NAME='produkty'") is 1L);
            // Selecting the schema again reloads the list so that the new name shows in row 0.
            tree.SelectedNode = Node(tree, schema);
            await Ui.Until(() => Grid().Rows.Count == 2 && (string)Grid().Rows[0].Cells["Nazwa"].Value == "produkty");
            // Drops the view in row 1 after the Yes handler confirms, which leaves one row.
            Act(1, "Usuń");
            await Ui.Until(() => Grid().Rows.Count == 1);
            Act(0, "Otwórz (Dane)");
            await Ui.Until(() => Ui.All<TableDataView>(form).Any());
        },
        OpenSession,
        f => { notATable = Ui.Texts(f); return Ui.Press(f, DialogResult.OK); },
        f => { Ui.All<TextBox>(f).Single().Text = "produkty"; return Ui.Press(f, DialogResult.OK); },
        f => Ui.Press(f, DialogResult.Yes));
        Assert.Contains($"Obiekt {schema}.widok nie jest tabelą.", notATable);
    }

    [Fact]
    public void ServerPanelsShowRowsFilterAndKillAConnection()
    {
        // The new schema's name is the database of the victim connection, so filtering on it
        // leaves only that connection's row.
        string marker = TestDb.NewSchema();
        using var victim = TestDb.Open(marker);
        long victimId = Convert.ToInt64(new MySqlConnector.MySqlCommand("SELECT CONNECTION_ID()", victim).ExecuteScalar());
        string csv = Path.Combine(Path.GetTempPath(), marker + ".csv"), exported = "";
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            var tree = Ui.All<TreeView>(form).Single();
            DataGridView Grid() => Ui.All<DataGridView>(form).Single();
            // Every panel must report its count in the status bar; only the first word of the name
            // is matched, so "Status serwera" expects "Status:". The last panel visited, the
            // connection list, stays shown for the rest of the test.
            foreach (string panel in new[] { "Zmienne", "Status serwera", "Replikacja", "Klaster Galera", "Wtyczki", "Silniki składowania", "Połączenia" })
            {
                tree.SelectedNode = Node(tree, panel);
                await Ui.Until(() => Ui.Status(form).StartsWith(panel.Split(' ')[0] + ":") && Ui.Status(form).EndsWith("pozycji."));
            }
            await Ui.Until(() => Grid().Rows.Count > 1);
            // The filter box is the only tool strip text box without an accessible name, which
            // sets it apart from the object search box.
            var filter = Ui.All<ToolStrip>(form).SelectMany(s => s.Items.OfType<ToolStripTextBox>()).Single(t => t.AccessibleName == null);
            filter.Text = marker;
            // The filter applies as soon as the text is set, and exactly one row must remain.
            var row = Assert.Single(Grid().Rows.Cast<DataGridViewRow>());
            Assert.Equal(victimId.ToString(), row.Cells["Id"].Value?.ToString());
            // The server's own column names stay as they are; a NULL cell copies as empty text.
            Assert.Equal("User", Grid().Columns["User"].HeaderText);
            row.Selected = true;
            Grid().CurrentCell = row.Cells["Info"];
            // Item 0 copies the current cell; Info is NULL here, so the clipboard holds empty
            // text.
            Grid().ContextMenuStrip!.Items[0].PerformClick();
            Assert.Equal("", Clipboard.GetText());
            Grid().CurrentCell = row.Cells["Id"];
            // Item 1 copies the whole row, tab-separated and starting with the Id.
            Grid().ContextMenuStrip!.Items[1].PerformClick();
            Assert.StartsWith(victimId + "\t", Clipboard.GetText());
            // The export writes the rows that the filter leaves.
            Grid().ContextMenuStrip!.Items[3].PerformClick();
            // Ends the victim connection once the Yes handler confirms, then waits until its row
            // is gone from the list.
            Ui.All<ToolStrip>(form).SelectMany(s => s.Items.OfType<ToolStripButton>()).First(b => b.Text == "Zakończ połączenie").PerformClick();
            await Ui.Until(() => Grid().Rows.Cast<DataGridViewRow>().All(r => r.Cells["Id"].Value?.ToString() != victimId.ToString()));
        }, OpenSession, DataAndFilesTests.FileAnswer(csv), f => { exported = Ui.Texts(f); return Ui.Press(f, DialogResult.OK); },
           f => Ui.Press(f, DialogResult.Yes));
        Assert.Contains("Wyeksportowano 1 wierszy", exported);
        // The file holds a header line and the one filtered row.
        Assert.Equal(2, File.ReadAllLines(csv).Length);
        // The killed connection can no longer run a command.
        Assert.ThrowsAny<Exception>(() => new MySqlConnector.MySqlCommand("SELECT 1", victim).ExecuteScalar());
    }

    [Fact]
    public void TranslationMapsPrefixesAndFragmentsButNotPartsOfPolishWords()
    {
        // While Polish is in force, T returns the text unchanged.
        Assert.Equal("Zapisano uprawnienia serwerowe konta x.", UiLanguage.T("Zapisano uprawnienia serwerowe konta x."));
        // The finally block restores Polish so later tests see the Polish texts they expect.
        UiLanguage.SetLanguage("en");
        try
        {
            // Only the known prefix is translated; the text after it is kept.
            Assert.Equal("Connected: srv1", UiLanguage.T("Połączono: srv1"));
            // The number inside the sentence survives the translation.
            Assert.Equal("Executed 3 statements", UiLanguage.T("Wykonano 3 poleceń"));
        }
        finally { UiLanguage.SetLanguage("pl"); }
    }

    [Fact]
    public void SavedLanguageIsInForceAtStart()
    {
        // The language is written to the saved settings before the window opens, so it must
        // already be English when the window is built.
        var settings = AppSettings.Load();
        settings.LanguageCode = "en";
        settings.Save();
        try
        {
            Ui.Run(async () =>
            {
                var form = MainWindowTests.Open();
                Assert.Equal("&File", form.MainMenuStrip!.Items[0].Text);
                await Task.CompletedTask;
            });
        }
        finally
        {
            // Restores both the saved setting and the current language, because other tests look
            // up Polish texts.
            settings.LanguageCode = "pl";
            settings.Save();
            UiLanguage.SetLanguage("pl");
        }
    }
}
