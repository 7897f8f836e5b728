/*
 * Polish plural forms with the number in front: 1 wiersz, 2 wiersze, 5 wierszy, 22 wiersze,
 * 12 wierszy.
 */
namespace MySQLFront;

internal static class Plural
{
    public static string Of(long n, string one, string few, string many)
    {
        long tens = n % 100, units = n % 10;
        string word = n == 1 ? one : units is >= 2 and <= 4 && tens is < 12 or > 14 ? few : many;
        return n + " " + word;
    }

    public static string Rows(long n) => Of(n, "wiersz", "wiersze", "wierszy");
    public static string Statements(long n) => Of(n, "polecenie", "polecenia", "poleceń");
}
