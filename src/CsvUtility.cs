/*
 * Reads and writes semicolon-separated text. A field may be wrapped in double quotes, an inner
 * quote is doubled, and an unquoted \N stands for NULL. FormatField writes values so that ReadRows
 * parses them back, quoting any text that would otherwise read as a separator, a line end or the
 * null marker. ReadRows streams rows lazily and records whether each field was quoted.
 * ToDatabaseValue turns a parsed field into a value for a column type, undoing the 0x hex form
 * used for byte arrays.
 */
using System.Collections;
using System.Globalization;
using System.Text;

namespace MySQLFront;

/// <summary>
/// Odczyt i zapis CSV: średnik jako rozdzielacz, cudzysłów do ujmowania pól,
/// NULL zapisywany jako \N bez cudzysłowu. Parser czyta dane znak po znaku
/// i zachowuje informację, czy pole było ujęte w cudzysłów.
/// </summary>
internal static class CsvUtility
{
    internal readonly record struct Field(string Text, bool WasQuoted)
    {
        /// <summary>
        /// Only an unquoted \N is null. A quoted "\N" is that two-character text, which is why
        /// FormatField quotes it.
        /// </summary>
        public bool IsNull => !WasQuoted && Text == "\\N";
    }

    public static IEnumerable<IReadOnlyList<Field>> ReadRows(TextReader reader, char separator = ';')
    {
        var row = new List<Field>();
        var value = new StringBuilder();
        bool inQuotes = false;
        bool wasQuoted = false;
        bool atFieldStart = true;
        // Tracks whether any characters were read since the last line end, so a trailing newline
        // does not produce an extra empty row at the end of input.
        bool any = false;

        int code;
        while ((code = reader.Read()) >= 0)
        {
            any = true;
            char c = (char)code;
            if (inQuotes)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted field is one literal quote, so "a""b" reads
                    // as a"b. A single quote ends the quoting, and any characters after it up to
                    // the separator are appended as plain text.
                    if (reader.Peek() == '"')
                    {
                        reader.Read();
                        value.Append('"');
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    value.Append(c);
                }
            }
            else if (atFieldStart && c == '"')
            {
                inQuotes = true;
                wasQuoted = true;
                atFieldStart = false;
            }
            else if (c == separator)
            {
                row.Add(new Field(value.ToString(), wasQuoted));
                value.Clear();
                wasQuoted = false;
                atFieldStart = true;
            }
            else if (c is '\n' or '\r')
            {
                // CRLF counts as one line end, and a lone CR or LF also ends the row. An empty
                // line yields a row with one empty field.
                if (c == '\r' && reader.Peek() == '\n') reader.Read();
                row.Add(new Field(value.ToString(), wasQuoted));
                value.Clear();
                wasQuoted = false;
                atFieldStart = true;
                yield return row;
                // A fresh list is created after yielding, so the row already handed out is not
                // changed by later reads.
                row = new List<Field>();
                any = false;
            }
            else
            {
                value.Append(c);
                atFieldStart = false;
            }
        }
        // An unclosed quote is reported only at the end of input, after earlier rows have already
        // been yielded.
        if (inQuotes)
            throw new FormatException("Niezamknięte pole w cudzysłowie w pliku CSV.");
        if (any || row.Count > 0 || value.Length > 0 || wasQuoted)
        {
            row.Add(new Field(value.ToString(), wasQuoted));
            yield return row;
        }
    }

    public static string FormatField(object value)
    {
        if (value is null || value == DBNull.Value) return "\\N";
        // Byte arrays become 0x followed by uppercase hex, so {1, 255} gives 0x01FF. DateTime is
        // matched before IFormattable, so it always gets the fixed invariant format with
        // microseconds.
        string text = value switch
        {
            byte[] bytes => "0x" + Convert.ToHexString(bytes),
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
            TimeSpan time => Database.Sql.FormatTimeSpan(time),
            bool b => b ? "1" : "0",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture) ?? "",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
        };
        // Text equal to \N is quoted so that it is not read back as null. Quoting also doubles
        // inner quotes; for example, say "hi" is written as "say ""hi""".
        bool quote = text.Length == 0 || text == "\\N" ||
            text.Contains(';') || text.Contains('"') || text.Contains('\n') || text.Contains('\r');
        return quote ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }

    public static object ToDatabaseValue(Field field, string dataType)
    {
        if (field.IsNull) return DBNull.Value;
        string lower = dataType.ToLowerInvariant();
        // Type names are compared whole after lowercasing, so only these exact names count as
        // binary.
        bool binary = lower == "binary" || lower == "varbinary" || lower == "tinyblob" ||
            lower == "blob" || lower == "mediumblob" || lower == "longblob";
        // Hex is decoded only for a binary column whose text has a 0x prefix and an even total
        // length, so 0x01FF gives the bytes 01 and FF. Anything else is returned as the original
        // string. Non-hex digits after the prefix make Convert.FromHexString throw a
        // FormatException.
        if (binary && field.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            field.Text.Length % 2 == 0)
        {
            return Convert.FromHexString(field.Text[2..]);
        }
        return field.Text;
    }
}
