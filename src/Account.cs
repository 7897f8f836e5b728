/*
 * Holds one saved server account, turns it into MySqlConnector connection options, and reads and
 * writes the whole account list as one XML document. Load and Save are mirror images: each Account
 * field maps to a child element of the same name. Password and CertificatePassword go through
 * PasswordProtector.Protect on save and PasswordProtector.Unprotect on load, so the file never
 * holds the plain values. Load and Save both swallow every exception, so callers get no signal
 * that a read or write failed. MakeUnique picks a name that does not clash with the names already
 * in the list.
 */
using System;
using System.IO;
using System.Xml.Linq;
using MySqlConnector;

namespace MySQLFront
{
    /// <summary>
    /// Pojedyncze, zapisane konto połączenia.
    /// </summary>
    public sealed class Account
    {
        public string Name = "";
        public string Host = "127.0.0.1";
        public int Port = 3306;
        public string User = "root";
        public string Password = "";
        public string Database = "";
        public string CharacterSet = "utf8mb4";
        /// <summary>
        /// Values are matched case-sensitively by SslFromString, so any other spelling, such as
        /// "none", falls back to Preferred.
        /// </summary>
        public string SslMode = "Preferred"; // None | Preferred | Required | VerifyCA | VerifyFull
        public string SslCa = "";
        public string SslCert = "";
        public string SslKey = "";
        public string CertificateFile = "";
        public string CertificatePassword = "";
        public string ServerRsaPublicKeyFile = "";
        public bool AllowPublicKeyRetrieval;
        public int ConnectionTimeout = 15;
        /// <summary>
        /// Zero is passed unchanged to DefaultCommandTimeout; the advanced dialog labels 0 as no
        /// limit.
        /// </summary>
        public int CommandTimeout = 0;
        public DateTime? LastLogin;

        /// <summary>Nazwa wyświetlana w drzewie i zakładkach dokumentów.</summary>
        public string DisplayName =>
            string.IsNullOrWhiteSpace(Name) ? $"{Host}:{Port}" : Name;

        /// <summary>
        /// MemberwiseClone copies every field, and all of them are strings, numbers, bools or a
        /// nullable DateTime, so edits to the copy never reach the original.
        /// </summary>
        public Account Clone()
        {
            var copy = (Account)MemberwiseClone();
            copy.LastLogin = LastLogin;
            return copy;
        }

        /// <summary>
        /// Out-of-range numbers are clamped rather than rejected. For example, Port 0 becomes 1,
        /// Port 70000 becomes 65535, ConnectionTimeout 0 becomes 1 and CommandTimeout -5 becomes 0.
        /// </summary>
        public MySqlConnectionStringBuilder ToBuilder()
        {
            var builder = new MySqlConnectionStringBuilder
            {
                Server = Host,
                Port = (uint)Math.Clamp(Port, 1, 65535),
                UserID = User,
                Password = Password,
                Database = Database,
                SslMode = SslFromString(SslMode),
                ConnectionTimeout = (uint)Math.Clamp(ConnectionTimeout, 1, 300),
                DefaultCommandTimeout = (uint)Math.Clamp(CommandTimeout, 0, 86400),
                AllowPublicKeyRetrieval = AllowPublicKeyRetrieval
            };
            // Optional paths are set only when non-blank and are trimmed first, so an empty or
            // whitespace-only field leaves the builder's default in place.
            if (!string.IsNullOrWhiteSpace(SslCa)) builder.SslCa = SslCa.Trim();
            if (!string.IsNullOrWhiteSpace(SslCert)) builder.SslCert = SslCert.Trim();
            if (!string.IsNullOrWhiteSpace(SslKey)) builder.SslKey = SslKey.Trim();
            if (!string.IsNullOrWhiteSpace(CertificateFile)) builder.CertificateFile = CertificateFile.Trim();
            // The certificate password is checked with IsNullOrEmpty and is not trimmed, so
            // leading or trailing spaces stay part of the password.
            if (!string.IsNullOrEmpty(CertificatePassword)) builder.CertificatePassword = CertificatePassword;
            if (!string.IsNullOrWhiteSpace(ServerRsaPublicKeyFile)) builder.ServerRsaPublicKeyFile = ServerRsaPublicKeyFile.Trim();
            // Load turns a missing CharacterSet element into "", so such accounts leave the
            // builder's charset unset rather than using utf8mb4.
            if (!string.IsNullOrWhiteSpace(CharacterSet)) builder.CharacterSet = CharacterSet.Trim();
            return builder;
        }

        /// <summary>
        /// Anything unrecognised, including null, maps to Preferred.
        /// </summary>
        public static MySqlSslMode SslFromString(string mode) => mode switch
        {
            "None" => MySqlSslMode.None,
            "Required" => MySqlSslMode.Required,
            "VerifyCA" => MySqlSslMode.VerifyCA,
            "VerifyFull" => MySqlSslMode.VerifyFull,
            _ => MySqlSslMode.Preferred
        };

        /// <summary>
        /// Any enum value outside these four is written as "Preferred", so it is lost on a round
        /// trip.
        /// </summary>
        public static string SslToString(MySqlSslMode mode) => mode switch
        {
            MySqlSslMode.None => "None",
            MySqlSslMode.Required => "Required",
            MySqlSslMode.VerifyCA => "VerifyCA",
            MySqlSslMode.VerifyFull => "VerifyFull",
            _ => "Preferred"
        };
    }

    /// <summary>Zapis i odczyt listy kont w %APPDATA%\MySQLFront\Accounts.xml.</summary>
    public static class SessionStore
    {
        public static string FilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MySQLFront", "Accounts.xml");

        public static System.Collections.Generic.List<Account> Load()
        {
            var list = new System.Collections.Generic.List<Account>();
            try
            {
                // A missing file or an empty root gives an empty list, not an error.
                if (!File.Exists(FilePath)) return list;
                var root = XDocument.Load(FilePath).Root;
                if (root is null) return list;
                foreach (var el in root.Elements("Account"))
                {
                    // Each missing element falls back to the same default as the matching Account
                    // field, except CharacterSet, which falls back to "". An element with
                    // non-numeric text in an int or bool field makes the cast throw.
                    list.Add(new Account
                    {
                        Name = (string?)el.Element("Name") ?? "",
                        Host = (string?)el.Element("Host") ?? "127.0.0.1",
                        Port = (int?)el.Element("Port") ?? 3306,
                        User = (string?)el.Element("User") ?? "root",
                        Password = PasswordProtector.Unprotect((string?)el.Element("Password") ?? ""),
                        Database = (string?)el.Element("Database") ?? "",
                        CharacterSet = (string?)el.Element("CharacterSet") ?? "",
                        SslMode = (string?)el.Element("SslMode") ?? "Preferred",
                        SslCa = (string?)el.Element("SslCa") ?? "",
                        SslCert = (string?)el.Element("SslCert") ?? "",
                        SslKey = (string?)el.Element("SslKey") ?? "",
                        CertificateFile = (string?)el.Element("CertificateFile") ?? "",
                        CertificatePassword = PasswordProtector.Unprotect((string?)el.Element("CertificatePassword") ?? ""),
                        ServerRsaPublicKeyFile = (string?)el.Element("ServerRsaPublicKeyFile") ?? "",
                        AllowPublicKeyRetrieval = (bool?)el.Element("AllowPublicKeyRetrieval") ?? false,
                        ConnectionTimeout = (int?)el.Element("ConnectionTimeout") ?? 15,
                        CommandTimeout = (int?)el.Element("CommandTimeout") ?? 0
                    });
                    // LastLogin is parsed on its own with RoundtripKind, so the "o" text written
                    // by Save keeps its UTC or local kind. The empty element written for a null
                    // value fails to parse and leaves LastLogin null.
                    if (DateTime.TryParse(el.Element("LastLogin")?.Value,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind,
                            out var last))
                        list[list.Count - 1].LastLogin = last;
                }
            }
            catch
            {
                // Fail-closed: błędny plik nie uniemożliwia uruchomienia programu.
            }
            // If parsing throws partway through, the accounts already added are still returned.
            // For example, a bad Port in the third account returns only the first two accounts.
            return list;
        }

        public static void Save(System.Collections.Generic.List<Account> accounts)
        {
            try
            {
                // The folder is created first because XElement.Save will not create missing
                // directories.
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // The whole tree is built in memory before the file is opened. Null strings are
                // written as empty elements, and a null SslMode is written as "Preferred".
                var root = new XElement("Accounts",
                    System.Linq.Enumerable.Select(accounts, a => new XElement("Account",
                        new XElement("Name", a.Name ?? ""),
                        new XElement("Host", a.Host ?? ""),
                        new XElement("Port", a.Port),
                        new XElement("User", a.User ?? ""),
                        new XElement("Password", PasswordProtector.Protect(a.Password ?? "")),
                        new XElement("Database", a.Database ?? ""),
                        new XElement("CharacterSet", a.CharacterSet ?? ""),
                        new XElement("SslMode", a.SslMode ?? "Preferred"),
                        new XElement("SslCa", a.SslCa ?? ""),
                        new XElement("SslCert", a.SslCert ?? ""),
                        new XElement("SslKey", a.SslKey ?? ""),
                        new XElement("CertificateFile", a.CertificateFile ?? ""),
                        new XElement("CertificatePassword", PasswordProtector.Protect(a.CertificatePassword ?? "")),
                        new XElement("ServerRsaPublicKeyFile", a.ServerRsaPublicKeyFile ?? ""),
                        new XElement("AllowPublicKeyRetrieval", a.AllowPublicKeyRetrieval),
                        new XElement("ConnectionTimeout", a.ConnectionTimeout),
                        new XElement("CommandTimeout", a.CommandTimeout),
                        new XElement("LastLogin", a.LastLogin?.ToString("o",
                            System.Globalization.CultureInfo.InvariantCulture) ?? "")
                    ))
                );
                root.Save(FilePath);
            }
            catch
            {
                // Zapis listy kont nie powinien przerywać połączenia ani wychodzenia z programu.
            }
        }

        /// <summary>
        /// The comparison ignores case and uses the trimmed name. For example, with "Prod" and
        /// "prod (2)" already present, the input " Prod " gives "Prod (3)". A blank name becomes
        /// "Serwer".
        /// </summary>
        public static string MakeUnique(System.Collections.Generic.List<Account> accounts, string name)
        {
            var baseName = string.IsNullOrWhiteSpace(name) ? "Serwer" : name.Trim();
            if (System.Linq.Enumerable.All(accounts,
                a => !string.Equals(a.Name, baseName, StringComparison.OrdinalIgnoreCase)))
                return baseName;
            int i = 2;
            while (System.Linq.Enumerable.Any(accounts,
                       a => string.Equals(a.Name, $"{baseName} ({i})", StringComparison.OrdinalIgnoreCase)))
                i++;
            return $"{baseName} ({i})";
        }
    }
}
