/*
 * Splits a script into statements the way the mysql client does: on the current delimiter outside
 * quotes and comments. A "DELIMITER xx" line (as DatabaseDump writes around routines) changes the
 * delimiter and is not sent. Comments before and after a statement are dropped, those inside it
 * stay (the server takes them, and routine bodies keep theirs); /*! ... *\/ counts as code.
 */
using System.Text.RegularExpressions;

namespace MySQLFront;

public static class SqlScript
{
    private static readonly Regex DelimiterLine = new(@"\GDELIMITER[ \t]+(\S+)[^\n]*", RegexOptions.IgnoreCase);

    public static List<string> Split(string text)
    {
        var result = new List<string>();
        string delimiter = ";";
        int start = -1, end = 0, i = 0;
        void Flush()
        {
            if (start >= 0) result.Add(text.Substring(start, end - start));
            start = -1;
        }
        void Code(int from, int to) { if (start < 0) start = from; end = to; }
        while (i < text.Length)
        {
            char c = text[i];
            if (start < 0 && (c == 'd' || c == 'D') && text.LastIndexOf('\n', Math.Max(i - 1, 0)) is var nl &&
                string.IsNullOrWhiteSpace(text.Substring(nl + 1, i - nl - 1)) && DelimiterLine.Match(text, i) is { Success: true } m)
            {
                delimiter = m.Groups[1].Value;
                i += m.Length;
            }
            else if (string.CompareOrdinal(text, i, delimiter, 0, delimiter.Length) == 0)
            {
                Flush();
                i += delimiter.Length;
            }
            else if (c is '\'' or '"' or '`')
            {
                int j = i + 1;
                while (j < text.Length)
                {
                    if (text[j] == '\\' && c != '`') j += 2;
                    else if (text[j] == c && j + 1 < text.Length && text[j + 1] == c) j += 2;
                    else if (text[j++] == c) break;
                }
                Code(i, i = Math.Min(j, text.Length));
            }
            else if (c == '#' || (c == '-' && i + 1 < text.Length && text[i + 1] == '-' && (i + 2 == text.Length || char.IsWhiteSpace(text[i + 2]) || char.IsControl(text[i + 2]))))
            {
                int j = text.IndexOf('\n', i);
                i = j < 0 ? text.Length : j;
            }
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int j = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                j = j < 0 ? text.Length : j + 2;
                if (i + 2 < text.Length && (text[i + 2] == '!' || string.CompareOrdinal(text, i + 2, "M!", 0, 2) == 0)) Code(i, j);
                i = j;
            }
            else
            {
                if (!char.IsWhiteSpace(c)) Code(i, i + 1);
                i++;
            }
        }
        Flush();
        return result;
    }
}
