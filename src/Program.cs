/*
 * Start of the program: registers the ed25519 and parsec sign-in plugins and runs the main window,
 * which puts the saved interface language in force.
 */
namespace MySQLFront;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        AuthenticationPlugins.Install();
        Application.Run(new MainForm());
    }
}
