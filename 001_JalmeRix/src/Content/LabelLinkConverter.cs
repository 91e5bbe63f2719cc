/*
 * Builds the span list in one pass over the link matches. Text between matches goes in as plain
 * spans, and each match becomes a blue, underlined span with a tap command.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace JalmeRix.Content
{
    /// <summary>
    /// Turns a message into a FormattedString whose web links are tappable spans opened with
    /// Launcher.
    /// </summary>
    public class LabelLinkConverter : IValueConverter
    {
        private static readonly Regex Link = new Regex(@"https?://[^\s]+", RegexOptions.IgnoreCase);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var formatted = new FormattedString();
            string text = value as string ?? "";
            int last = 0;
            foreach (Match match in Link.Matches(text))
            {
                if (match.Index > last)
                {
                    formatted.Spans.Add(new Span { Text = text.Substring(last, match.Index - last) });
                }
                var span = new Span { Text = match.Value, TextColor = Util.PSColor.Blue, TextDecorations = TextDecorations.Underline };
                string uri = match.Value;
                span.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await Launcher.OpenAsync(new Uri(uri))) });
                formatted.Spans.Add(span);
                last = match.Index + match.Length;
            }
            if (last < text.Length)
            {
                formatted.Spans.Add(new Span { Text = text.Substring(last) });
            }
            return formatted;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
