/*
 * Switches the application between a light and a dark color dictionary and saves the choice to a
 * small JSON file under the user's application data folder. Apply loads the chosen dictionary into
 * slot 0 of the application's merged dictionaries and records it in Current. Toggle flips the
 * theme and saves it. LoadSaved restores the saved theme at startup and defaults to Light.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace FileCompare.Infrastructure
{
    public enum AppTheme
    {
        Light,
        Dark
    }

    public static class ThemeManager
    {
        private const string LightUri =
            "pack://application:,,,/Resources/LightColors.xaml";

        private const string DarkUri =
            "pack://application:,,,/Resources/DarkColors.xaml";

        public static AppTheme Current { get; private set; } = AppTheme.Light;

        public static void Apply(AppTheme theme)
        {
            var app = Application.Current;
            if (app == null) return;

            var dict = new ResourceDictionary
            {
                Source = new Uri(theme == AppTheme.Dark ? DarkUri : LightUri, UriKind.Absolute)
            };

            // The theme dictionary lives at index 0: it is added when the list is empty and
            // otherwise replaces whatever sits first, so other merged dictionaries must come after
            // it.
            if (app.Resources.MergedDictionaries.Count == 0)
            {
                app.Resources.MergedDictionaries.Add(dict);
            }
            else
            {
                app.Resources.MergedDictionaries[0] = dict;
            }

            // Current changes only when an Application exists, because the method returns early
            // otherwise.
            Current = theme;
        }

        public static void Toggle()
        {
            Apply(Current == AppTheme.Light ? AppTheme.Dark : AppTheme.Light);
            Save();
        }

        private static string SettingsPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Solvelix File Compare",
                "theme.json");

        public static void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // Writes {"Theme": "Dark"} or {"Theme": "Light"} by hand, and swallows any I/O
                // failure so that saving never throws.
                File.WriteAllText(
                    SettingsPath,
                    "{ \"Theme\": \"" + (Current == AppTheme.Dark ? "Dark" : "Light") + "\" }");
            }
            catch { }
        }

        public static void LoadSaved()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var txt = File.ReadAllText(SettingsPath);
                    // Any file text containing the quoted word Dark, in any casing, selects Dark;
                    // a missing, unreadable or different file falls through to Light.
                    if (txt.IndexOf("\"Dark\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Apply(AppTheme.Dark);
                        return;
                    }
                }
            }
            catch { }

            Apply(AppTheme.Light);
        }
    }
}
