/*
 * Holds the logic behind the user-accounts list. Accounts are loaded through the provider into the
 * ListView, and each item keeps its UserAccount in Tag. Creating or editing goes through
 * EditUserDialog and then reloads, and deleting asks for confirmation and then reloads. The many
 * click, menu and keyboard handlers are thin wrappers that all route to LoadAccountsAsync,
 * EditAccountAsync or DeleteSelectedAsync. Every database call opens its own scope, and failures
 * are reported through ShowError.
 */
using System.Windows.Forms;
using MySQLFront.Database;

namespace MySQLFront;

sealed partial class MainForm
{
    /// <summary>
    /// Lista kont <c>mysql.user</c> wraz z operacjami na niej
    /// (przeładuj, dodaj, edytuj, usuń).
    /// </summary>
    sealed partial class UsersForm
    {
        public ListView list = null!;
        public MainForm owner = null!;
        public List<UserAccount>? accounts;
        public Label header = null!;

        /// <summary>
        /// Yields the Tag of the first selected item, or null with no selection. EditAccountAsync
        /// treats null as create, so edit actions with nothing selected open the dialog for a new
        /// account.
        /// </summary>
        UserAccount? SelectedAccount =>
            list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as UserAccount : null;

        /// <summary>Ładuje listę kont.</summary>
        internal async Task LoadAccountsAsync()
        {
            try
            {
                await using DbScope scope = await owner.OpenScopeAsync();
                accounts = await scope.Provider.GetAccountsAsync();
                // Clearing first keeps a reload from appending duplicate rows.
                list.Items.Clear();
                foreach (var a in accounts)
                {
                    var item = new ListViewItem(a.Display) { Tag = a };
                    item.SubItems.Add(a.PasswordNeverExpires ? "Tak" : "Nie");
                    // Blank when the password never expires; otherwise the expiry date, or "Nigdy"
                    // when no date is set.
                    item.SubItems.Add(a.PasswordNeverExpires ? ""
                        : a.CredentialsExpire is { } d ? d.ToString("dd.MM.yyyy HH:mm") : "Nigdy");
                    item.SubItems.Add(a.MaxUserConnections.ToString());
                    item.SubItems.Add(a.MaxUpdatesPerHour.ToString());
                    item.SubItems.Add(a.MaxQueriesPerHour.ToString());
                    list.Items.Add(item);
                }
                header.Text = $"Użytkownicy ({accounts.Count}, {scope.Provider.EngineLabel})";
            }
            catch (Exception ex) { owner.ShowError(ex.Message); }
        }

        /// <summary>Tworzy nowe konto (gdy <paramref name="account"/> jest null) lub zmienia ustawienia istniejącego.</summary>
        internal async Task EditAccountAsync(UserAccount? account)
        {
            using var dlg = new EditUserDialog(owner, account);
            // On cancel nothing is sent and no scope is opened.
            if (dlg.ShowDialog(owner) != DialogResult.OK) return;
            try
            {
                await using DbScope scope = await owner.OpenScopeAsync();
                if (account is null)
                    await scope.Provider.CreateUserAsync(dlg.User, dlg.Password);
                else
                {
                    // Settings are applied as several operations. The returned list carries
                    // messages for the ones that failed, shown together while the successful ones
                    // stay applied.
                    var errors = await scope.Provider.SetUserSettingsAsync(dlg.User, dlg.Password);
                    if (errors.Count > 0)
                        owner.ShowError("Część operacji nie powiodła się:\n" + string.Join("\n", errors));
                }
                // Reloads inside the same try. LoadAccountsAsync opens a second scope while this
                // one is still held.
                await LoadAccountsAsync();
            }
            catch (Exception ex) { owner.ShowError(ex.Message); }
        }

        // Usuń
        internal async Task DeleteSelectedAsync()
        {
            // Without a selection nothing happens and no prompt appears.
            if (SelectedAccount is not { } account) return;
            if (!owner.Confirm($"Czy na pewno chcesz usunąć konto mysql.user {account.Display}?"))
                return;
            try
            {
                await using DbScope scope = await owner.OpenScopeAsync();
                await scope.Provider.DropUserAsync(account);
                await LoadAccountsAsync();
            }
            catch (Exception ex) { owner.ShowError(ex.Message); }
        }

        /// <summary>
        /// Event handlers are async void to fit the EventHandler signature. Each one only awaits a
        /// core method.
        /// </summary>
        internal async void AddClicked(object? sender, EventArgs e)
        {
            await EditAccountAsync(null);
        }

        internal async void EditClicked(object? sender, EventArgs e)
        {
            await EditAccountAsync(SelectedAccount);
        }

        internal async void DeleteClicked(object? sender, EventArgs e)
        {
            await DeleteSelectedAsync();
        }

        internal async void ReloadClicked(object? sender, EventArgs e)
        {
            await LoadAccountsAsync();
        }

        /// <summary>
        /// These two forward to MainForm members rather than acting on the list.
        /// </summary>
        internal async void OpenUsersFormClicked(object? sender, EventArgs e)
        {
            await owner.OpenUsersFormAsync();
        }

        internal async void RepairPrivilegeTablesClicked(object? sender, EventArgs e)
        {
            await owner.RepairPrivilegeTablesAsync();
        }

        internal async Task AddAccountAsync()
        {
            await EditAccountAsync(null);
        }

        internal async Task DeleteAccountAsync()
        {
            await DeleteSelectedAsync();
        }

        internal async Task EditSelectedAsync()
        {
            await EditAccountAsync(SelectedAccount);
        }

        /// <summary>Prawy przycisk myszy zaznacza wiersz pod kursorem.</summary>
        internal void ListMouseDown(object? sender, MouseEventArgs e)
        {
            // Only the right button matters. Selecting the row before the context menu opens makes
            // SelectedAccount point at the row under the cursor. A click on empty space keeps the
            // previous selection.
            if (e.Button != MouseButtons.Right) return;
            var hit = list.HitTest(e.Location);
            if (hit.Item is not null)
                hit.Item.Selected = true;
        }

        // Edytuj… (dwuklik)
        internal async void ListDoubleClick(object? sender, EventArgs e)
        {
            await EditAccountAsync(SelectedAccount);
        }

        /// <summary>Delete usuwa konto, Alt+Enter otwiera jego ustawienia.</summary>
        internal async void ListKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                // Marks the key as handled so the list does not process it further.
                e.SuppressKeyPress = true;
                await DeleteSelectedAsync();
            }
            else if (e.KeyCode == Keys.Enter && e.Alt)
            {
                e.SuppressKeyPress = true;
                await EditAccountAsync(SelectedAccount);
            }
        }
    }
}
