/*
 * Carries out the context actions on the object selected in the tree. Each method first checks
 * that the selected node is a kind the action supports. Destructive actions ask for confirmation,
 * and the work is delegated to _svc. The object grid is reloaded only when the set or names of
 * objects may have changed, and errors surface as messages.
 */
using System.Windows.Forms;

namespace MySQLFront;

sealed partial class MainForm
{
    /// <summary>Zaznaczony węzeł operujący na konkretnym obiekcie bazy danych.</summary>
    NodeInfo? SelectedObject => SelectedNode is { Kind: NodeKind.Table or NodeKind.View or NodeKind.Sequence or NodeKind.Procedure or NodeKind.Function } n ? n : null;

    /// <summary>Usuwa obiekt (tabelę/widok/sekwencję) po potwierdzeniu.</summary>
    async Task DropSelectedAsync()
    {
        // Drop is the only action here that requires a chosen schema.
        if (_schema is null) { _svc.ShowInfo("Najpierw wybierz lub utwórz bazę danych."); return; }
        if (SelectedObject is not { } node) return;
        // Views map to VIEW, sequences to SEQUENCE and every other kind to TABLE. The result fills
        // the prompt and is passed to DropObjectAsync.
        string kind = node.Kind == NodeKind.View ? "VIEW" : node.Kind == NodeKind.Sequence ? "SEQUENCE" : "TABLE";
        if (!_svc.Confirm($"Czy na pewno chcesz trwale usunąć obiekt {node.Name} ({kind})? Tej operacji nie można cofnąć."))
            return;
        try
        {
            await _svc.DropObjectAsync(node, kind);
            await RefreshObjectsAsync();
        }
        catch (Exception ex) { _svc.ShowError(ex.Message); }
    }

    /// <summary>Czyści zawartość zaznaczonej tabeli po potwierdzeniu.</summary>
    async Task TruncateSelectedAsync()
    {
        // Truncation applies to tables only, and the grid is not refreshed afterwards.
        if (SelectedObject is not { Kind: NodeKind.Table } node) return;
        if (!_svc.Confirm($"Czy na pewno chcesz wyczyścić zawartość tabeli {node.Name}?"))
            return;
        try
        {
            await _svc.TruncateTableAsync(node);
        }
        catch (Exception ex) { _svc.ShowError(ex.Message); }
    }

    /// <summary>Zmienia nazwę zaznaczonej tabeli i przeładowuje listę obiektów.</summary>
    async Task RenameSelectedAsync()
    {
        if (SelectedObject is not { Kind: NodeKind.Table } node) return;
        try
        {
            // A refresh follows because the object's name in the grid changes.
            await _svc.RenameTableAsync(node);
            await RefreshObjectsAsync();
        }
        catch (Exception ex) { _svc.ShowError(ex.Message); }
    }

    async Task DesignSelectedAsync()
    {
        if (SelectedObject is not { Kind: NodeKind.Table } node) return;
        try
        {
            await _svc.DesignExistingTableAsync(node);
            await RefreshObjectsAsync();
        }
        catch (Exception ex) { _svc.ShowError(ex.Message); }
    }

    /// <summary>Tworzy nową tabelę w bieżącej bazie.</summary>
    async Task CreateTableAsync()
    {
        await _svc.NewTableAsync(_schema);
    }

    /// <summary>Eksportuje zaznaczoną tabelę lub widok.</summary>
    async Task ExportSelectedAsync()
    {
        // Differs from ExportCsvSelectedAsync only in the boolean passed to ExportTableAsync.
        if (SelectedObject is not { Kind: NodeKind.Table or NodeKind.View } node) return;
        try
        {
            await _svc.ExportTableAsync(node, true);
        }
        catch (Exception ex) { _svc.ShowError(ex.Message); }
    }

    /// <summary>Eksportuje zaznaczoną tabelę lub widok (wariant CSV).</summary>
    async Task ExportCsvSelectedAsync()
    {
        if (SelectedObject is not { Kind: NodeKind.Table or NodeKind.View } node) return;
        try
        {
            await _svc.ExportTableAsync(node, false);
        }
        catch (Exception ex) { _svc.ShowError(ex.Message); }
    }

    /// <summary>Importuje dane z pliku CSV do zaznaczonego obiektu.</summary>
    async Task ImportCsvSelectedAsync()
    {
        // Unlike export, import accepts any kind that SelectedObject lets through.
        if (SelectedObject is not { } node) return;
        try
        {
            await _svc.ImportCsvAsync(node);
        }
        catch (Exception ex) { _svc.ShowError(ex.Message); }
    }
}
