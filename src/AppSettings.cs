/*
 * Loads and saves global preferences as one flat XML element per field. Each value read is
 * checked, and anything missing, unparsable or out of range keeps its built-in default. For
 * example, an EditorFontSize of 40 leaves it at 10.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Globalization;

namespace MySQLFront
{
    /// <summary>Globalne ustawienia aplikacji, trzymane w %APPDATA%\MySQLFront\Settings.xml.</summary>
    public sealed class AppSettings
    {
        public string EditorFontName = "Consolas";
        public float EditorFontSize = 10f;
        public int DefaultPageSize = 100;
        public int MaxResultRows = 20000;
        public string DefaultCharset = "utf8mb4";
        public bool ShowSystemDatabases;
        public string LanguageCode = "pl";

        public static string FilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MySQLFront", "Settings.xml");

        public static AppSettings Load()
        {
            var settings = new AppSettings();
            try
            {
                if (!File.Exists(FilePath)) return settings;
                var root = XDocument.Load(FilePath).Root;
                if (root is null) return settings;
                settings.EditorFontName = (string?)root.Element("EditorFontName") ?? settings.EditorFontName;
                // Font sizes are accepted only between 6 and 32 and are parsed with the invariant
                // culture, matching how Save writes them.
                if (float.TryParse((string?)root.Element("EditorFontSize"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var size) && size is >= 6 and <= 32)
                    settings.EditorFontSize = size;
                if (int.TryParse((string?)root.Element("DefaultPageSize"), out var page) && page > 0)
                    settings.DefaultPageSize = page;
                // Values below 100 are rejected and the default of 20000 is kept.
                if (int.TryParse((string?)root.Element("MaxResultRows"), out var rows) && rows >= 100)
                    settings.MaxResultRows = rows;
                settings.DefaultCharset = (string?)root.Element("DefaultCharset") ?? settings.DefaultCharset;
                // This is true only for the text "true" in any letter case. A missing element or
                // any other text gives false.
                settings.ShowSystemDatabases = string.Equals((string?)root.Element("ShowSystemDatabases"), "true", StringComparison.OrdinalIgnoreCase);
                settings.LanguageCode = UiLanguage.NormalizeCode((string?)root.Element("LanguageCode"));
            }
            catch
            {
                // Fail-closed domyślny zestaw ustawień.
            }
            return settings;
        }

        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                new XElement("Settings",
                    new XElement("EditorFontName", EditorFontName),
                    new XElement("EditorFontSize", EditorFontSize.ToString(CultureInfo.InvariantCulture)),
                    new XElement("DefaultPageSize", DefaultPageSize),
                    new XElement("MaxResultRows", MaxResultRows),
                    new XElement("DefaultCharset", DefaultCharset),
                    new XElement("ShowSystemDatabases", ShowSystemDatabases ? "true" : "false"),
                    new XElement("LanguageCode", UiLanguage.NormalizeCode(LanguageCode))
                ).Save(FilePath);
            }
            catch
            {
                // Zapis ustawień nie może przerywać pracy programu.
            }
        }

        /// <summary>
        /// Every field is a value type or a string, so the shallow copy is fully independent.
        /// </summary>
        public AppSettings Clone() => (AppSettings)MemberwiseClone();
    }
}
