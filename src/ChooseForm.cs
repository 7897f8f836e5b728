/*
 * Shows a modal list of strings and reports the user's pick. The first item is preselected so that
 * OK returns a value at once. Double-clicking an item closes the dialog with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MySQLFront
{
    /// <summary>Prosty dialog wyboru jednego elementu z listy (np. kolumny).</summary>
    public sealed class ChooseForm : LocalizedForm
    {
        /// <summary>
        /// Selected is null, and SelectedIndex is -1, when the list is empty.
        /// </summary>
        public string? Selected => _list.SelectedItem as string;
        public int SelectedIndex => _list.SelectedIndex;
        private readonly ListBox _list = new() { BorderStyle = BorderStyle.FixedSingle };

        public ChooseForm(string title, string label, System.Collections.Generic.IEnumerable<string> items)
        {
            Text = title;
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 300);

            var lbl = new Label { Text = label, AutoSize = true, Location = new Point(16, 16) };
            _list.Location = new Point(16, 40);
            _list.Size = new Size(368, 200);
            foreach (var item in items) _list.Items.Add(item);
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 100, Height = 30, Location = new Point(184, 254) };
            var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(294, 254) };
            // Setting DialogResult closes a modal form. The null check stops a double-click on
            // empty space from closing it with nothing selected.
            _list.DoubleClick += (_, _) => { if (_list.SelectedItem != null) DialogResult = DialogResult.OK; };
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.Add(lbl);
            Controls.Add(_list);
            Controls.Add(ok);
            Controls.Add(cancel);
        }
    }
}
