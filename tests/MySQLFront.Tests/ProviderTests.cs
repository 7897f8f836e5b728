/*
 * Checks ServerVersion parsing and the provider chosen for the test server, then reads back the
 * metadata of a schema created for the test.
 */
using MySQLFront.Database;

namespace MySQLFront.Tests;

/// <summary>Engine detection and the metadata queries that the tree, the views and the dump read.</summary>
public class ProviderTests
{
    [Fact]
    public void VersionTellsEnginesApartAndComparesMajorAndMinor()
    {
        // A "-MariaDB" suffix marks MariaDB. AtLeast compares the major number, then the minor
        // one: 10.11 passes (10, 11) but not (11, 0), and 8.0 passes (5, 7) but not (8, 1).
        var maria = new ServerVersion("10.11.6-MariaDB-log");
        var mysql = new ServerVersion("8.0.36");
        Assert.Equal((ServerKind.MariaDb, true, false), (maria.Kind, maria.AtLeast(10, 11), maria.AtLeast(11, 0)));
        Assert.Equal((ServerKind.MySql, true, false), (mysql.Kind, mysql.AtLeast(5, 7), mysql.AtLeast(8, 1)));
    }

    [Fact]
    public async Task MetadataQueriesReadATestSchema()
    {
        string s = TestDb.NewSchema();
        // Table a covers a quoted default, NOT NULL, a missing default and a virtual generated
        // column. Table b has a two-column key and a cascading foreign key, and v is a view.
        TestDb.Exec($"CREATE TABLE {s}.a (id INT PRIMARY KEY, code VARCHAR(9) NOT NULL DEFAULT 'x', note TEXT, " +
            $"total INT AS (id * 2) VIRTUAL, UNIQUE KEY uq (code)); CREATE TABLE {s}.b (id INT, a_id INT, PRIMARY KEY (id, a_id), " +
            $"CONSTRAINT fk FOREIGN KEY (a_id) REFERENCES {s}.a (id) ON DELETE CASCADE); CREATE VIEW {s}.v AS SELECT 1 AS x");
        using var connection = TestDb.Open();
        var provider = await DatabaseProvider.DetectAsync(connection);
        Assert.IsType<MariaDbProvider>(provider);
        Assert.Equal(new[] { "a", "b" }, await provider.GetTablesAsync(s));
        Assert.Equal(new[] { "v" }, await provider.GetViewsAsync(s));
        // GetTableListAsync returns tables and views together, each with its TableType.
        Assert.Equal(new[] { "BASE TABLE", "BASE TABLE", "VIEW" }, (await provider.GetTableListAsync(s)).Select(t => t.TableType));

        var columns = await provider.GetColumnsAsync(s, "a");
        // A default keeps its quotes ("'x'"), while a column without one gives null.
        Assert.Equal(("'x'", false, null, true), (columns[1].Default, columns[1].Nullable, columns[2].Default, columns[3].IsGenerated));
        Assert.Equal(new[] { "id", "a_id" }, await provider.GetPrimaryKeyAsync(s, "b"));
        Assert.Equal(new[] { "PRIMARY", "UNIQUE" }, (await provider.GetIndexesAsync(s, "a")).Select(i => i.TypeText));
        var key = Assert.Single(await provider.GetForeignKeysAsync(s, "b"));
        // ReferenceText joins the target table with its columns in parentheses.
        Assert.Equal(("fk", "a_id", "a (id)", "CASCADE"), (key.Name, key.ColumnsText, key.ReferenceText, key.OnDelete));
    }
}
