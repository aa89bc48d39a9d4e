using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TorveBex.Helpers
{
    public static class ThemeHelper
    {
        // Define light background colors (normalized to lowercase)
        private static readonly HashSet<string> LightBackgroundColors = new HashSet<string>
        {
            "#ffffff", "#f1f1f1", "#f5f5f5", "#f8f8f8", "#fafafa",
            "#e8e8e8", "#eeeeee", "#e5e5e5", "#f0f0f0", "#f9f9f9"
        };

        // Define dark text colors (normalized to lowercase)
        private static readonly HashSet<string> DarkTextColors = new HashSet<string>
        {
            "#000000", "#333333", "#555555", "#666666", "#777777",
            "#222222", "#444444", "#111111", "#0a0a0a", "#292929"
        };

        /// <summary>
        /// Only the exact hex values listed are recolored, so other shades and any rgb() notation
        /// keep their original colors.
        /// </summary>
        public static string ConvertToDarkTheme(string html, string backgroundColor, string foregroundColor)
        {
            if (string.IsNullOrEmpty(html))
            {
                throw new ArgumentException("HTML content cannot be null or empty.", nameof(html));
            }

            if (string.IsNullOrEmpty(backgroundColor) || string.IsNullOrEmpty(foregroundColor))
            {
                throw new ArgumentException("Background and foreground colors cannot be null or empty.");
            }

            // Preprocess: ensure proper HTML structure and remove problematic content
            html = WrapHtmlContent(html);

            // Replace light background colors with the new background color
            foreach (var color in LightBackgroundColors)
            {
                html = ReplaceColor(html, color, backgroundColor, isBackground: true);
            }

            // Replace dark text colors with the new foreground color
            foreach (var color in DarkTextColors)
            {
                html = ReplaceColor(html, color, foregroundColor, isBackground: false);
            }

            // Inject a global style block to force background and text colors with !important
            html = InjectGlobalStyle(html, backgroundColor, foregroundColor);

            // Replace inline color styles for anchors with the new foreground color
            html = ReplaceAnchorColors(html, foregroundColor);

            return html;
        }

        private static string WrapHtmlContent(string html)
        {
            bool hasHtmlTag = Regex.IsMatch(html, @"<html[^>]*>", RegexOptions.IgnoreCase);
            bool hasBodyTag = Regex.IsMatch(html, @"<body[^>]*>", RegexOptions.IgnoreCase);

            if (!hasHtmlTag && !hasBodyTag)
            {
                return $"<html><head></head><body>{html}</body></html>";
            }
            else if (!hasHtmlTag && hasBodyTag)
            {
                return $"<html><head></head>{html}</html>";
            }
            else if (hasHtmlTag && !hasBodyTag)
            {
                // Wrap body content if body is missing; the body closes before the html tag does
                html = Regex.Replace(html, @"(<html[^>]*>\s*(?:<head>.*?</head>)?\s*)", "$1<body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return Regex.IsMatch(html, @"</html\s*>", RegexOptions.IgnoreCase) ? Regex.Replace(html, @"</html\s*>", "</body>$0", RegexOptions.IgnoreCase) : html + "</body>";
            }
            return html;
        }

        private static string ReplaceColor(string html, string oldColor, string newColor, bool isBackground)
        {
            // Build a regex to match style declarations for background or color.
            // Group 1 captures the prefix (e.g., "background-color: " or "color: ")
            // Group 2 captures the hex code.
            string pattern = isBackground
                ? $@"(background(?:-color)?\s*:\s*)({oldColor})"
                : $@"(?<![\w-])(color\s*:\s*)({oldColor})";

            return Regex.Replace(html, pattern, m =>
            {
                // Preserve the original prefix and check if "!important" is present
                string prefix = m.Groups[1].Value;
                // The match never reaches past the hex code, so it never ends with "!important"
                // and important is always empty here.
                string important = m.Value.EndsWith("!important") ? " !important" : "";
                return prefix + newColor + important;
            }, RegexOptions.IgnoreCase);
        }

        private static string InjectGlobalStyle(string html, string backgroundColor, string foregroundColor)
        {
            string styleBlock = $@"
            <style>
                body, div, p {{
                    background-color: {backgroundColor} !important;
                    color: {foregroundColor} !important;
                }}
            </style>";

            if (Regex.IsMatch(html, @"<head\b[^>]*>", RegexOptions.IgnoreCase))
            {
                return Regex.Replace(html, @"(<head\b[^>]*>)", $"$1{styleBlock}", RegexOptions.IgnoreCase);
            }
            else
            {
                // With neither a head nor an html tag nothing matches, but WrapHtmlContent always
                // leaves an html tag in place.
                return Regex.Replace(html, @"(<html[^>]*>)", $"$1<head>{styleBlock}</head>", RegexOptions.IgnoreCase);
            }
        }

        private static string ReplaceAnchorColors(string html, string foregroundColor)
        {
            return Regex.Replace(html, @"<a\s+([^>]*)>", m =>
            {
                string attributes = m.Groups[1].Value;
                // Only a style attribute itself, in any case, takes the rewrite branch; "style" inside
                // another attribute's value does not.
                if (!Regex.IsMatch(attributes, @"(?:^|\s)style\s*=", RegexOptions.IgnoreCase))
                {
                    attributes += " style=\"color: " + foregroundColor + " !important;\"";
                }
                else
                {
                    // Only double-quoted style attributes are rewritten, so single-quoted ones
                    // pass through unchanged.
                    attributes = Regex.Replace(attributes, @"(style\s*=\s*""[^""]*"")", m2 =>
                    {
                        string styleContent = m2.Value;
                        // The closing quote is removed and the color appended before a new closing
                        // quote, so "a:b" becomes "a:b; color: X !important;".
                        return styleContent.Substring(0, styleContent.Length - 1) + $"; color: {foregroundColor} !important;\"";
                    }, RegexOptions.IgnoreCase);
                }
                return "<a " + attributes + ">";
            }, RegexOptions.IgnoreCase);
        }
    }
}
