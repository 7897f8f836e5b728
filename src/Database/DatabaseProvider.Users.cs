/*
 * Accounts, roles and privileges: the account list with limits and password expiry (MariaDB keeps
 * the expiry in mysql.global_priv, MySQL in mysql.user), an account's server-level privileges, and
 * CREATE USER / ALTER USER / GRANT / REVOKE / DROP USER. Passwords and limits go as parameters;
 * account names, which the server does not take as parameters, are quoted literals.
 */
using MySqlConnector;

namespace MySQLFront.Database;

/// <summary>Konto z uprawnieniami globalnymi (widok pełny uprawnień).</summary>
public sealed class MySqlUser
{
    public string User { get; }
    public string Host { get; }
    public bool PasswordExpired;
    public int MaxQuestions;
    public int MaxUserConnections;
    /// <summary>Uprawnienia globalne (ON *.*), np. SELECT, CREATE USER.</summary>
    public List<string> Privileges { get; } = new();
    /// <summary>Provider, przez który konto wczytano i przez który formularz zapisuje zmiany.</summary>
    public DatabaseProvider? Provider;

    public MySqlUser(string user, string host) => (User, Host) = (user, host);
}

/// <summary>Konta serwera; ReadOnlySource, gdy odczytane z information_schema (bez dostępu do mysql.user).</summary>
public sealed record UserAccountList(List<UserAccount> Users, bool ReadOnlySource);

public abstract partial class DatabaseProvider
{
    /// <summary>Uprawnienia, które można nadać na bazę (lub globalnie).</summary>
    public static readonly string[] ScopePrivileges =
    {
        "ALL PRIVILEGES", "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "INDEX", "REFERENCES",
        "CREATE TEMPORARY TABLES", "LOCK TABLES", "CREATE VIEW", "SHOW VIEW", "CREATE ROUTINE", "ALTER ROUTINE",
        "EXECUTE", "EVENT", "TRIGGER",
    };

    /// <summary>'user'@'host', a dla roli sama nazwa.</summary>
    public static string AccountName(UserAccount a) => a.IsRole ? Sql.EscapeLiteral(a.User) : AccountName(a.User, a.Host);

    public static string AccountName(string user, string host) => Sql.EscapeLiteral(user) + "@" + Sql.EscapeLiteral(host);

    /// <summary>Zakres GRANT: "*" to *.*, inaczej `baza`.*.</summary>
    public static string ScopeSql(string scope) => scope == "*" ? "*.*" : Sql.EscapeId(scope) + ".*";

    private MySqlCommand UserCommand(string sql, params (string Name, object Value)[] values)
    {
        var cmd = new MySqlCommand(sql, Connection);
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    private async Task ExecAsync(string sql, params (string, object)[] values)
    {
        using var cmd = UserCommand(sql, values);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Konta i role z limitami oraz terminem wygaśnięcia hasła.</summary>
    public async Task<List<UserAccount>> GetAccountsAsync()
    {
        // Password lifetime: NULL (MySQL) or -1 (MariaDB) = the server default, 0 = never.
        string sql = HasIsRoleColumn
            ? "SELECT u.User, u.Host, u.is_role='Y', u.max_questions, u.max_updates, u.max_connections, u.max_user_connections, " +
              "u.password_expired='Y', JSON_VALUE(g.Priv,'$.password_lifetime'), FROM_UNIXTIME(JSON_VALUE(g.Priv,'$.password_last_changed')), " +
              "@@default_password_lifetime FROM mysql.user u JOIN mysql.global_priv g ON g.User=u.User AND g.Host=u.Host ORDER BY u.User, u.Host"
            : "SELECT u.User, u.Host, u.account_locked='Y' AND u.password_expired='Y' AND u.authentication_string='', u.max_questions, " +
              "u.max_updates, u.max_connections, u.max_user_connections, u.password_expired='Y', u.password_lifetime, " +
              "u.password_last_changed, @@default_password_lifetime FROM mysql.user u ORDER BY u.User, u.Host";
        using var cmd = UserCommand(sql);
        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<UserAccount>();
        int Int(int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
        while (await r.ReadAsync())
        {
            int lifetime = r.IsDBNull(8) ? -1 : Int(8);
            int days = lifetime < 0 ? Int(10) : lifetime;
            DateTime? changed = r.IsDBNull(9) ? null : r.GetDateTime(9);
            bool expired = Int(7) != 0;
            list.Add(new UserAccount
            {
                User = r.GetString(0), Host = r.GetString(1), IsRole = Int(2) != 0, MaxQueriesPerHour = Int(3),
                MaxUpdatesPerHour = Int(4), MaxConnectionsPerHour = Int(5), MaxUserConnections = Int(6),
                PasswordNeverExpires = lifetime == 0,
                // An expired password shows its last change (MariaDB keeps 0 there once expired).
                CredentialsExpire = expired ? changed : days > 0 ? changed?.AddDays(days) : null,
            });
        }
        return list;
    }

    /// <summary>
    /// Konta dla panelu użytkowników. Bez dostępu do mysql.user zostają konta widoczne w
    /// information_schema.USER_PRIVILEGES, bez limitów i tylko do odczytu.
    /// </summary>
    public async Task<UserAccountList> GetUserAccountsAsync()
    {
        try { return new UserAccountList(await GetAccountsAsync(), false); }
        catch (MySqlException)
        {
            using var cmd = UserCommand("SELECT DISTINCT GRANTEE FROM information_schema.USER_PRIVILEGES ORDER BY GRANTEE");
            using var r = await cmd.ExecuteReaderAsync();
            var list = new List<UserAccount>();
            while (await r.ReadAsync())
            {
                string[] parts = r.GetString(0).Trim('\'').Split(new[] { "'@'" }, StringSplitOptions.None);
                list.Add(new UserAccount { User = parts[0], Host = parts.Length > 1 ? parts[1] : "", IsRole = parts.Length == 1 });
            }
            return new UserAccountList(list, true);
        }
    }

    /// <summary>Role włączone w sesji oraz uprawnienia globalne bieżącego konta (np. ROLE_ADMIN).</summary>
    public async Task<List<string>> GetActiveRolesAsync()
    {
        string sql = "SELECT PRIVILEGE_TYPE FROM information_schema.USER_PRIVILEGES WHERE GRANTEE=CONCAT('''', " +
            "SUBSTRING_INDEX(CURRENT_USER(),'@',1), '''@''', SUBSTRING_INDEX(CURRENT_USER(),'@',-1), '''')";
        if (SupportsRoles) sql += " UNION SELECT ROLE_NAME FROM information_schema.ENABLED_ROLES WHERE ROLE_NAME IS NOT NULL";
        using var cmd = UserCommand(sql);
        using var r = await cmd.ExecuteReaderAsync();
        var names = new List<string>();
        while (await r.ReadAsync()) names.Add(r.GetString(0));
        return names;
    }

    /// <summary>Wczytuje limity, stan hasła i uprawnienia globalne konta.</summary>
    public async Task GetUserPrivilegesAsync(MySqlUser user)
    {
        user.Provider = this;
        using (var cmd = UserCommand("SELECT password_expired='Y', max_questions, max_user_connections FROM mysql.user WHERE User=@u AND Host=@h",
                   ("@u", user.User), ("@h", user.Host)))
        using (var r = await cmd.ExecuteReaderAsync())
            if (await r.ReadAsync())
            {
                user.PasswordExpired = Convert.ToInt32(r.GetValue(0)) != 0;
                user.MaxQuestions = Convert.ToInt32(r.GetValue(1));
                user.MaxUserConnections = Convert.ToInt32(r.GetValue(2));
            }
        using var priv = UserCommand("SELECT PRIVILEGE_TYPE FROM information_schema.USER_PRIVILEGES WHERE GRANTEE=@g",
            ("@g", "'" + user.User + "'@'" + user.Host + "'"));
        using var p = await priv.ExecuteReaderAsync();
        user.Privileges.Clear();
        while (await p.ReadAsync()) user.Privileges.Add(p.GetString(0));
    }

    /// <summary>CREATE USER z hasłem (opcjonalnie wtyczką logowania), limitami i opcjami konta.</summary>
    public Task CreateUserAsync(UserAccount user, string password, string? plugin = null, bool requireSsl = false, bool locked = false)
    {
        string sql = "CREATE USER " + AccountName(user.User, user.Host);
        if (plugin is not null)
            sql += Version.Kind == ServerKind.MariaDb ? $" IDENTIFIED VIA {plugin} USING PASSWORD(@p)" : $" IDENTIFIED WITH {plugin} BY @p";
        else if (password.Length > 0) sql += " IDENTIFIED BY @p";
        if (requireSsl) sql += " REQUIRE SSL";
        sql += " WITH MAX_QUERIES_PER_HOUR @q MAX_UPDATES_PER_HOUR @w MAX_CONNECTIONS_PER_HOUR @c MAX_USER_CONNECTIONS @m";
        if (locked) sql += " ACCOUNT LOCK";
        if (user.PasswordNeverExpires) sql += " PASSWORD EXPIRE NEVER";
        return ExecAsync(sql, ("@p", password), ("@q", user.MaxQueriesPerHour), ("@w", user.MaxUpdatesPerHour),
            ("@c", user.MaxConnectionsPerHour), ("@m", user.MaxUserConnections));
    }

    /// <summary>
    /// Zapisuje hasło (gdy podane) i limity konta, każde osobnym poleceniem; zwraca komunikaty
    /// tych, które się nie udały (pozostałe zostają zapisane).
    /// </summary>
    public async Task<List<string>> SetUserSettingsAsync(UserAccount user, string password)
    {
        // A role has neither a password nor limits.
        if (user.IsRole) return new List<string>();
        string account = AccountName(user.User, user.Host), alter = "ALTER USER " + account + " WITH ";
        var steps = new List<(string Sql, object Value)>
        {
            (alter + "MAX_QUERIES_PER_HOUR @v", user.MaxQueriesPerHour), (alter + "MAX_UPDATES_PER_HOUR @v", user.MaxUpdatesPerHour),
            (alter + "MAX_CONNECTIONS_PER_HOUR @v", user.MaxConnectionsPerHour), (alter + "MAX_USER_CONNECTIONS @v", user.MaxUserConnections),
        };
        // MariaDB's SET PASSWORD keeps the account's sign-in plugin (ALTER USER ... IDENTIFIED BY
        // would switch it to mysql_native_password).
        if (password.Length > 0)
            steps.Insert(0, (Version.Kind == ServerKind.MariaDb ? $"SET PASSWORD FOR {account} = PASSWORD(@v)" : $"ALTER USER {account} IDENTIFIED BY @v", password));
        var errors = new List<string>();
        foreach (var (sql, value) in steps)
        {
            try { await ExecAsync(sql, ("@v", value)); }
            catch (MySqlException e) { errors.Add(e.Message); }
        }
        return errors;
    }

    public Task DropUserAsync(UserAccount user) => ExecAsync((user.IsRole ? "DROP ROLE " : "DROP USER ") + AccountName(user));

    public Task CreateRoleAsync(string name) => ExecAsync("CREATE ROLE " + Sql.EscapeId(name));

    /// <summary>GRANT wybranych uprawnień na zakres ("*" lub nazwa bazy).</summary>
    public Task GrantAsync(UserAccount user, IEnumerable<string> privileges, string scope) =>
        ExecAsync($"GRANT {string.Join(", ", privileges)} ON {ScopeSql(scope)} TO {AccountName(user)}");

    public Task RevokeAllAsync(UserAccount user, string scope) =>
        ExecAsync($"REVOKE ALL PRIVILEGES ON {ScopeSql(scope)} FROM {AccountName(user)}");

    /// <summary>Wiersze SHOW GRANTS konta lub roli.</summary>
    public async Task<List<string>> GetGrantsAsync(UserAccount user)
    {
        using var cmd = UserCommand("SHOW GRANTS FOR " + AccountName(user));
        using var r = await cmd.ExecuteReaderAsync();
        var lines = new List<string>();
        while (await r.ReadAsync()) lines.Add(r.GetString(0));
        return lines;
    }
}
