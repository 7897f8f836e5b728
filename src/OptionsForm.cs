/*
 * Edits the program settings, one control per AppSettings field. The caller reads Result (a copy of
 * the settings it passed in, filled from the controls) after ShowDialog returns OK and saves it.
 */
namespace MySQLFront;

/// <summary>Dialog ustawień programu.</summary>
public sealed class OptionsForm : LocalizedForm
{
    /// <summary>
    /// The settings passed in. Result starts from a clone of them, so any field that no control
    /// here edits keeps its passed-in value.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// DropDownList allows only the listed languages. When the saved code matches none of them,
    /// nothing is selected and Result keeps the old LanguageCode.
    /// </summary>
    private readonly ComboBox _language = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// DropDown lets the user type a font name that is not among the installed families. Result
    /// takes the text trimmed and unchecked, so an emptied box gives an empty name.
    /// </summary>
    private readonly ComboBox _font = new() { DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat };
    // The ranges are the ones AppSettings.Load accepts, so a saved value always loads back.
    private readonly NumericUpDown _fontSize = new() { Minimum = 6, Maximum = 32, DecimalPlaces = 1 };
    /// <summary>
    /// Maximum int.MaxValue keeps the (int) cast in Result within range; the same holds for the
    /// maximum-rows box below.
    /// </summary>
    private readonly NumericUpDown _pageSize = new() { Minimum = 1, Maximum = int.MaxValue };
    private readonly NumericUpDown _maxRows = new() { Minimum = 100, Maximum = int.MaxValue };
    /// <summary>
    /// DropDown style makes the five listed charsets only suggestions: any typed name goes to
    /// Result, trimmed.
    /// </summary>
    private readonly ComboBox _charset = new() { DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat };
    private readonly CheckBox _systemDatabases = new() { Text = "Pokazuj bazy systemowe (mysql, information_schema, ...)", AutoSize = true };

    /// <summary>Built from the controls on each access.</summary>
    public AppSettings Result
    {
        // Builds a new object from the controls' current state on every access. Reading it twice
        // gives two separate objects, and reading it before the dialog is shown gives the values
        // set by the constructor.
        get
        {
            var result = _settings.Clone();
            result.LanguageCode = (_language.SelectedItem as UiLanguage.LanguageChoice)?.Code ?? result.LanguageCode;
            result.EditorFontName = _font.Text.Trim();
            // decimal to float: 10.5 in the box gives 10.5f.
            result.EditorFontSize = (float)_fontSize.Value;
            result.DefaultPageSize = (int)_pageSize.Value;
            result.MaxResultRows = (int)_maxRows.Value;
            result.DefaultCharset = _charset.Text.Trim();
            result.ShowSystemDatabases = _systemDatabases.Checked;
            return result;
        }
    }

    public OptionsForm(AppSettings settings)
    {
        _settings = settings;
        Text = "Ustawienia programu";
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 300);

        // Language files found in a Languages folder come through AvailableLanguages as well.
        foreach (var choice in UiLanguage.AvailableLanguages)
        {
            _language.Items.Add(choice);
            // Only the saved code is normalized before the comparison. If several choices match,
            // the last one ends up selected.
            if (choice.Code == UiLanguage.NormalizeCode(settings.LanguageCode)) _language.SelectedItem = choice;
        }
        foreach (var family in FontFamily.Families) _font.Items.Add(family.Name);
        // Set as text, not as the selected item, so a saved name missing from the font list is
        // still shown and kept.
        _font.Text = settings.EditorFontName;
        // Assigning Value outside Minimum..Maximum throws ArgumentOutOfRangeException, so the
        // incoming settings must already lie in the ranges above; the same holds for the next two
        // lines.
        _fontSize.Value = (decimal)settings.EditorFontSize;
        _pageSize.Value = settings.DefaultPageSize;
        _maxRows.Value = settings.MaxResultRows;
        _charset.Items.AddRange(new object[] { "utf8mb4", "utf8", "latin1", "latin2", "cp1250" });
        _charset.Text = settings.DefaultCharset;
        _systemDatabases.Checked = settings.ShowSystemDatabases;

        // Layout cursor shared with Row. Each call puts a label at x 16, 3 px lower to line up
        // with the control's text, puts the control at x 210, then moves y down 34. After the six
        // rows below, y is 20 + 6·34 = 224.
        int y = 20;
        void Row(string label, Control control)
        {
            Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(16, y + 3) });
            control.Location = new Point(210, y);
            control.Width = 234;
            Controls.Add(control);
            y += 34;
        }
        Row("Język interfejsu:", _language);
        Row("Czcionka edytora SQL:", _font);
        Row("Rozmiar czcionki:", _fontSize);
        Row("Wierszy na stronę (Dane):", _pageSize);
        Row("Limit wierszy wyniku SQL:", _maxRows);
        Row("Domyślny zestaw znaków:", _charset);
        // The checkbox goes under the last row at y 228, above the buttons at y 254.
        _systemDatabases.Location = new Point(16, y + 4);
        Controls.Add(_systemDatabases);

        // DialogResult on each button closes the dialog without a click handler. Nothing is
        // validated, since the controls' own limits already bound the numbers.
        var ok = new Button { Text = "Zapisz", DialogResult = DialogResult.OK, Width = 100, Height = 30, Location = new Point(244, 254) };
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(354, 254) };
        // Enter presses Zapisz and Esc presses Anuluj.
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(ok);
        Controls.Add(cancel);
    }
}
