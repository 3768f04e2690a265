/*
 * Tracks the application-wide theme as one of four normalized keys and reports whether it is dark
 * or glass. ThemeChanged is raised only when SetTheme actually changes the key.
 */
using System;

namespace CynoTra.Services
{
    public static class AppThemeService
    {
        public const string Light = "light";
        public const string Dark = "dark";
        public const string GlassLight = "glass-light";
        public const string GlassDark = "glass-dark";

        private static string _currentTheme = Light;

        public static string CurrentTheme => _currentTheme;

        public static bool IsDark =>
            string.Equals(_currentTheme, Dark, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(_currentTheme, GlassDark, StringComparison.OrdinalIgnoreCase);

        public static bool IsGlass =>
            string.Equals(_currentTheme, GlassLight, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(_currentTheme, GlassDark, StringComparison.OrdinalIgnoreCase);

        public static event EventHandler<string> ThemeChanged;

        /// <summary>
        /// Trims the name and matches it case-insensitively, so " Glass-Dark " yields "glass-dark".
        /// Null, empty or unknown names fall back to light.
        /// </summary>
        public static string NormalizeTheme(string theme)
        {
            var key = theme?.Trim();
            if (string.Equals(key, Dark, StringComparison.OrdinalIgnoreCase)) return Dark;
            if (string.Equals(key, GlassLight, StringComparison.OrdinalIgnoreCase)) return GlassLight;
            if (string.Equals(key, GlassDark, StringComparison.OrdinalIgnoreCase)) return GlassDark;
            return Light;
        }

        public static void SetTheme(string theme)
        {
            var normalized = NormalizeTheme(theme);
            // An ordinal comparison is enough because both sides are already normalized. An
            // unchanged theme raises no event, and the sender is null because the class is static.
            if (string.Equals(_currentTheme, normalized, StringComparison.Ordinal)) return;
            _currentTheme = normalized;
            ThemeChanged?.Invoke(null, normalized);
        }
    }
}
