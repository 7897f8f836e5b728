/*
 * Provides a find dialog bound to a single TextBoxBase editor, with an optional replace row. The
 * constructor lays out controls from top to bottom, and the replace row shifts the checkbox down
 * and makes the form taller. Every search reads the term, the editor text and the editor selection
 * fresh at call time and leaves its result as the editor's selection. Replace-one relies on a
 * prior find having selected a match. Replace-all rewrites the whole editor text in a single
 * assignment.
 */
using System.Text;

namespace MySQLFront;

/// <summary>Prosty dialog „Znajdź/Zamień” dla pól tekstowych.</summary>
public sealed class FindForm : LocalizedForm
{
    private readonly TextBoxBase _editor;
    private readonly TextBox _input;
    private readonly TextBox _replace;
    private readonly CheckBox _case;
    private readonly Button _btnReplace;
    private readonly Button _btnReplaceAll;

    /// <summary>
    /// Term and MatchCase let the owner read back the last search settings after the dialog is
    /// used.
    /// </summary>
    public string Term => _input.Text;
    public bool MatchCase => _case.Checked;

    public FindForm(TextBoxBase editor, string initialTerm, bool matchCase, bool showReplace = false)
    {
        _editor = editor;
        Text = showReplace ? "Zastąp" : "Szukaj";
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        // The replace variant is 40 pixels taller to fit the extra row and wider for its two buttons.
        ClientSize = new Size(showReplace ? 560 : 430, showReplace ? 190 : 150);

        Controls.Add(new Label
        {
            Text = "Szukaj:",
            AutoSize = true,
            Location = new Point(12, 17),
            BackColor = Color.White
        });

        _input = new TextBox
        {
            Location = new Point(70, 14),
            Width = 348,
            BorderStyle = BorderStyle.FixedSingle,
            Text = initialTerm
        };
        _input.SelectAll();
        // Enter and F3 both search forward, and SuppressKeyPress keeps the key from reaching the
        // single-line box itself. Escape closes the dialog.
        _input.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                FindNext();
            }
            else if (e.KeyCode == Keys.F3)
            {
                e.SuppressKeyPress = true;
                FindNext();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        };
        Controls.Add(_input);

        // Running vertical position: the checkbox sits at 46, or at 78 when the replace row takes
        // the first 32 pixels.
        var nextY = 46;
        if (showReplace)
        {
            Controls.Add(new Label
            {
                Text = "Zamień na:",
                AutoSize = true,
                Location = new Point(12, nextY + 3),
                BackColor = Color.White
            });
            _replace = new TextBox { Location = new Point(70, nextY), Width = 348, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(_replace);
            nextY += 32;
        }
        else
        {
            // A hidden, empty TextBox keeps _replace non-null, so the replace methods never need a
            // null check.
            _replace = new TextBox();
        }

        _case = new CheckBox
        {
            Text = "Rozróżniaj wielkość liter",
            AutoSize = true,
            Location = new Point(70, nextY),
            BackColor = Color.White,
            Checked = matchCase
        };
        Controls.Add(_case);

        // Buttons sit 40 pixels above the bottom edge: y is 110 for the plain dialog and 150 with
        // replace.
        var buttonsY = ClientSize.Height - 40;

        var close = new Button
        {
            Text = "Zamknij",
            Width = 88,
            Height = 28,
            DialogResult = DialogResult.Cancel,
            Location = new Point(ClientSize.Width - 12 - 88, buttonsY)
        };
        close.Click += (_, _) => Close();

        // Buttons are chained right to left with 8-pixel gaps: close at x 330, previous at 222,
        // next at 114.
        var prev = new Button { Text = "Poprzedni", Width = 100, Height = 28, Location = new Point(close.Left - 8 - 100, buttonsY) };
        prev.Click += (_, _) => FindPrevious();

        var next = new Button { Text = "Następny", Width = 100, Height = 28, Location = new Point(prev.Left - 8 - 100, buttonsY) };
        next.Click += (_, _) => FindNext();

        Controls.Add(close);
        Controls.Add(prev);
        Controls.Add(next);

        AcceptButton = next;
        CancelButton = close;

        if (showReplace)
        {
            _btnReplaceAll = new Button { Text = "Zamień wszystko", Width = 120, Height = 28, Location = new Point(next.Left - 8 - 120, buttonsY) };
            _btnReplaceAll.Click += (_, _) => ReplaceAll();

            _btnReplace = new Button { Text = "Zamień", Width = 90, Height = 28, Location = new Point(_btnReplaceAll.Left - 8 - 90, buttonsY) };
            _btnReplace.Click += (_, _) => ReplaceOne();

            Controls.Add(_btnReplaceAll);
            Controls.Add(_btnReplace);
        }
        else
        {
            // These buttons exist only in replace mode; nothing outside the block above references
            // them.
            _btnReplace = null!;
            _btnReplaceAll = null!;
        }
    }

    /// <summary>
    /// Selecting all the input text means typing immediately replaces the previous term.
    /// </summary>
    public void FocusSearch()
    {
        _input.Focus();
        _input.SelectAll();
    }

    /// <summary>
    /// Evaluated on every search, so toggling the checkbox affects the very next search.
    /// </summary>
    private StringComparison Comparison =>
        _case.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    public void FindNext()
    {
        var term = _input.Text;
        if (term.Length == 0) return;
        var text = _editor.Text;
        if (text.Length == 0) return;

        // Searching starts after the current selection so a repeated search skips the match just
        // found. For example, in abcabc with 0..3 selected, the search starts at 3 and finds the
        // second abc.
        var start = _editor.SelectionStart;
        if (_editor.SelectionLength > 0)
        {
            start = _editor.SelectionStart + _editor.SelectionLength;
        }

        var index = text.IndexOf(term, start, Comparison);
        // Wrap-around restarts from 0, but only when the first pass did not already begin there.
        if (index < 0 && start > 0)
        {
            index = text.IndexOf(term, Comparison);
        }

        if (index < 0)
        {
            UiMessageBox.Show(this, $"Nie znaleziono tekstu „{term}”.", "Szukaj", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Select(index, term.Length);
    }

    public void FindPrevious()
    {
        var term = _input.Text;
        if (term.Length == 0) return;
        var text = _editor.Text;
        if (text.Length == 0) return;

        var before = _editor.SelectionStart;
        // A match must end before the caret (or the current match's start). For example, in
        // abcabc with the caret at 3, the match at 0 is found.
        var index = before == 0 ? -1 : text.LastIndexOf(term, before - 1, Comparison);
        if (index < 0)
        {
            // Wrap to the end: with the caret at 0, the first pass fails and this pass finds the
            // last occurrence.
            index = text.LastIndexOf(term, text.Length - 1, Comparison);
        }

        if (index < 0)
        {
            UiMessageBox.Show(this, $"Nie znaleziono tekstu „{term}”.", "Szukaj", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Select(index, term.Length);
    }

    private void ReplaceOne()
    {
        var term = _input.Text;
        if (term.Length == 0) return;

        // Replaces only when the selection already equals the term under the current comparison;
        // otherwise the first click just finds a match.
        if (string.Equals(_editor.SelectedText, term, Comparison))
        {
            var savedStart = _editor.SelectionStart;
            _editor.SelectedText = _replace.Text;
            // Selecting the inserted text makes FindNext start after it, so a replacement that
            // contains the term is not matched again.
            _editor.Select(savedStart, _replace.Text.Length);
        }

        FindNext();
    }

    private void ReplaceAll()
    {
        var term = _input.Text;
        if (term.Length == 0) return;

        var text = _editor.Text;
        var count = 0;
        var offset = 0;
        var result = new StringBuilder();
        while (true)
        {
            // Scanning resumes past each match in the original text, never in inserted text. For
            // example, term a with replacement ab turns aXa into abXab with a count of 2.
            var index = text.IndexOf(term, offset, Comparison);
            if (index < 0)
            {
                result.Append(text, offset, text.Length - offset);
                break;
            }

            result.Append(text, offset, index - offset);
            result.Append(_replace.Text);
            offset = index + term.Length;
            count++;
        }

        // The text is reassigned and the count reported even when there were zero matches.
        _editor.Text = result.ToString();
        UiMessageBox.Show(this, $"Zamieniono {count} wystąpień.", "Zastąp", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Select(int index, int length)
    {
        _editor.Select(index, length);
        // Scrolls the editor so the new selection is in view.
        _editor.ScrollToCaret();
    }
}
