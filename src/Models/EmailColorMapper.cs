/*
 * Gives each sender address a fixed palette slot the first time that address is seen, in order of
 * arrival. It returns a brush from the light or dark palette depending on CurrentTheme. Both
 * palettes share the same slot numbers, so a sender keeps the matching entry when the theme
 * changes.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace TorveBex.Models
{
    /// <summary>
    /// Gives each sender address one colour, taken from a palette that suits the theme variant.
    /// </summary>
    public class EmailColorMapper
    {
        private static readonly string[] LightPalette = { "#1565C0", "#2E7D32", "#AD1457", "#6A1B9A", "#EF6C00", "#00838F", "#4E342E", "#C62828" };
        private static readonly string[] DarkPalette = { "#90CAF9", "#A5D6A7", "#F48FB1", "#CE93D8", "#FFCC80", "#80DEEA", "#BCAAA4", "#EF9A9A" };

        /// <summary>
        /// Keys compare case-insensitively, so addresses that differ only in letter case share one
        /// colour.
        /// </summary>
        private readonly Dictionary<string, int> _indexByEmail = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public ThemeVariant CurrentTheme { get; set; } = Avalonia.Application.Current?.ActualThemeVariant ?? ThemeVariant.Light;

        public IBrush GetColorForEmail(string email)
        {
            email ??= "";
            lock (_indexByEmail)
            {
                if (!_indexByEmail.TryGetValue(email, out int index))
                {
                    // Slots cycle through the eight entries: the ninth new address gets slot 0,
                    // the same as the first.
                    index = _indexByEmail.Count % LightPalette.Length;
                    _indexByEmail[email] = index;
                }
                var palette = CurrentTheme == ThemeVariant.Dark ? DarkPalette : LightPalette;
                return new ImmutableSolidColorBrush(Color.Parse(palette[index]));
            }
        }
    }
}
