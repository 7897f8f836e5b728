using System.Runtime.ExceptionServices;
using MySqlConnector;

namespace MySQLFront.Tests;

/// <summary>The test server from MYSQL_HOST, MYSQL_PORT, MYSQL_USER and MYSQL_PASSWORD.</summary>
internal static class TestDb
{
    static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    public static Account Account() => new()
    {
        Name = "test", Host = Env("MYSQL_HOST", "127.0.0.1"), Port = int.Parse(Env("MYSQL_PORT", "3306")),
        User = Env("MYSQL_USER", "root"), Password = Env("MYSQL_PASSWORD", ""),
    };

    public static string ConnectionString(string? database = null)
    {
        var account = Account();
        account.Database = database ?? "";
        return account.ToBuilder().ConnectionString;
    }

    public static MySqlConnection Open(string? database = null)
    {
        var connection = new MySqlConnection(ConnectionString(database));
        connection.Open();
        return connection;
    }

    public static void Exec(string sql)
    {
        using var connection = Open();
        using var cmd = new MySqlCommand(sql, connection);
        cmd.ExecuteNonQuery();
    }

    public static object? Scalar(string sql)
    {
        using var connection = Open();
        using var cmd = new MySqlCommand(sql, connection);
        return cmd.ExecuteScalar();
    }

    public static string NewSchema()
    {
        string name = "mf_test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Exec("CREATE DATABASE " + name);
        return name;
    }
}

/// <summary>Runs window code on an STA thread with a message loop and answers its modal dialogs.</summary>
internal static class Ui
{
    public static void Run(Func<Task> body, params Func<Form, bool>[] answers)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var queue = new Queue<Func<Form, bool>>(answers);
            var seen = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += (_, _) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Modal || !form.Visible || !seen.Add(form)) continue;
                    if (!(queue.Count > 0 && queue.Dequeue()(form)))
                        form.DialogResult = Buttons(form).Any(b => b.DialogResult == DialogResult.No) ? DialogResult.No : DialogResult.Cancel;
                }
            };
            timer.Start();
            async void Start()
            {
                try { await body(); }
                catch (Exception e) { error = e; }
                finally
                {
                    timer.Stop();
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                    Application.ExitThread();
                }
            }
            var ctx = SynchronizationContext.Current!;
            ctx.Post(_ => Start(), null);
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromMinutes(3))) throw new TimeoutException("The window code did not finish.");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    static IEnumerable<Button> Buttons(Control root) => All<Button>(root);

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var inner in All<T>(c)) yield return inner;
        }
    }

    /// <summary>Presses the form's button that carries this DialogResult, or sets the result.</summary>
    public static bool Press(Form form, DialogResult result)
    {
        var button = Buttons(form).FirstOrDefault(b => b.DialogResult == result);
        if (button != null) button.PerformClick(); else form.DialogResult = result;
        return true;
    }

    public static string Texts(Control root) => string.Join("\n", new[] { root.Text }.Concat(All<Control>(root).Select(c => c.Text)));

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(100);
        }
    }

    /// <summary>Clicks the main-menu entry reached by these captions, e.g. "&amp;Plik", "&amp;Rozłącz".</summary>
    public static void Menu(Form form, params string[] path)
    {
        ToolStripItemCollection items = form.MainMenuStrip!.Items;
        ToolStripMenuItem? item = null;
        foreach (string text in path)
        {
            item = items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
            items = item.DropDownItems;
        }
        item!.PerformClick();
    }

    /// <summary>The text of the form's status bar.</summary>
    public static string Status(Form form) => All<StatusStrip>(form).First().Items[0].Text;
}
