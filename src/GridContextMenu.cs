/*
 * Adds a right-click menu to a result grid with three actions: copy the current cell, copy the
 * current row as tab-separated text, and export the caller's table to CSV. Each action reads the
 * grid or calls the supplied delegate at click time, so it always works on what is shown at that
 * moment.
 */
using System.Data;
using System.Text;
using System.Windows.Forms;

namespace MySQLFront;

/// <summary>
/// Menu kontekstowe dla siatek wyników zapytań: kopiowanie komórki, wiersza i eksport do CSV.
/// </summary>
public static class GridContextMenu
{
    /// <summary>
    /// Dołącza menu kontekstowe do podanej siatki.
    /// </summary>
    /// <param name="grid">Siatka wyników, dla której zostanie utworzone menu kontekstowe.</param>
    /// <param name="getTable">Dostarcza aktualne dane siatki do eksportu (np. aktualny <c>DataTable</c>).</param>
    public static void Attach(DataGridView grid, Func<DataTable?> getTable)
    {
        var menu = new ContextMenuStrip();

        var copyCell = new ToolStripMenuItem("Kopiuj komórkę");
        copyCell.Click += (_, _) =>
        {
            // Does nothing when there is no current cell or its value is null; an empty text (a
            // database NULL too) empties the clipboard, which SetText refuses to do.
            var value = grid.CurrentCell?.Value;
            if (value != null)
            {
                string text = Convert.ToString(value) ?? "";
                if (text.Length == 0) Clipboard.Clear(); else Clipboard.SetText(text);
            }
        };

        var copyRow = new ToolStripMenuItem("Kopiuj wiersz");
        copyRow.Click += (_, _) =>
        {
            if (grid.CurrentRow == null)
            {
                return;
            }

            var sb = new StringBuilder();
            foreach (DataGridViewCell cell in grid.CurrentRow.Cells)
            {
                // Cells are joined by tabs in column order, so values 1 and Ann give 1, a tab,
                // then Ann. The trailing tab is trimmed below.
                sb.Append(Convert.ToString(cell.Value)).Append('\t');
            }
            string row = sb.ToString().TrimEnd('\t');
            if (row.Length == 0) Clipboard.Clear(); else Clipboard.SetText(row);
        };

        var exportCsv = new ToolStripMenuItem("Eksportuj widoczne dane do CSV...");
        exportCsv.Click += (_, _) =>
        {
            // getTable is called on each click rather than at attach time, so exports reflect data
            // loaded later. A null table skips the export; the rows are those its filtered, sorted
            // view shows.
            var table = getTable();
            if (table != null)
            {
                ExportHelper.ExportCsvInteractive(table.DefaultView.ToTable(), "eksport");
            }
        };

        menu.Items.Add(copyCell);
        menu.Items.Add(copyRow);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exportCsv);

        // Assigning replaces any context menu the grid already had.
        grid.ContextMenuStrip = menu;
    }
}
