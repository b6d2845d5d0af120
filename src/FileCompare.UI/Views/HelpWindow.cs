/*
 * Builds a help window entirely in code: a fixed five-step help text, wrapped in a TextBlock, sits
 * above a right-aligned Close button inside a padded StackPanel.
 */
using System.Windows;
using System.Windows.Controls;

namespace FileCompare.UI.Views;

public class HelpWindow : Window
{
    const string HelpText =
        "1. Browse for File 1 and File 2: the comparison runs as soon as a file is picked.\n" +
        "2. Each row is Same or Diff; in Diff rows the words found on the other side are green, the others red.\n" +
        "3. Show All / Diff / Same filter the rows; Cancel clears both files.\n" +
        "4. Ctrl+F moves to the search box; Next / Previous step through the matches.\n" +
        "5. Export writes the rows to a CSV file.";

    public HelpWindow()
    {
        Title = "Help";
        Width = 520;
        // The width stays fixed at 520, so the text wraps at that width while the height grows to
        // fit the wrapped text and the button.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // IsCancel lets the Escape key click this button, so Escape closes the window the same way
        // the Click handler does.
        var close = new Button { Content = "Close", Width = 80, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, __) => Close();

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = HelpText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(close);
        Content = panel;
    }
}
