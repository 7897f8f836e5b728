/*
 * Edits the TLS, RSA and timeout options of an account on a copy, so the caller's Account stays
 * unchanged. The constructor fills the inputs from the account and lays out one row per option;
 * Save copies the inputs back into Result only when OK is clicked. Callers should read Result only
 * after the dialog returns DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MySQLFront
{
    /// <summary>
    /// Dialog zaawansowanych opcji połączenia: TLS/SSL (Preferred, Required, VerifyCA, VerifyFull)
    /// z konfiguracją certyfikatów oraz klucza publicznego RSA potrzebnego np. dla caching_sha2.
    /// </summary>
    public sealed class AdvancedConnectionForm : LocalizedForm
    {
        /// <summary>
        /// Starts as a clone of the account passed in and is updated only by Save.
        /// </summary>
        public Account Result { get; private set; }

        private readonly TextBox _ca = new();
        private readonly TextBox _cert = new();
        private readonly TextBox _key = new();
        private readonly TextBox _pfx = new();
        private readonly TextBox _pfxPassword = new() { UseSystemPasswordChar = true };
        private readonly TextBox _rsa = new();
        private readonly CheckBox _retrieveRsa = new()
        {
            Text = "Pozwól pobrać klucz RSA z serwera (potencjalnie niebezpieczne bez TLS)",
            AutoSize = true
        };
        /// <summary>
        /// These ranges match the clamps in Account.ToBuilder, so every value the dialog can
        /// produce passes through unchanged.
        /// </summary>
        private readonly NumericUpDown _connectTimeout = new()
        { Minimum = 1, Maximum = 300 };
        private readonly NumericUpDown _commandTimeout = new()
        { Minimum = 0, Maximum = 86400 };

        public AdvancedConnectionForm(Account account)
        {
            Result = account.Clone();
            Text = "Zaawansowane opcje połączenia";
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ClientSize = new Size(650, 430);
            _ca.Text = account.SslCa;
            _cert.Text = account.SslCert;
            _key.Text = account.SslKey;
            _pfx.Text = account.CertificateFile;
            _pfxPassword.Text = account.CertificatePassword;
            _rsa.Text = account.ServerRsaPublicKeyFile;
            _retrieveRsa.Checked = account.AllowPublicKeyRetrieval;
            // The values are clamped first because assigning a Value outside Minimum to Maximum
            // makes NumericUpDown throw.
            _connectTimeout.Value = Math.Clamp(account.ConnectionTimeout, 1, 300);
            _commandTimeout.Value = Math.Clamp(account.CommandTimeout, 0, 86400);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3,
                Padding = new Padding(12)
            };
            // There are three columns: a 190 px label, a stretching input, and a 42 px column for
            // the "..." browse button. AddRow fills only the first two.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));

            AddFileRow(layout, "Certyfikat CA (PEM):", _ca,
                "Certyfikaty PEM (*.pem;*.crt)|*.pem;*.crt|Wszystkie pliki (*.*)|*.*");
            AddFileRow(layout, "Certyfikat klienta (PEM):", _cert,
                "Certyfikaty PEM (*.pem;*.crt)|*.pem;*.crt|Wszystkie pliki (*.*)|*.*");
            AddFileRow(layout, "Klucz klienta (PEM):", _key,
                "Klucze PEM (*.pem;*.key)|*.pem;*.key|Wszystkie pliki (*.*)|*.*");
            AddFileRow(layout, "Certyfikat klienta (PFX):", _pfx,
                "Certyfikaty PFX (*.pfx;*.p12)|*.pfx;*.p12|Wszystkie pliki (*.*)|*.*");
            AddRow(layout, "Hasło certyfikatu PFX:", _pfxPassword);
            AddFileRow(layout, "Klucz publiczny RSA serwera:", _rsa,
                "Klucze PEM (*.pem)|*.pem|Wszystkie pliki (*.*)|*.*");
            AddRow(layout, "Timeout połączenia (s):", _connectTimeout);
            AddRow(layout, "Timeout zapytania (s, 0=brak):", _commandTimeout);

            var note = new Label
            {
                Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(12, 4, 12, 4),
                ForeColor = SystemColors.GrayText,
                Text = "VerifyCA/VerifyFull używa pliku CA. Certyfikat klienta podaj jako parę PEM albo pojedynczy PFX. Automatyczne pobieranie RSA włączaj tylko świadomie."
            };

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8)
            };
            var ok = new Button { Text = "OK", Width = 90, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Anuluj", Width = 90, DialogResult = DialogResult.Cancel };
            // The Click handler runs before the DialogResult set on the button closes the form, so
            // Result is filled before the caller sees OK.
            ok.Click += (_, _) => Save();
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            // The left padding of 202 is the 190 px label column plus the layout's 12 px padding,
            // which lines the checkbox up with the input column.
            var rsaPanel = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(202, 5, 0, 0) };
            rsaPanel.Controls.Add(_retrieveRsa);
            Controls.Add(layout);
            Controls.Add(rsaPanel);
            Controls.Add(note);
            Controls.Add(buttons);
        }

        private static void AddRow(TableLayoutPanel layout, string label, Control control)
        {
            // The post-increment returns the old RowCount as the new row's index and grows the
            // table by one row, which is 34 px high.
            var row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(3, 4, 3, 4);
            layout.Controls.Add(control, 1, row);
        }

        private static void AddFileRow(TableLayoutPanel layout, string label, TextBox box, string filter)
        {
            AddRow(layout, label, box);
            // AddRow has already incremented RowCount, so the row just added is RowCount - 1, and
            // the browse button goes in column 2 of that row.
            var row = layout.RowCount - 1;
            var button = new Button { Text = "...", Dock = DockStyle.Fill, Margin = new Padding(3, 4, 3, 4) };
            button.Click += (_, _) =>
            {
                // The file dialog opens on the current text. Cancelling it leaves the text box
                // unchanged.
                using var dialog = new OpenFileDialog { Filter = filter, FileName = box.Text };
                if (dialog.ShowDialog() == DialogResult.OK) box.Text = dialog.FileName;
            };
            layout.Controls.Add(button, 2, row);
        }

        /// <summary>
        /// Paths are trimmed, but the PFX password is kept exactly as typed. The decimal casts
        /// cannot overflow because the controls cap the values at 300 and 86400.
        /// </summary>
        private void Save()
        {
            Result.SslCa = _ca.Text.Trim();
            Result.SslCert = _cert.Text.Trim();
            Result.SslKey = _key.Text.Trim();
            Result.CertificateFile = _pfx.Text.Trim();
            Result.CertificatePassword = _pfxPassword.Text;
            Result.ServerRsaPublicKeyFile = _rsa.Text.Trim();
            Result.AllowPublicKeyRetrieval = _retrieveRsa.Checked;
            Result.ConnectionTimeout = (int)_connectTimeout.Value;
            Result.CommandTimeout = (int)_commandTimeout.Value;
        }
    }
}
