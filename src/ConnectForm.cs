/*
 * Builds a fixed-size dialog for editing a server session by stacking section headers and labelled
 * input rows from top to bottom. Each call advances the shared _y offset, so the window height
 * comes from where the last row ends. Fields are filled from the given account, or from a new one
 * when it is null. Certificate and timeout settings live in a separate copy that the advanced
 * dialog may replace. Clicking the accept button, or pressing Enter, runs Apply, which combines
 * the controls and that copy into a new Account exposed as Result; cancelling leaves Result unset.
 */
namespace MySQLFront;

/// <summary>Dialog nowego połączenia i edycji zapisanej sesji.</summary>
public sealed class ConnectForm : LocalizedForm
{
    private readonly TextBox _name = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _host = new() { Text = "127.0.0.1", BorderStyle = BorderStyle.FixedSingle };
    private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Value = 3306, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _user = new() { Text = "root", BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _database = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly ComboBox _charset = new() { DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat };
    private readonly ComboBox _ssl = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// Holds the certificate, key and timeout settings. It starts as a clone of the source account,
    /// so those values survive even if the advanced dialog is never opened.
    /// </summary>
    private Account _advanced;

    /// <summary>
    /// Set only by Apply, so it stays null when the dialog is cancelled or closed.
    /// </summary>
    public Account Result { get; private set; }

    private static readonly Color Accent = Color.FromArgb(37, 99, 235);
    private static readonly Color AccentHover = Color.FromArgb(29, 78, 216);
    private static readonly Color TextPrimary = Color.FromArgb(31, 41, 55);
    private static readonly Color TextSecondary = Color.FromArgb(107, 114, 128);
    private static readonly Color LineColor = Color.FromArgb(229, 231, 235);
    private static readonly Color SecondaryBg = Color.FromArgb(243, 244, 246);
    private static readonly Color SecondaryBgHover = Color.FromArgb(229, 231, 235);

    private const int PadX = 24;
    private const int CtrlX = 200;
    private const int CtrlW = 256;
    /// <summary>
    /// Vertical cursor for the next control. Header, Field and Buttons each advance it, so they
    /// must be called in display order.
    /// </summary>
    private int _y = 8;
    /// <summary>
    /// Next tab index, handed out in call order so that tabbing follows the top-to-bottom layout.
    /// </summary>
    private int _tab;

    public ConnectForm(Account account, bool connectMode)
    {
        bool isNew = account is null;
        var src = account ?? new Account();
        _advanced = src.Clone();
        // NumericUpDown throws when Value is set outside its Minimum to Maximum range, so an
        // out-of-range stored port is reset to 3306 first. This runs after the clone, which keeps
        // the old port, but Apply takes no port from the clone.
        if (src.Port is < 1 or > 65535) src.Port = 3306;

        Text = connectMode ? "Nowe połączenie" : (isNew ? "Dodaj sesję" : "Właściwości sesji");
        Font = new Font("Segoe UI", 9);
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;

        Header("PROFIL");
        _name.Text = src.Name;
        Field("Nazwa połączenia", _name, CtrlW, "np. „Serwer produkcyjny” — nazwa widoczna na liście sesji");

        Header("SERWER");
        _host.Text = src.Host;
        Field("Serwer (host)", _host, CtrlW);
        _port.Value = src.Port;
        Field("Port", _port, 130);

        Header("UWIERZYTELNIANIE");
        _user.Text = src.User;
        Field("Użytkownik", _user, CtrlW);
        _password.Text = src.Password;
        Field("Hasło", _password, CtrlW);

        Header("OPCJE");
        _database.Text = src.Database;
        Field("Baza danych", _database, CtrlW,
            "opcjonalnie — np. nazwa_bazy");
        _ssl.Items.AddRange(new object[]
        {
            "Preferred (domyślnie)", "None (bez SSL)", "Required",
            "VerifyCA", "VerifyFull",
        });
        // Unknown or empty modes map to index 0, Preferred. The index order must match both the
        // item list above and SslText; for example, "VerifyCA" gives 3, and SslText(3) gives
        // "VerifyCA" back.
        _ssl.SelectedIndex = SslIndex(src.SslMode);
        Field("SSL", _ssl, CtrlW);

        var advanced = new Button { Text = "Certyfikaty i limity...", Height = 25 };
        advanced.Click += (_, _) =>
        {
            using var dialog = new AdvancedConnectionForm(_advanced);
            // Only an OK result replaces _advanced; cancelling keeps the earlier settings.
            if (dialog.ShowDialog(this) == DialogResult.OK)
                _advanced = dialog.Result;
        };
        Field("Zaawansowane", advanced, CtrlW);
        _charset.Items.AddRange(new object[]
        {
            "utf8mb4", "utf8", "utf8mb3", "latin1", "latin2",
            "latin5", "cp1250", "cp1251", "cp1257",
            "gbk", "big5", "sjis", "ascii",
        });
        string currentCharset = src.CharacterSet;
        // A blank stored charset selects the first item, utf8mb4. Otherwise the text is set
        // directly, which also works for names not in the list because the combo box is an
        // editable drop-down.
        if (string.IsNullOrWhiteSpace(currentCharset))
            _charset.SelectedIndex = 0;
        else
            _charset.Text = currentCharset.Trim();
        Field("Zestaw znaków", _charset, CtrlW,
            "opcjonalnie — np. utf8mb4; można wpisać własny");

        Buttons(connectMode ? "Połącz" : (isNew ? "Dodaj" : "Zapisz"));
        // The height follows the final _y plus a bottom margin, so added rows grow the window with
        // no other changes.
        ClientSize = new Size(480, _y + 14);
    }

    private void Header(string title)
    {
        // Each header takes 38 pixels: 6 above the bold title, 22 for the title line, and 10 below
        // a one-pixel divider. The divider spans the 432-pixel content width, which is 480 minus
        // 24 on each side.
        _y += 6;
        Controls.Add(new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Accent,
            BackColor = Color.White,
            AutoSize = true,
            Location = new Point(PadX, _y),
        });
        _y += 22;
        Controls.Add(new Panel
        {
            BackColor = LineColor,
            Height = 1,
            Location = new Point(PadX, _y),
            Width = 432,
        });
        _y += 10;
    }

    private void Field(string caption, Control input, int width = CtrlW, string hint = null)
    {
        Controls.Add(new Label
        {
            Text = caption,
            ForeColor = TextPrimary,
            BackColor = Color.White,
            AutoSize = true,
            Location = new Point(PadX, _y + 5),
        });
        input.Location = new Point(CtrlX, _y + 1);
        input.Width = width;
        input.BackColor = Color.White;
        input.TabIndex = _tab++;
        Controls.Add(input);
        // Each row advances 28 pixels. A hint adds 15 more, shown in smaller grey text under the
        // input and aligned with it at CtrlX.
        _y += 28;
        if (hint is not null)
        {
            Controls.Add(new Label
            {
                Text = hint,
                Font = new Font("Segoe UI", 8),
                ForeColor = TextSecondary,
                BackColor = Color.White,
                AutoSize = true,
                Location = new Point(CtrlX, _y),
            });
            _y += 15;
        }
    }

    private void Buttons(string okText)
    {
        int width = 480;
        _y += 18;
        var ok = new Button { Text = okText, DialogResult = DialogResult.OK, Width = 116, Height = 34 };
        ok.FlatStyle = FlatStyle.Flat;
        ok.BackColor = Accent;
        ok.ForeColor = Color.White;
        ok.Cursor = Cursors.Hand;
        ok.FlatAppearance.BorderSize = 0;
        ok.FlatAppearance.MouseOverBackColor = AccentHover;
        ok.TabIndex = _tab++;
        // Apply runs on a click and also through AcceptButton on Enter, so Result is built before
        // ShowDialog returns OK to the caller.
        ok.Click += (_, _) => Apply();
        // Cancel has no click handler, so Result stays null on that path.
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 100, Height = 34 };
        cancel.FlatStyle = FlatStyle.Flat;
        cancel.BackColor = SecondaryBg;
        cancel.ForeColor = TextPrimary;
        cancel.Cursor = Cursors.Hand;
        cancel.FlatAppearance.BorderColor = LineColor;
        cancel.FlatAppearance.MouseOverBackColor = SecondaryBgHover;
        cancel.TabIndex = _tab++;
        // With a width of 480 and PadX of 24, the right edge is 456. OK therefore lands at x 340,
        // and Cancel, 10 pixels to its left, at x 230.
        int right = width - PadX;
        cancel.Location = new Point(right - cancel.Width - 10 - ok.Width, _y);
        ok.Location = new Point(right - ok.Width, _y);
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(cancel);
        Controls.Add(ok);
        _y += ok.Height;
    }

    private static int SslIndex(string mode)
        => mode switch { "None" => 1, "Required" => 2, "VerifyCA" => 3, "VerifyFull" => 4, _ => 0 };

    private static string SslText(int index)
        => index switch { 1 => "None", 2 => "Required", 3 => "VerifyCA", 4 => "VerifyFull", _ => "Preferred" };

    private void Apply()
    {
        // Builds a new Account instead of changing the one passed in. Connection fields come from
        // the controls, and certificate and timeout fields come from _advanced.
        var account = new Account
        {
            Name = _name.Text.Trim(),
            Host = _host.Text.Trim(),
            Port = (int)_port.Value,
            User = _user.Text.Trim(),
            Password = _password.Text,
            Database = _database.Text.Trim(),
            CharacterSet = string.IsNullOrWhiteSpace(_charset.Text) ? "" : _charset.Text.Trim(),
            SslMode = SslText(_ssl.SelectedIndex),
            SslCa = _advanced.SslCa,
            SslCert = _advanced.SslCert,
            SslKey = _advanced.SslKey,
            CertificateFile = _advanced.CertificateFile,
            CertificatePassword = _advanced.CertificatePassword,
            ServerRsaPublicKeyFile = _advanced.ServerRsaPublicKeyFile,
            AllowPublicKeyRetrieval = _advanced.AllowPublicKeyRetrieval,
            ConnectionTimeout = _advanced.ConnectionTimeout,
            CommandTimeout = _advanced.CommandTimeout
        };
        if (account.Name.Length == 0) account.Name = $"{account.Host}:{account.Port}";
        Result = account;
    }
}
