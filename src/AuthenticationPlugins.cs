/*
 * Registers the Ed25519 and Parsec sign-in plugins once per process. The lock and the flag make
 * repeated or concurrent calls harmless.
 */
using MySqlConnector.Authentication.Ed25519;

namespace MySQLFront
{
    /// <summary>
    /// Jednorazowa rejestracja wtyczek uwierzytelniania Ed25519 i Parsec.
    /// </summary>
    internal static class AuthenticationPlugins
    {
        private static bool _installed;
        private static readonly object SyncRoot = new();

        internal static void Install()
        {
            lock (SyncRoot)
            {
                if (_installed) return;
                Ed25519AuthenticationPlugin.Install();
                ParsecAuthenticationPlugin.Install();
                // The flag is set only after both calls return, so a call that throws is retried
                // next time.
                _installed = true;
            }
        }
    }
}
