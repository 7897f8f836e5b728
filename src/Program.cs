/*
 * Start of the program: registers the ed25519 and parsec sign-in plugins, puts the saved
 * interface language in force and runs the main window.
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
        UiLanguage.SetLanguage(AppSettings.Load().LanguageCode);
        Application.Run(new MainForm());
    }
}
