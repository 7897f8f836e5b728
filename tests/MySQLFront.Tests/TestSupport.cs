using System.Reflection;
using MySqlConnector;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

    /// <summary>The test server's connection string with a port where nothing listens.</summary>
    public static string Unreachable() => new MySqlConnectionStringBuilder(ConnectionString()) { Port = 1 }.ConnectionString;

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

    static readonly List<string> Created = new();

    /// <summary>A new empty database, dropped when the test run ends.</summary>
    public static string NewSchema()
    {
        string name = "mf_test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Exec("CREATE DATABASE " + name);
        lock (Created)
        {
            if (Created.Count == 0) AppDomain.CurrentDomain.ProcessExit += (_, _) => Created.ForEach(n => Exec("DROP DATABASE IF EXISTS " + n));
            Created.Add(name);
        }
        return name;
    }
}

/// <summary>
/// Runs window code on one STA thread with a message loop that serves the whole test run (Mono's
/// WinForms serves one UI thread), and answers the modal dialogs that the code opens.
/// </summary>
internal static class Ui
{
    static Queue<Func<Form, bool>> _answers = new();
    static HashSet<Form> _answered = new(), _visible = new();
    static string? _stuck;

    static readonly Lazy<SynchronizationContext> Loop = new(() =>
    {
        // Under the test host Mono's message loop now and then does not start on a new thread;
        // such a thread is left behind and another one started.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            SynchronizationContext? context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                var timer = new System.Windows.Forms.Timer { Interval = 150 };
                // The first tick shows that the message loop runs; work posted before that can be lost.
                timer.Tick += (_, _) => { ready.Set(); Answer(); };
                timer.Start();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (ready.Wait(TimeSpan.FromSeconds(8))) return context!;
        }
        _stuck = "The window thread's message loop did not start.";
        return null!;
    });

    static void Answer()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.Modal || !form.Visible) continue;
            // A dialog is answered on the tick after it is first seen, once the work of its Shown event is done.
            if (_visible.Add(form) || !_answered.Add(form)) continue;
            if (!(_answers.Count > 0 && _answers.Dequeue()(form)))
                form.DialogResult = Buttons(form).Any(b => b.DialogResult == DialogResult.No) ? DialogResult.No : DialogResult.Cancel;
        }
    }

    /// <summary>Every modal form that opens is handed in order to the next answer; it returns true when it handled it.</summary>
    public static void Run(Func<Task> body, params Func<Form, bool>[] answers)
    {
        var loop = Loop.Value;
        if (_stuck != null) throw new TimeoutException(_stuck);
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        loop.Post(async _ =>
        {
            _answers = new Queue<Func<Form, bool>>(answers);
            _answered = new HashSet<Form>();
            _visible = new HashSet<Form>();
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
            finally
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            }
        }, null);
        if (Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(2))).Result != done.Task)
        {
            string open = "(the window thread does not answer)";
            using var closed = new ManualResetEventSlim();
            Loop.Value.Post(_ =>
            {
                open = string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + ": " + Texts(f).Replace("\n", " ")));
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                closed.Set();
            }, null);
            if (!closed.Wait(TimeSpan.FromSeconds(10))) _stuck = "An earlier test left the window thread stuck.";
            throw new TimeoutException("The window code did not finish. Open: " + open);
        }
        done.Task.GetAwaiter().GetResult();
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

    /// <summary>All texts of a window, the message of a (Mono) message box included.</summary>
    public static string Texts(Control root) => string.Join("\n", new[] { root.Text,
        root.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(root) as string }
        .Concat(All<Control>(root).Select(c => c.Text)));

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
    public static string Status(Form form) => form.Controls.OfType<StatusStrip>().First().Items[0].Text;
}
