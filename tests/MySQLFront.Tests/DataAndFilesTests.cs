/*
 * Drives the main window and its data views through their Polish menus, tool strips and context
 * menus against a live test server, then checks the results on screen and in the database. Each
 * Ui.Run call gets the test's steps followed by handlers for the dialogs those steps raise, listed
 * in the order the dialogs appear. Capture stores a dialog's text in a list, and the steps wait on
 * that list's growing count before going on. Tests that touch the server work in their own schema
 * from TestDb.NewSchema, and tests that write files use their own temporary folder. The CSV and
 * dump tests call CsvUtility, DatabaseDump and SqlScript directly, without a window.
 */
using MySqlConnector;
using MySQLFront.Database;

namespace MySQLFront.Tests;

/// <summary>Data mode, SQL files, import and export.</summary>
public class DataAndFilesTests
{
    /// <summary>
    /// OpenSession answers the first dialog of each window test with OK; Yes answers the
    /// confirmations that deletes, drops and script runs ask for.
    /// </summary>
    static readonly Func<Form, bool> OpenSession = f => Ui.Press(f, DialogResult.OK), Yes = f => Ui.Press(f, DialogResult.Yes);

    /// <summary>Answers Mono's file dialog (a Form) as a user does: the path typed into the file name box.</summary>
    internal static Func<Form, bool> FileAnswer(string path) => f =>
    {
        // Mono fills the dialog's folder list and file name box after it shows; answer once that is done.
        var wait = new System.Windows.Forms.Timer { Interval = 500 };
        // The timer disposes itself on its first tick, so the path is typed and the button pressed
        // only once.
        wait.Tick += (_, _) =>
        {
            wait.Dispose();
            Ui.All<ComboBox>(f).ElementAt(1).Text = path;
            // Matching either caption lets one helper answer both open and save dialogs.
            Ui.All<Button>(f).First(b => b.Text is "Open" or "Save").PerformClick();
        };
        wait.Start();
        // True is returned at once, before the timer has answered the dialog.
        return true;
    };

    /// <summary>
    /// Records the dialog's text before closing it with OK, so a test can later assert on a message
    /// the window only showed.
    /// </summary>
    internal static Func<Form, bool> Capture(List<string> texts) => f => { texts.Add(Ui.Texts(f)); return Ui.Press(f, DialogResult.OK); };

    /// <summary>
    /// A fresh folder named by a new GUID keeps each test's files apart.
    /// </summary>
    static string Dir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Gives null when no child has that text, which the drop check in the script test relies on.
    /// </summary>
    static TreeNode Child(TreeNode node, string text) => node.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == text);

    static async Task<TreeNode> TableNodeAsync(TreeView tree, string schema, string table)
    {
        var db = Child(tree.Nodes[0], schema);
        db.Expand();
        // Table nodes appear only after the database node is expanded and loaded, so the step
        // polls until the named child exists.
        await Ui.Until(() => Child(db, table) != null);
        return Child(db, table);
    }

    /// <summary>
    /// Gathers the items of every ToolStrip under root, so a button is found whichever strip holds
    /// it.
    /// </summary>
    static IEnumerable<ToolStripItem> Items(Control root) => Ui.All<ToolStrip>(root).SelectMany(s => s.Items.Cast<ToolStripItem>());

    [Fact]
    public void DataModePagesFiltersMovesAndSavesInOneGoThroughMenus()
    {
        string s = TestDb.NewSchema();
        // Five rows let a page size of two show paging, and nopk has no primary key, for the
        // read-only case at the end.
        TestDb.Exec($"CREATE TABLE {s}.t (id INT PRIMARY KEY, name VARCHAR(9)); INSERT INTO {s}.t VALUES (1,'a'),(2,'b'),(3,'c'),(4,'d'),(5,'e'); CREATE TABLE {s}.nopk (a INT)");
        var texts = new List<string>();
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            var tree = Ui.All<TreeView>(form).Single();
            tree.SelectedNode = await TableNodeAsync(tree, s, "t");
            Ui.Menu(form, "&Widok", "&Dane");
            var view = Ui.All<TableDataView>(form).Single();
            await Ui.Until(() => view.Data.Rows.Count == 5);
            void Click(string text) => Items(view).First(i => i.Text == text).PerformClick();
            // The only ToolStripTextBox sets the page size; after Odśwież the view holds rows 1
            // and 2.
            Items(view).OfType<ToolStripTextBox>().Single().Text = "2";
            Click("Odśwież");
            await Ui.Until(() => view.Data.Rows.Count == 2);
            // Two steps forward with two-row pages leave the view on the page that begins at id 3.
            for (int i = 0; i < 2; i++) Items(form).First(b => b.ToolTipText == "Następny rekord").PerformClick();
            await Ui.Until(() => view.Data.Rows.Count == 2 && (int)view.Data.Rows[0]["id"] == 3);

            // The filter box is the hosted control that is not the page-size text box.
            var filter = (TextBox)Items(view).OfType<ToolStripControlHost>().First(h => h is not ToolStripTextBox).Control;
            // An incomplete condition makes the server report a syntax error, which Capture stores
            // as the first text and the final assert checks.
            filter.Text = "id >";
            Click("Zastosuj");
            await Ui.Until(() => texts.Count == 1);
            // Only rows 4 and 5 pass the corrected filter.
            filter.Text = "id >= 4";
            Click("Zastosuj");
            await Ui.Until(() => view.Data.Rows.Count == 2 && (int)view.Data.Rows[0]["id"] == 4);
            view.Data.Rows[0]["name"] = "zmiana";
            // Anuluj drops the unsaved edit, so the cell shows d again.
            Ui.Menu(form, "&Baza danych", "Anuluj");
            Assert.Equal("d", view.Data.Rows[0]["name"]);
            view.Data.Rows[0]["name"] = "D";
            // The new row lands at index 2, after the two filtered rows, and gets id 6 with a NULL
            // name, which shows as '-' in the check below.
            Ui.Menu(form, "&Baza danych", "Dodaj nowy rekord");
            view.Data.Rows[2]["id"] = 6;
            // Grid row 1 is id 5; deleting it asks for confirmation, answered by the Yes handler.
            Ui.All<DataGridView>(view).Single().Rows[1].Selected = true;
            Ui.Menu(form, "&Baza danych", "Usuń rekord");
            Ui.Menu(form, "&Baza danych", "Wykonany");
            // After Wykonany the table holds the untouched rows, the edited 4D and the new 6 with
            // no name, while 5 is gone.
            await Ui.Until(() => TestDb.Scalar($"SELECT GROUP_CONCAT(id, IFNULL(name, '-') ORDER BY id) FROM {s}.t") is "1a,2b,3c,4D,6-");

            tree.SelectedNode = await TableNodeAsync(tree, s, "nopk");
            // Selecting nopk replaces the view with a new one whose status says that, without a
            // primary key, it only shows the data.
            await Ui.Until(() => Ui.All<TableDataView>(form).SingleOrDefault() is { } v && v != view &&
                Ui.All<StatusStrip>(v).Single().Items[0].Text.EndsWith("brak klucza głównego — tylko podgląd"));
        }, OpenSession, Capture(texts), Yes);
        Assert.Contains("You have an error in your SQL syntax", texts[0]);
    }

    [Fact]
    public void SaveFindsRowsByTheirWholeOriginalKey()
    {
        string s = TestDb.NewSchema();
        // A two-column key, so an update has to match both parts.
        TestDb.Exec($"CREATE TABLE {s}.k (a INT, b INT, v TEXT, PRIMARY KEY (a, b)); INSERT INTO {s}.k VALUES (1,1,'x'),(1,2,'y'),(2,1,'z')");
        string connection = TestDb.ConnectionString();
        var texts = new List<string>();
        Ui.Run(async () =>
        {
            var host = new Form();
            // The lambda reads the local connection each time, so switching it below redirects
            // later saves.
            var view = new TableDataView(() => connection, s, "k");
            host.Controls.Add(view);
            host.Show();
            await view.LoadAsync();
            // Row (1,1) gets b = 3 and a new v; the server can find it only by its original key
            // (1,1), since (1,3) does not exist yet.
            view.Data.Rows[0]["b"] = 3;
            view.Data.Rows[0]["v"] = "X";
            // Grid row 1 is (1,2), which the save then deletes.
            Ui.All<DataGridView>(view).Single().Rows[1].Selected = true;
            view.DeleteSelectedPublic();
            // A save that cannot reach the server says so and keeps the changes for the next one.
            connection = TestDb.Unreachable();
            await view.SavePublic();
            connection = TestDb.ConnectionString();
            await view.SavePublic();
        }, Yes, Capture(texts));
        Assert.Contains("Nie udało się zapisać zmian:", texts.Single());
        // (1,1) became (1,3) with X, (1,2) is gone and (2,1) is untouched, so the second save
        // applied both changes kept from the failed one.
        Assert.Equal("1:3:X,2:1:z", TestDb.Scalar($"SELECT GROUP_CONCAT(a, ':', b, ':', v ORDER BY a, b) FROM {s}.k"));
    }

    [Fact]
    public void SqlFilesSaveOpenPasteAndRunScriptsThroughMenus()
    {
        string s = TestDb.NewSchema(), dir = Dir();
        string P(string name) => Path.Combine(dir, name);
        File.WriteAllText(P("c.sql"), "SELECT 'z';");
        File.WriteAllText(P("w.txt"), "/*W*/");
        // run.sql holds a comment with a semicolon and a DELIMITER block whose procedure body has
        // its own semicolons. It counts as three statements (CREATE TABLE, CREATE PROCEDURE and
        // CALL), and the CALL inserts ids 1 and 2.
        File.WriteAllText(P("run.sql"), "CREATE TABLE t (id INT); -- komentarz;\nDELIMITER //\nCREATE PROCEDURE p()\nBEGIN\n  INSERT INTO t VALUES (1);\n  INSERT INTO t VALUES (2);\nEND//\nDELIMITER ;\nCALL p();\n");
        // bad.sql fails on its second statement, so 3 is inserted and 4 never is.
        File.WriteAllText(P("bad.sql"), "INSERT INTO t VALUES (3);\nINSERT INTO brak VALUES (1);\nINSERT INTO t VALUES (4);");
        var texts = new List<string>();
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            var sql = Ui.All<SqlEditor>(form).Single();
            async Task Saved(string name, string text)
            {
                // Reading can throw while the window is still writing the file, which counts as
                // not yet saved.
                await Ui.Until(() => { try { return File.ReadAllText(P(name)) == text; } catch (IOException) { return false; } });
                await Task.Delay(500); // the window notes the file's path once the write has returned
            }
            sql.Text = "SELECT 1;";
            // The first save has no path yet, so it asks and gets a.sql; the second save goes to
            // a.sql with no dialog, leaving b.sql for Zapisz jako.
            Ui.Menu(form, "&Plik", "&Zapisz");
            await Saved("a.sql", "SELECT 1;");
            sql.Text = "SELECT 2;";
            Ui.Menu(form, "&Plik", "&Zapisz");
            await Saved("a.sql", "SELECT 2;");
            Ui.Menu(form, "&Plik", "Zapisz &jako...");
            await Saved("b.sql", "SELECT 2;");
            // Opens c.sql, whose path later saves reuse.
            Ui.Menu(form, "&Plik", "&Otwórz...");
            await Ui.Until(() => sql.Text == "SELECT 'z';");
            // Puts the caret after 'SELECT ' (7 characters), where the contents of w.txt are
            // pasted.
            sql.Select(7, 0);
            Ui.Menu(form, "&Edycja", "Wklej z pliku...");
            await Ui.Until(() => sql.Text == "SELECT /*W*/'z';");
            // Saves to c.sql, the opened file, without asking.
            Ui.Menu(form, "&Plik", "&Zapisz");
            await Saved("c.sql", "SELECT /*W*/'z';");

            var tree = Ui.All<TreeView>(form).Single();
            tree.SelectedNode = Child(tree.Nodes[0], s);
            // Runs run.sql in the selected database after a Yes; its result message becomes
            // texts[0].
            Ui.Menu(form, "&Plik", "&Import", "Wykonaj skrypt SQL z pliku...");
            await Ui.Until(() => texts.Count == 1);
            tree.SelectedNode = Child(tree.Nodes[0], s);
            Ui.Menu(form, "&Plik", "&Import", "Wykonaj skrypt SQL z pliku...");
            // The failed run ends (and is no longer busy) once its error box is closed.
            await Ui.Until(() => texts.Count == 2 && form.Cursor == Cursors.Default);
            // 1 + 2 from run.sql and 3 from bad.sql give 6.
            Assert.Equal(6m, TestDb.Scalar($"SELECT SUM(id) FROM {s}.t"));

            // A dropped database, activated by a double-click, is no longer the one a script runs in.
            tree.SelectedNode = Child(tree.Nodes[0], s);
            // OnNodeMouseDoubleClick is protected, so reflection raises the double-click that
            // activates the database.
            typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(tree.SelectedNode, MouseButtons.Left, 2, 0, 0) });
            await Ui.Until(() => Ui.Status(form).StartsWith("Aktywna baza: " + s));
            // Dropping asks for confirmation, answered by the Yes that comes before the last file
            // answer.
            Ui.Menu(form, "&Baza danych", "&Usuń");
            await Ui.Until(() => tree.Nodes[0].Nodes.Count > 0 && Child(tree.Nodes[0], s) == null);
            Ui.Menu(form, "&Plik", "&Import", "Wykonaj skrypt SQL z pliku...");
            await Ui.Until(() => texts.Count == 3);
        }, OpenSession, FileAnswer(P("a.sql")), FileAnswer(P("b.sql")), FileAnswer(P("c.sql")), FileAnswer(P("w.txt")),
           FileAnswer(P("run.sql")), Yes, Capture(texts), FileAnswer(P("bad.sql")), Yes, Capture(texts),
           Yes, FileAnswer(P("run.sql")), Capture(texts));
        Assert.Contains("Wykonano 3 polecenia.", texts[0]);
        Assert.Contains("Błąd w poleceniu nr 2:", texts[1]);
        // The third message names no database, since the active one was dropped.
        Assert.DoesNotContain("W bazie", texts[2]);
    }

    [Fact]
    public void TableExportsToCsvImportsBackAndResultsAndDatabaseExport()
    {
        string s = TestDb.NewSchema(), dir = Dir(), csv = Path.Combine(dir, "t.csv");
        string Rows() => Convert.ToString(TestDb.Scalar($"SELECT GROUP_CONCAT(id, '|', IFNULL(name, '-'), '|', IFNULL(note, '-'), '|', g ORDER BY id) FROM {s}.t"));
        // Row 1 has a separator and quotes in name and a NULL note. Row 2's name is the two
        // characters backslash and N, and its note holds a line break. These are the cases a CSV
        // round trip can confuse, and g is generated from id.
        TestDb.Exec($"CREATE TABLE {s}.t (id INT PRIMARY KEY, name VARCHAR(9), note TEXT, g INT AS (id * 2)); INSERT INTO {s}.t (id, name, note) VALUES (1, 'a;\"b\"', NULL), (2, '\\\\N', 'x\\ny')");
        // The snapshot shows whether the import restores the exported rows exactly.
        string before = Rows();
        var texts = new List<string>();
        Ui.Run(async () =>
        {
            var form = await MainWindowTests.ConnectedAsync();
            var tree = Ui.All<TreeView>(form).Single();
            tree.SelectedNode = Child(tree.Nodes[0], s);
            DataGridView Grid() => Ui.All<DataGridView>(form).Single();
            // The database's object list holds its single table.
            await Ui.Until(() => Grid().Rows.Count == 1);
            void Act(string item) => Grid().ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == item).PerformClick();
            Grid().Rows[0].Selected = true;
            // Selecting the row and its first cell makes table t the target of the context-menu
            // actions.
            Grid().CurrentCell = Grid().Rows[0].Cells[0];
            Act("Eksport do CSV...");
            await Ui.Until(() => Ui.Status(form).StartsWith("Eksport zakończony"));
            string text = File.ReadAllText(csv);
            // The ';inna' text adds an extra header after the first line, and the '3' appends a
            // row that has only an id. The import still ends with three rows, and id 3 gets NULLs,
            // as the final checks expect.
            File.WriteAllText(csv, text.Insert(text.IndexOf(Environment.NewLine), ";inna") + "3\n");
            // Truncating first means the import alone has to put the rows back.
            TestDb.Exec($"TRUNCATE {s}.t");
            Act("Import danych CSV...");
            await Ui.Until(() => texts.Count == 1 && Ui.Status(form).StartsWith("Baza "));
            // Opens t in data mode, whose current results the next export writes.
            Act("Otwórz (Dane)");
            await Ui.Until(() => Ui.All<TableDataView>(form).SingleOrDefault()?.Data.Rows.Count == 3);
            Ui.Menu(form, "&Plik", "&Eksport", "Bieżące wyniki do SQL...");
            // The dump dialog is answered by the custom handler, which types the d.sql path and
            // clicks Zapisz zrzut.
            Ui.Menu(form, "&Plik", "&Eksport", "Zrzut całej bazy do pliku SQL...");
            await Ui.Until(() => texts.Count == 3);
        }, OpenSession, FileAnswer(csv), FileAnswer(csv), Capture(texts), FileAnswer(Path.Combine(dir, "r.sql")), Capture(texts),
        f =>
        {
            Ui.All<TextBox>(f).Single().Text = Path.Combine(dir, "d.sql");
            Ui.All<Button>(f).First(b => b.Text == "Zapisz zrzut").PerformClick();
            return true;
        }, Capture(texts));
        Assert.Contains("Zaimportowano 3 wiersze", texts[0]);
        // The first two rows match the snapshot, and row 3 has a NULL name and note and a
        // generated g of 6.
        Assert.Equal(before + ",3|-|-|6", Rows());
        Assert.Contains($"INSERT INTO `{s}`.`t` (`id`, `name`, `note`, `g`) VALUES (3, NULL, NULL, 6);", File.ReadAllText(Path.Combine(dir, "r.sql")));
        Assert.Contains("CREATE TABLE `t`", File.ReadAllText(Path.Combine(dir, "d.sql")));
    }

    [Fact]
    public void CsvFieldsRoundTripQuotesSeparatorsLineBreaksAndNull()
    {
        object[] values = { "a;b", "say \"hi\"", "line\nbreak", "\\N", "", DBNull.Value, 1.5m, new byte[] { 0, 255 } };
        // Formats each value, joins the values with ';' and reads back the single row.
        var row = CsvUtility.ReadRows(new StringReader(string.Join(";", values.Select(CsvUtility.FormatField)) + "\r\n")).Single();
        // DBNull and the string "\N" both read back as the text \N, and only IsNull tells them
        // apart; decimals use a dot and bytes become 0x hex.
        Assert.Equal(new[] { "a;b", "say \"hi\"", "line\nbreak", "\\N", "", "\\N", "1.5", "0x00FF" }, row.Select(f => f.Text));
        Assert.Equal(new[] { false, false, false, false, false, true, false, false }, row.Select(f => f.IsNull));
        // The 0x00FF text converts back to the bytes 0 and 255 for a VARBINARY column.
        Assert.Equal(new byte[] { 0, 255 }, CsvUtility.ToDatabaseValue(row[7], "VARBINARY"));
    }

    [Fact]
    public async Task DumpWithDataAndRoutinesReplaysIntoAnEmptyServerAsScriptRunDoes()
    {
        string s = TestDb.NewSchema(), path = Path.Combine(Dir(), "d.sql");
        // The schema covers an empty and a NULL binary, a generated column, a procedure, a
        // trigger, a function whose BEGIN…END body holds semicolons, and a view that calls the
        // function.
        TestDb.Exec($"USE {s}; CREATE TABLE t (id INT PRIMARY KEY, b VARBINARY(4), g INT AS (id * 2)); INSERT INTO t (id, b) VALUES (1, ''), (2, NULL); " +
            "CREATE PROCEDURE p() SELECT 7; CREATE TRIGGER tr BEFORE INSERT ON t FOR EACH ROW SET NEW.b = 'x'; " +
            "CREATE FUNCTION f(x INT) RETURNS INT DETERMINISTIC BEGIN DECLARE y INT; SET y = x + 1; RETURN y; END; CREATE VIEW v AS SELECT f(id) AS id FROM t");
        using (var c = TestDb.Open())
            await DatabaseDump.WriteAsync(await DatabaseProvider.DetectAsync(c), s, path, new DatabaseDump.Options());
        TestDb.Exec("DROP DATABASE " + s);
        using (var c = TestDb.Open())
            foreach (string statement in SqlScript.Split(File.ReadAllText(path)))
                await new MySqlCommand(statement, c).ExecuteNonQueryAsync();
        Assert.Equal("7", TestDb.Scalar($"CALL {s}.p()")!.ToString());
        // Expected parts: row 1 has an empty b (HEX gives '') and g 2, and row 2 has a NULL b and
        // g 4. Also f(2) is 3, the view has 2 rows and one trigger exists. The empty b also shows
        // that the trigger, which sets b to 'x', did not change the replayed row.
        Assert.Equal("1::2,2:-:4/3/2/1", TestDb.Scalar($"SELECT CONCAT_WS('/', (SELECT GROUP_CONCAT(id, ':', IFNULL(HEX(b), '-'), ':', g ORDER BY id) FROM {s}.t), " +
            $"{s}.f(2), (SELECT COUNT(*) FROM {s}.v), (SELECT COUNT(*) FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = '{s}'))"));
    }
}
