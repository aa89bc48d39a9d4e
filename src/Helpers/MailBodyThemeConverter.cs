using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Styling;
using TorveBex.Models;

namespace TorveBex.Helpers
{
    /// <summary>
    /// Turns the selected message into the Uri of a page holding its body, recoloured by
    /// PSTHelper.ConvertToDarkTheme while the dark theme variant is on.
    /// </summary>
    public class MailBodyThemeConverter : IValueConverter
    {
        private static string? _lastPage;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not MessageInfo message)
            {
                return new Uri("about:blank");
            }
            string html = message.HtmlBody;
            if (Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark)
            {
                html = PSTHelper.ConvertToDarkTheme(html, "#1F1F1F", "#E6E6E6", "#4A4A4A");
            }

            string folder = Path.Combine(Path.GetTempPath(), "TorveBex");
            Directory.CreateDirectory(folder);
            string page = Path.Combine(folder, $"body_{Guid.NewGuid():N}.html");
            File.WriteAllText(page, html);
            // Only the page on show is kept.
            try { if (_lastPage != null) File.Delete(_lastPage); } catch (IOException) { }
            _lastPage = page;
            return new Uri(page);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A fraction of a column (Width, XOffset of an appointment) times the column's width in
    /// pixels, given as the converter parameter.
    /// </summary>
    public class FractionToPixelsConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value, culture) * double.Parse(parameter?.ToString() ?? "0", CultureInfo.InvariantCulture);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
