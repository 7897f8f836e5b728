/*
 * Dialog that lists saved accounts from a list the caller owns; the user picks one to open, or
 * adds, edits and deletes entries. Every change edits that same list in place, writes it through
 * SessionStore.Save and rebuilds the ListView with Reload. Each item carries its Account in Tag,
 * so a selection maps back to the object. When shown, the form opens the add dialog if the list is
 * empty and preselects the most recent login. OpenSelected sets Selected and closes with OK, and
 * UpdateButtons keeps Open, Edit and Delete enabled only while a row is selected.
 */
using System.ComponentModel;
using System.Drawing;

namespace MySQLFront;

/// <summary>
/// Okno wyboru i zarzadzania sesjami (lista zapisanych serwerow).
/// </summary>
public sealed class SessionForm : LocalizedForm
{
    private readonly ListView _list = new();
    /// <summary>
    /// The caller's list is held by reference, so additions, edits and deletions are visible to the
    /// caller after the dialog closes.
    /// </summary>
    private readonly List<Account> _accounts;
    private readonly Button _btnOpen;
    private readonly Button _btnDelete;
    private readonly Button _btnEdit;
    private readonly Button _btnAdd;

    private const int MarginX = 16;
    private const int BottomAreaH = 54;

    private static readonly Color Accent = Color.FromArgb(0x25, 0x63, 0xEB);
    private static readonly Color AccentHover = Color.FromArgb(0x1D, 0x4E, 0xD8);
    private static readonly Color TextPrimary = Color.FromArgb(0x1F, 0x29, 0x37);
    private static readonly Color SecondaryBg = Color.FromArgb(0xF3, 0xF4, 0xF6);
    private static readonly Color SecondaryBgHover = Color.FromArgb(0xE5, 0xE7, 0xEB);
    private static readonly Color LineColor = Color.FromArgb(0xE5, 0xE7, 0xEB);

    /// <summary>Wybrane przez uzytkownika konto.</summary>
    public Account? Selected { get; private set; }

    public SessionForm(List<Account> accounts)
    {
        _accounts = accounts;

        this.Text = "Otwórz sesję";
        this.Font = new Font("Segoe UI", 9F);
        this.BackColor = Color.White;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.ShowIcon = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.ClientSize = new Size(620, 400);

        // With a height of 400, bottomY is 400 - 54 = 346, the top of the strip kept for the
        // buttons.
        int bottomY = ClientSize.Height - BottomAreaH;

        // Lista sesji - zajmuje duza czesc okna.
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.HideSelection = false;
        _list.BorderStyle = BorderStyle.FixedSingle;
        _list.GridLines = true;
        _list.Columns.Add("Nazwa", 380);
        _list.Columns.Add("Last Login", 200);
        _list.Location = new Point(MarginX, MarginX);
        // The list is 620 - 32 = 588 pixels wide and 346 - 16 - 12 = 318 high, so it ends at y
        // 334, above the buttons at y 354.
        _list.Size = new Size(
            ClientSize.Width - MarginX * 2,
            bottomY - MarginX - 12);
        _list.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _list.DoubleClick += (_, _) => OpenSelected();
        // Enter opens the selected row. SuppressKeyPress also marks the key as handled, so no
        // KeyPress event follows it.
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                OpenSelected();
            }
        };
        Controls.Add(_list);

        // Dolny panel - przyciski akcji (lewa) i Otwórz/Anuluj (prawa).
        int buttonsY = ClientSize.Height - MarginX - 30;
        // buttonsY is 400 - 16 - 30 = 354. The left-hand buttons are chained from the previous
        // button's Right edge with an 8-pixel gap: Add spans 16 to 116, Delete 124 to 212 and Edit
        // 220 to 330.
        _btnAdd = FlatButton("Dodaj...", MarginX, buttonsY, 100);
        _btnAdd.Click += (_, _) => AddAccount();
        _btnDelete = FlatButton("Usuń", _btnAdd.Right + 8, buttonsY, 88);
        _btnDelete.Click += (_, _) => DeleteAccount();
        _btnEdit = FlatButton("Właściwości...", _btnDelete.Right + 8, buttonsY, 110);
        _btnEdit.Click += (_, _) => EditAccount();

        var btnCancel = new Button
        {
            Text = "Anuluj",
            Width = 100,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = SecondaryBg,
            ForeColor = TextPrimary,
            Cursor = Cursors.Hand,
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        btnCancel.FlatAppearance.BorderColor = LineColor;
        btnCancel.FlatAppearance.MouseOverBackColor = SecondaryBgHover;
        // Cancel is right-aligned at x 620 - 16 - 100 = 504, and both bottom-right buttons stay
        // anchored there if the window size changes.
        btnCancel.Location = new Point(
            ClientSize.Width - MarginX - btnCancel.Width,
            buttonsY);

        _btnOpen = new Button
        {
            Text = "Otwórz",
            Width = 96,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            DialogResult = DialogResult.OK,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        _btnOpen.FlatAppearance.BorderSize = 0;
        _btnOpen.FlatAppearance.MouseOverBackColor = AccentHover;
        // Open sits 8 pixels left of Cancel: 504 - 8 - 96 = 400.
        _btnOpen.Location = new Point(
            btnCancel.Left - 8 - _btnOpen.Width,
            buttonsY);
        // Besides closing with its DialogResult of OK, the Open button sets Selected through
        // OpenSelected. UpdateButtons keeps the button disabled when nothing is selected.
        _btnOpen.Click += (_, _) => OpenSelected();

        Controls.Add(_btnOpen);
        Controls.Add(btnCancel);
        Controls.Add(_btnEdit);
        Controls.Add(_btnDelete);
        Controls.Add(_btnAdd);

        // Enter pressed outside the list triggers Open, and Escape triggers Cancel.
        AcceptButton = _btnOpen;
        CancelButton = btnCancel;

        // At this point the list has no items yet, so this call starts Open, Edit and Delete
        // disabled.
        UpdateButtons();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // The items are filled when the form is shown. If the list is empty, AddAccount opens
        // immediately, and it reloads the list after saving.
        Reload();

        // Pierwsze uruchomienie - nie ma jeszcze sesji, od razu dodajemy.
        if (_accounts.Count == 0) AddAccount();

        // Domyslnie wybieramy ostatnio uzywane konto.
        if (_list.Items.Count > 0)
        {
            _list.SelectedIndices.Clear();
            // Finds the index of the latest LastLogin. Descending order puts null entries last,
            // and equal keys keep their list order, so with no logins at all index 0 is chosen.
            // The index is valid for _list.Items because Reload adds one item per account, in list
            // order.
            int newest = _accounts
                .Select((a, i) => (a, i))
                .OrderByDescending(t => t.a.LastLogin)
                .First().i;
            _list.SelectedIndices.Add(newest);
            _list.Items[newest].EnsureVisible();
            _list.Focus();
        }
        UpdateButtons();
    }

    private void AddAccount()
    {
        using ConnectForm dlg = new(null, false);
        // Cancel, or OK with no Result, leaves both the list and the saved file untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;

        Account account = dlg.Result;
        // The name is made unique against the existing accounts before the new one joins the list.
        // The whole list is then saved, and the new entry is reselected.
        account.Name = SessionStore.MakeUnique(_accounts, account.Name);
        _accounts.Add(account);
        SessionStore.Save(_accounts);
        Reload(account);
    }

    private void EditAccount()
    {
        if (_list.SelectedItems.Count == 0
            || _list.SelectedItems[0].Tag is not Account original) return;

        using ConnectForm dlg = new(original.Clone(), false);
        // The dialog works on a clone, so cancelling leaves the original untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;

        Account edited = dlg.Result;
        // The original is removed before MakeUnique so that an unchanged name does not collide
        // with itself. The edited copy goes back at the same index to keep the list order; editing
        // the third of five entries, for example, reinserts it at index 2.
        int index = _accounts.IndexOf(original);
        _accounts.RemoveAt(index);
        edited.Name = SessionStore.MakeUnique(_accounts, edited.Name);
        _accounts.Insert(index, edited);
        SessionStore.Save(_accounts);
        Reload(edited);
    }

    private void DeleteAccount()
    {
        if (_list.SelectedItems.Count == 0
            || _list.SelectedItems[0].Tag is not Account account) return;

        if (UiMessageBox.Show(this,
            $"Czy na pewno usunąć sesję „{account.DisplayName}”?",
            "Usuwanie sesji",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Removal is by reference. Reload is called without a target, so nothing stays selected
        // and the selection buttons turn off.
        _accounts.Remove(account);
        SessionStore.Save(_accounts);
        Reload();
    }

    private void OpenSelected()
    {
        if (_list.SelectedItems.Count == 0
            || _list.SelectedItems[0].Tag is not Account account) return;

        // Selected is set before DialogResult so that it is available to the caller once
        // ShowDialog returns OK.
        Selected = account;
        DialogResult = DialogResult.OK;
    }

    private Button FlatButton(string text, int x, int y, int width)
    {
        var b = new Button
        {
            Text = text,
            Width = width,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = SecondaryBg,
            ForeColor = TextPrimary,
            Cursor = Cursors.Hand,
        };
        b.FlatAppearance.BorderColor = LineColor;
        b.FlatAppearance.MouseOverBackColor = SecondaryBgHover;
        b.Location = new Point(x, y);
        return b;
    }

    private void Reload(Account? select = null)
    {
        // BeginUpdate and EndUpdate suspend redrawing while the items are rebuilt; the finally
        // block resumes drawing even if building an item throws.
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (Account a in _accounts)
            {
                ListViewItem item = new(a.DisplayName) { Tag = a };
                // An account with no LastLogin shows an empty second column.
                item.SubItems.Add(a.LastLogin?.ToString("dd.MM.yyyy HH:mm:ss") ?? "");
                _list.Items.Add(item);
            }
        }
        finally
        {
            _list.EndUpdate();
        }

        if (select != null)
        {
            foreach (ListViewItem item in _list.Items)
            {
                // Tag is compared by reference with the Account passed in, so that account must be
                // the same object stored in _accounts.
                if (item.Tag == select)
                {
                    _list.SelectedIndices.Clear();
                    item.Selected = true;
                    item.Focused = true;
                    item.EnsureVisible();
                    break;
                }
            }
        }
        // Clearing the items also drops the selection, so the buttons are re-evaluated after every
        // rebuild.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        bool hasSel = _list.SelectedItems.Count > 0;
        _btnOpen.Enabled = hasSel;
        _btnEdit.Enabled = hasSel;
        _btnDelete.Enabled = hasSel;
    }
}
