/*
 * Fetches the object summary for the current schema through a short-lived scope and copies each
 * entry into a seven-column DataTable. It then binds that table to the grid and sets the header to
 * a caption picked by the current subset, with the object count. Any exception ends as an error
 * message instead of propagating.
 */
using System.Data;

namespace MySQLFront;

sealed partial class MainForm
{
    /// <summary>Ładuje (lub przeładowuje) siatkę bieżącego podzbioru dla wybranej bazy.</summary>
    async Task RefreshObjectsAsync()
    {
        try
        {
            await using DbScope scope = await _svc.OpenScopeAsync();
            var objects = await scope.Provider.GetObjectSummaryAsync(_schema);

            var table = new DataTable();
            table.Columns.Add("Nazwa");
            table.Columns.Add("Typ");
            table.Columns.Add("Silnik");
            // Rekordy is the only typed column. The others default to string, and size is stored
            // as text already formatted by FormatSize.
            table.Columns.Add("Rekordy", typeof(long));
            table.Columns.Add("Rozmiar");
            table.Columns.Add("Kolacja");
            table.Columns.Add("Komentarz");
            foreach (var o in objects)
                table.Rows.Add(o.Name, o.Type, o.Engine, o.Rows,
                    FormatSize(o.SizeBytes), o.Collation, o.Comment);
            // The form may have closed during the awaits, so a disposed grid is left untouched.
            if (grid.IsDisposed) return;
            grid.DataSource = table;
            header.Text = _subset == ObjectSubset.Tables ? $"Tabele ({objects.Count}) — baza {_schema}"
                : _subset == ObjectSubset.Views ? $"Widoki ({objects.Count}) — baza {_schema}"
                : _subset == ObjectSubset.StoredRoutines ? $"Procedury + funkcje ({objects.Count}) — baza {_schema}"
                : $"Tabele + widoki{(_svc._provider?.SupportsSequences == true ? " + sekwencje" : "")} ({objects.Count}) — baza {_schema}";
        }
        catch (Exception ex) { _svc.ShowError(ex.Message); }
    }
}
