/*
 * A plain SQL formatter: known keywords are upper-cased and each main clause starts a new line.
 * Quoted text, backtick names and comments are copied as they are; other whitespace is kept.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MySQLFront;

public static class SqlFormatter
{
    // Strings, names and comments first, so nothing inside them is taken for a keyword.
    private static readonly Regex Token = new(
        @"'(?:\\.|''|[^'\\])*'?|""(?:\\.|""""|[^""\\])*""?|`(?:``|[^`])*`?|(?:--(?=\s|$)|#)[^\n]*|/\*[\s\S]*?(?:\*/|$)|[\p{L}\p{N}_$]+|[\s\S]");

    private static readonly HashSet<string> Clauses = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "LIMIT", "JOIN", "LEFT", "RIGHT", "INNER", "CROSS",
        "NATURAL", "UNION", "INSERT", "VALUES", "UPDATE", "SET", "DELETE"
    };

    // Words after which a clause word continues the clause (LEFT JOIN, DELETE FROM, CHARACTER SET).
    private static readonly HashSet<string> Joined = new(StringComparer.OrdinalIgnoreCase)
    {
        "LEFT", "RIGHT", "INNER", "CROSS", "OUTER", "NATURAL", "DELETE", "CHARACTER", "KEY", "FOR"
    };

    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "BY", "INTO", "AS", "ON", "AND", "OR", "NOT", "NULL", "IS", "IN", "LIKE", "BETWEEN", "DISTINCT", "ALL",
        "OUTER", "ASC", "DESC", "CASE", "WHEN", "THEN", "ELSE", "END", "EXISTS", "OFFSET", "USING",
        "DUPLICATE", "KEY", "CHARACTER", "FOR", "IF", "CREATE", "ALTER", "DROP", "TABLE", "VIEW", "INDEX",
        "PRIMARY", "DEFAULT", "REPLACE", "TRUNCATE", "WITH"
    };

    public static string Format(string sql)
    {
        var sb = new StringBuilder(sql.Length + 32);
        string previousWord = "";
        var tokens = Token.Matches(sql);
        for (int k = 0; k < tokens.Count; k++)
        {
            string t = tokens[k].Value;
            bool word = char.IsLetterOrDigit(t[0]) || t[0] is '_' or '$';
            if (word && Clauses.Contains(t) && !Joined.Contains(previousWord)
                && !(k + 1 < tokens.Count && tokens[k + 1].Value == "("))
            {
                int n = sb.Length;
                while (n > 0 && sb[n - 1] is ' ' or '\t') n--;
                if (n > 0 && sb[n - 1] is not '(') { sb.Length = n; if (sb[n - 1] != '\n') sb.Append('\n'); }
            }
            if (word && (Clauses.Contains(t) || Keywords.Contains(t))) t = t.ToUpperInvariant();
            sb.Append(t);
            if (word) previousWord = t;
            else if (!char.IsWhiteSpace(t[0])) previousWord = "";
        }
        return sb.ToString();
    }
}
