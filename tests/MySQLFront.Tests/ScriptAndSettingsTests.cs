/*
 * Tests SqlScript.Split, SqlFormatter.Format and the settings file. The settings are saved from
 * OptionsForm's result and loaded again, and AppSettings.Load falls back to defaults when values
 * or the XML are bad.
 */
using System.Xml.Linq;

namespace MySQLFront.Tests;

public class ScriptAndSettingsTests
{
    [Fact]
    public void SplitHonoursQuotesAndComments()
    {
        var script = "-- nagłówek; bez polecenia\n# też; komentarz\nSELECT 'a;\\'b''c', \"d;\"\"e\", `f;``g` FROM t; /* ; */ ;\n" +
                     "SELECT 1 /* w środku; */ + 2 -- koniec;\n, 3;\n/*!40101 SET NAMES utf8mb4 */;\nSELECT 5--2;\nSELECT 'x' -- ostatnie bez średnika";
        Assert.Equal(new[]
        {
            "SELECT 'a;\\'b''c', \"d;\"\"e\", `f;``g` FROM t",
            "SELECT 1 /* w środku; */ + 2 -- koniec;\n, 3",
            "/*!40101 SET NAMES utf8mb4 */",
            "SELECT 5--2",
            "SELECT 'x'"
        }, SqlScript.Split(script));
    }

    [Fact]
    public void SplitRunsDelimiterBlocksAsDumpWritesThem()
    {
        var body = "CREATE PROCEDURE p()\nBEGIN\n  INSERT INTO t VALUES (1); -- średnik w treści\n  INSERT INTO t VALUES (2);\nEND";
        // DELIMITER $$ makes $$ the terminator, so the procedure body stays one piece despite its
        // semicolons. The DELIMITER lines themselves are never returned, CRLF line ends are
        // accepted, and a block holding only a comment yields nothing.
        var script = "CREATE TABLE t (id INT);\r\nDELIMITER $$\r\n" + body + "$$\nDELIMITER ;\n\n" +
                     "DELIMITER $$\n-- brak definicji TRIGGER x$$\nDELIMITER ;\nCALL p();\n";
        var statements = SqlScript.Split(script);
        Assert.Equal(new[] { "CREATE TABLE t (id INT)", body, "CALL p()" }, statements);
        // The server takes the pieces as they are.
        var schema = TestDb.NewSchema();
        using (var c = TestDb.Open(schema))
            foreach (var s in statements) new MySqlConnector.MySqlCommand(s, c).ExecuteNonQuery();
        // The procedure inserts 1 and 2, so SUM gives 3, which comes back as a decimal.
        Assert.Equal(3m, TestDb.Scalar($"SELECT SUM(id) FROM {schema}.t"));
        TestDb.Exec("DROP DATABASE " + schema);
    }

    [Fact]
    public void FormatBreaksClausesAndLeavesQuotedTextAlone()
    {
        // Keywords are upper-cased and FROM, LEFT JOIN, WHERE and ORDER BY each start a new line.
        // LEFT( as a function is only upper-cased. Quoted and backquoted text and the words after
        // -- stay as written.
        Assert.Equal("SELECT a, 'from x', `where`\nFROM t\nLEFT JOIN u ON t.id = u.id\nWHERE LEFT(b, 1) = 'a' -- order by\nORDER BY a",
            SqlFormatter.Format("select a, 'from x', `where` from t left join u on t.id = u.id where left(b, 1) = 'a' -- order by\n  order by a"));
    }

    // Made on the window thread like every form: under Mono the first thread that makes one
    // receives the work posted to every window thread.
    [Fact]
    public void OptionsDialogResultRoundTripsThroughSettingsFile() => Ui.Run(async () =>
    {
        // The dialog builds a separate Result; the check on original below shows the passed
        // settings are left unchanged.
        var original = new AppSettings();
        using var form = new OptionsForm(original);
        var all = form.Controls.Cast<Control>().ToList();
        // Only the form's direct controls are read, in order: the combos are language, font and
        // charset, and the numbers are font size, page size and maximum rows.
        var combos = all.OfType<ComboBox>().ToList();
        var numbers = all.OfType<NumericUpDown>().ToList();
        combos[0].SelectedItem = combos[0].Items.Cast<object>().Single(x => x.ToString() == "English");
        combos[1].Text = "DejaVu Sans Mono";
        numbers[0].Value = 12.5m;
        numbers[1].Value = 7;
        numbers[2].Value = 500;
        combos[2].Text = "latin2";
        all.OfType<CheckBox>().Single().Checked = true;
        // Save writes to AppSettings.FilePath and Load reads it back; the "English" entry is
        // stored as "en".
        form.Result.Save();
        var loaded = AppSettings.Load();
        Assert.Equal(("en", "DejaVu Sans Mono", 12.5f, 7, 500, "latin2", true),
            (loaded.LanguageCode, loaded.EditorFontName, loaded.EditorFontSize, loaded.DefaultPageSize, loaded.MaxResultRows, loaded.DefaultCharset, loaded.ShowSystemDatabases));
        Assert.Equal(("pl", 10f), (original.LanguageCode, original.EditorFontSize));
        await Task.CompletedTask;
    });

    [Fact]
    public void SettingsFileWithBadValuesLoadsDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath));
        // Each value is out of range or unreadable (font size 40, page size 0, 99 rows, "tak",
        // language "xx"), and each falls back to its default. EditorFontName and DefaultCharset
        // are missing and also get defaults.
        new XElement("Settings", new XElement("EditorFontSize", "40"), new XElement("DefaultPageSize", "0"),
            new XElement("MaxResultRows", "99"), new XElement("ShowSystemDatabases", "tak"), new XElement("LanguageCode", "xx")).Save(AppSettings.FilePath);
        var s = AppSettings.Load();
        Assert.Equal((10f, 100, 20000, false, "pl", "Consolas", "utf8mb4"),
            (s.EditorFontSize, s.DefaultPageSize, s.MaxResultRows, s.ShowSystemDatabases, s.LanguageCode, s.EditorFontName, s.DefaultCharset));
        // Truncated XML does not throw; Load still returns defaults.
        File.WriteAllText(AppSettings.FilePath, "<Settings><EditorFontSize>");
        Assert.Equal(10f, AppSettings.Load().EditorFontSize);
    }
}
