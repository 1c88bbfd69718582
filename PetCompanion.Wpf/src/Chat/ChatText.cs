/*
 * Provides an attached FormattedText property that turns a chat reply string into WPF visuals
 * whenever the value changes. On a TextBlock it only adds inline bold runs and links. On a
 * StackPanel it rebuilds the children: plain lines gather into paragraphs, list lines become
 * marker-and-text grid rows, and bold-only lines open bordered cards. Paragraph builds every text
 * block and picks its reading direction, then calls AddInlines for the inline formatting.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PetCompanion.Core.Chat;

namespace PetCompanion.Wpf.Chat;

public static class ChatText
{
    public static readonly DependencyProperty FormattedTextProperty =
        DependencyProperty.RegisterAttached("FormattedText", typeof(string), typeof(ChatText),
            new PropertyMetadata("", Changed));

    public static void SetFormattedText(DependencyObject target, string? value) => target.SetValue(FormattedTextProperty, value);
    public static string GetFormattedText(DependencyObject target) => (string)target.GetValue(FormattedTextProperty);

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        // The new value passes through CustomerReply.Text before any parsing, so both branches
        // work on the same processed string.
        var value = CustomerReply.Text(e.NewValue as string);
        if (target is TextBlock block)
        {
            AddInlines(block, value);
            return;
        }
        if (target is not StackPanel panel) return;
        panel.Children.Clear();
        var paragraph = new StringBuilder();
        // After the first heading, `content` points at that card's inner panel and is never reset
        // to `panel`. Everything that follows, up to the next heading, lands inside that card.
        StackPanel content = panel;
        void Flush()
        {
            if (paragraph.Length == 0) return;
            content.Children.Add(Paragraph(paragraph.ToString()));
            paragraph.Clear();
        }
        foreach (var raw in value.Split('\n'))
        {
            // A blank line ends the current paragraph, so two blocks separated by an empty line
            // become two TextBlocks.
            if (string.IsNullOrWhiteSpace(raw)) { Flush(); continue; }
            // Matches "•", "-", "*", or digits followed by "." or ")", then required spaces or
            // tabs. "1. Open settings" gives marker "1." and text "Open settings". "**Title**" is
            // not a step because no whitespace follows its first "*".
            var step = Regex.Match(raw, @"^[ \t]*(?<marker>•|[-*]|\d+[.)])[ \t]+(?<text>.+)$");
            var heading = Regex.IsMatch(raw.Trim(), @"^\*\*[^*]+\*\*$");
            if (step.Success)
            {
                Flush();
                var line = Paragraph(step.Groups["text"].Value);
                line.Margin = new Thickness(0);
                // The row copies the text's flow direction, so in right-to-left text the marker
                // column sits on the right.
                var row = new Grid
                {
                    Margin = new Thickness(0, 2, 0, 5),
                    FlowDirection = line.FlowDirection
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var marker = Paragraph(step.Groups["marker"].Value);
                marker.Margin = new Thickness(4, 0, 8, 0);
                Grid.SetColumn(line, 1);
                row.Children.Add(marker);
                row.Children.Add(line);
                content.Children.Add(row);
            }
            else if (heading)
            {
                Flush();
                var title = Paragraph(raw.Trim());
                title.FontSize = 13.5;
                title.Margin = new Thickness(0, 0, 0, 8);
                title.FontWeight = FontWeights.SemiBold;
                title.SetResourceReference(TextBlock.ForegroundProperty, "PetNavy");
                // The title is created from the trimmed line with its asterisks. Paragraph's
                // AddInlines then renders it bold.
                content = new StackPanel();
                content.Children.Add(title);
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(11, 10, 11, 4),
                    Margin = new Thickness(0, 3, 0, 8),
                    Child = content
                };
                card.SetResourceReference(Border.BackgroundProperty, "PetSurface");
                card.SetResourceReference(Border.BorderBrushProperty, "PetLine");
                panel.Children.Add(card);
            }
            else
            {
                // Consecutive non-blank lines stay in one TextBlock, joined by line breaks.
                if (paragraph.Length > 0) paragraph.AppendLine();
                paragraph.Append(raw);
            }
        }
        Flush();
    }

    private static TextBlock Paragraph(string text)
    {
        // Counts letters in the Unicode range U+0590–U+08FF, which covers Hebrew, Arabic and
        // neighbouring scripts. Right-to-left applies only when that count exceeds half of all
        // letters, using integer division. With 5 of 8 letters, 5 > 4 gives RTL. With 3 of 7, 3 >
        // 3 fails and gives LTR.
        var hebrew = text.Count(c => c >= '\u0590' && c <= '\u08FF' && char.IsLetter(c));
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 21,
            Margin = new Thickness(0, 0, 0, 8),
            FlowDirection = hebrew > text.Count(char.IsLetter) / 2 ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "PetNavy");
        AddInlines(block, text);
        return block;
    }

    private static void AddInlines(TextBlock block, string text)
    {
        block.Inlines.Clear();
        var position = 0;
        // Only https URLs match. A URL ends at whitespace or ")". Text between and after matches
        // is kept as plain runs in order.
        var matches = Regex.Matches(text, @"\*\*(?<bold>[^*\r\n]+)\*\*|\[(?<label>[^\]\r\n]+)\]\((?<url>https://[^\s)]+)\)");
        foreach (Match m in matches)
        {
            if (m.Index > position) block.Inlines.Add(new Run(text[position..m.Index]));
            if (m.Groups["bold"].Success)
            {
                block.Inlines.Add(new Run(m.Groups["bold"].Value) { FontWeight = FontWeights.Bold });
            }
            else if (ProductLinks.IsAllowed(m.Groups["url"].Value))
            {
                var url = m.Groups["url"].Value;
                var link = new Hyperlink(new Run(m.Groups["label"].Value)) { ToolTip = url };
                link.Click += (_, _) =>
                {
                    // Shell execution hands the URL to the system's default handler. Any exception
                    // there becomes a message box instead of crashing the UI.
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch { MessageBox.Show("The browser could not open. Use the Pixy website in your browser.", "Pixy"); }
                };
                block.Inlines.Add(link);
            }
            else block.Inlines.Add(new Run(m.Value));
            position = m.Index + m.Length;
        }
        if (position < text.Length) block.Inlines.Add(new Run(text[position..]));
    }
}
