/*
 * Exercises TableDesignForm without showing it. The tests edit its Cols, Checks and Fks rows
 * directly, read the statement from BuildSql and run it through SaveAsync. Open detects the
 * provider and waits for LoadAsync, and a null table name starts a new table. Each test runs
 * inside Ui.Run because forms are made on the window thread. A further test checks that
 * ForeignKeyForm shows the columns of the table chosen last.
 */
using MySqlConnector;
using MySQLFront.Database;

namespace MySQLFront.Tests;

public class TableDesignFormTests
{
    /// <summary>
    /// LoadAsync must complete before the rows are read or BuildSql is called.
    /// </summary>
    static async Task<TableDesignForm> Open(MySqlConnection conn, string db, string? table)
    {
        var form = new TableDesignForm(await DatabaseProvider.DetectAsync(conn), db, table);
        await form.LoadAsync();
        return form;
    }

    [Fact]
    public void NewTableIsCreatedFromTheRows() => Ui.Run(async () =>
    {
        string db = TestDb.NewSchema();
        using var conn = TestDb.Open();
        using var form = await Open(conn, db, null);
        form.NameBox.Text = "t";
        form.Cols.Add(new ColRow { Name = "id", Type = "INT", Size = "", Nullable = false, PrimaryKey = true, AutoIncrement = true });
        // The default holds a quote, so it has to be escaped in the generated statement to read
        // back as a'b.
        form.Cols.Add(new ColRow { Name = "s", Size = "9", Default = "a'b" });
        form.Cols.Add(new ColRow { Name = "g", Type = "INT", Size = "", GenerationExpression = "CHAR_LENGTH(s)", GenerationStorage = "STORED" });
        form.Checks.Add(new CheckRow { Name = "chk", Expression = "s <> 'x'" });
        Assert.Equal(DialogResult.OK, await form.SaveAsync());
        TestDb.Exec($"INSERT INTO {db}.t () VALUES ()");
        // An empty insert yields the auto-increment 1, the default a'b and the stored expression
        // CHAR_LENGTH('a'b') = 3.
        Assert.Equal("1|a'b|3", TestDb.Scalar($"SELECT CONCAT_WS('|', id, s, g) FROM {db}.t"));
        // The check constraint rejects 'x'.
        Assert.Throws<MySqlException>(() => TestDb.Exec($"INSERT INTO {db}.t (s) VALUES ('x')"));
    });

    [Fact]
    public void AlterAppliesOnlyTheChangedRowsAndKeepsData() => Ui.Run(async () =>
    {
        string db = TestDb.NewSchema();
        TestDb.Exec($"CREATE TABLE {db}.p (id INT PRIMARY KEY); INSERT INTO {db}.p VALUES (1);" +
            $"CREATE TABLE {db}.t (id INT PRIMARY KEY, b VARCHAR(10), c INT, s VARCHAR(9) DEFAULT 'O''x', " +
            "ts TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP, j JSON, q INT, CONSTRAINT chk CHECK (c > 0), " +
            $"CONSTRAINT fq FOREIGN KEY (q) REFERENCES p (id)); INSERT INTO {db}.t (id, b, c) VALUES (1, 'keep', 5)");
        using var conn = TestDb.Open();
        using var form = await Open(conn, db, "t");
        // A freshly loaded table gives an empty statement, so nothing changes until a row is
        // edited.
        Assert.Equal("", form.BuildSql());
        Assert.Equal("chk", form.Checks.Single().Name);
        // Indexes shift as rows change: Cols[1] is b; after RemoveAt(2) drops c, Cols[2] is s;
        // Fks[0] is the existing fq.
        form.Cols[1].Name = "b2";
        form.Cols[1].Size = "40";
        form.Cols.RemoveAt(2);
        form.Cols[2].Comment = "k";
        form.Checks.Clear();
        form.Fks[0].OnDelete = "CASCADE";
        form.Cols.Add(new ColRow { Name = "p_id", Type = "INT", Size = "", Default = "1" });
        form.Fks.Add(new FkRow { Name = "fk_p", Columns = "p_id", RefTable = "p", RefColumns = "id" });
        string sql = form.BuildSql();
        // Only these clauses are checked; the statement may hold others, such as the comment and
        // the ON DELETE change.
        foreach (var part in new[] { "CHANGE COLUMN `b` `b2` VARCHAR(40)", "DROP COLUMN `c`", "DROP CONSTRAINT `chk`", "ADD CONSTRAINT `fk_p` FOREIGN KEY (`p_id`)" })
            Assert.Contains(part, sql);
        Assert.Equal(DialogResult.OK, await form.SaveAsync());
        // The renamed column keeps 'keep', and the new column takes its default 1, which matches
        // p's row, so the new foreign key holds.
        Assert.Equal("keep|1", TestDb.Scalar($"SELECT CONCAT_WS('|', b2, p_id) FROM {db}.t"));
        using var again = await Open(conn, db, "t");
        // After reloading, c is gone and p_id comes last.
        Assert.Equal("id b2 s ts j q p_id", string.Join(" ", again.Cols.Select(c => c.Name)));
        // The default is read back with the doubled quote undone.
        Assert.Equal("O'x", again.Cols[2].Default);
        Assert.Empty(again.Checks);
        Assert.Equal("fk_p fq:CASCADE", string.Join(" ", again.Fks.Select(f => f.Name + (f.Name == "fq" ? ":" + f.OnDelete : ""))));
        // The reloaded table again gives an empty statement, so everything was applied.
        Assert.Equal("", again.BuildSql());
    });

    [Fact]
    public void ForeignKeyDialogListsTheColumnsOfTheLastChosenTable() => Ui.Run(async () =>
    {
        string db = TestDb.NewSchema();
        TestDb.Exec($"CREATE TABLE {db}.a (x INT PRIMARY KEY); CREATE TABLE {db}.b (y INT PRIMARY KEY); CREATE TABLE {db}.t (id INT PRIMARY KEY, r INT)");
        using var conn = TestDb.Open();
        var provider = await DatabaseProvider.DetectAsync(conn);
        using var form = new ForeignKeyForm(provider, db, "t", await provider.GetColumnsAsync(db, "t"), new[] { "a", "b", "t" });
        form.Show();
        // The second choice comes while the first table's columns still load.
        var refTable = Ui.All<ComboBox>(form).First();
        // The second choice comes straight after the first, so the columns of table a may still be
        // loading when b is chosen.
        refTable.SelectedIndex = 0;
        refTable.SelectedIndex = 1;
        var refColumns = Ui.All<CheckedListBox>(form).Last();
        await Ui.Until(() => refColumns.Items.Count > 0);
        // Leaves time for a late result from the first choice to arrive before the list is
        // checked.
        await Task.Delay(500);
        Assert.Equal(new[] { "y" }, refColumns.Items.Cast<string>());
    });

    [Fact]
    public void EmptyNameOrFailingStatementKeepsTheDialogOpen()
    {
        // The two answers record the texts of the two message boxes the failed saves show.
        var texts = new List<string>();
        Ui.Run(async () =>
        {
            using var conn = TestDb.Open();
            using var form = await Open(conn, TestDb.NewSchema(), null);
            // A null result means the dialog stays open; here the table name is empty.
            Assert.Null(await form.SaveAsync());
            form.NameBox.Text = "t";
            // The server rejects the unknown type, and the message starts with "Błąd: ".
            form.Cols.Add(new ColRow { Name = "x", Type = "NOSUCHTYPE" });
            Assert.Null(await form.SaveAsync());
        }, f => { texts.Add(Ui.Texts(f)); return Ui.Press(f, DialogResult.OK); }, f => { texts.Add(Ui.Texts(f)); return Ui.Press(f, DialogResult.OK); });
        Assert.Contains("Podaj nazwę tabeli.", texts[0]);
        Assert.Contains("Błąd: ", texts[1]);
    }
}
