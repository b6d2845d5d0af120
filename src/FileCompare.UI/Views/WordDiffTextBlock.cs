/*
 * Renders one side of a CompareResult as colored word runs: green for words matching the other
 * file, red otherwise. It also highlights case-insensitive occurrences of SearchText in yellow,
 * with the active match in bold orange. A data context change or a SearchText change rebuilds the
 * inlines through SetWords, which keeps the word list so later search changes can redraw it.
 * Matches are numbered by a static counter shared by all instances, and it returns to zero only
 * through ResetGlobalCounter.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FileCompare.Core;

namespace FileCompare.UI.Views;

public partial class WordDiffTextBlock : UserControl
{
    /// <summary>
    /// Changing the search text redraws the stored word list at once, but only after words have
    /// been set at least once.
    /// </summary>
    public static readonly DependencyProperty SearchTextProperty =
        DependencyProperty.Register(nameof(SearchText), typeof(string), typeof(WordDiffTextBlock),
            new PropertyMetadata(string.Empty, (d, _) =>
            {
                var block = (WordDiffTextBlock)d;
                if (block._lastWords != null) block.SetWords(block._lastWords);
            }));

    /// <summary>
    /// There is no change callback, so a new index takes effect on the next redraw; the default of
    /// -1 matches no counter value.
    /// </summary>
    public static readonly DependencyProperty ActiveMatchIndexProperty =
        DependencyProperty.Register(nameof(ActiveMatchIndex), typeof(int), typeof(WordDiffTextBlock),
            new PropertyMetadata(-1));

    List<(string Word, WordMatchType Match)>? _lastWords;
    /// <summary>
    /// Because it is static, numbering continues across every control and every redraw until
    /// ResetGlobalCounter is called.
    /// </summary>
    static int _globalCounter = 0;

    public string SearchText
    {
        get => (string)GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    public int ActiveMatchIndex
    {
        get => (int)GetValue(ActiveMatchIndexProperty);
        set => SetValue(ActiveMatchIndexProperty, value);
    }

    public WordDiffTextBlock()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is not CompareResult r) return;
        PART_Text.Inlines.Clear();

        // The Tag selects the side: "File1" shows Words1, and any other value, or none, shows
        // Words2.
        bool isLeftSide = Tag?.ToString() == "File1";
        List<(string Word, WordMatchType Match)> words = isLeftSide ? r.Words1 : r.Words2;

        SetWords(words);
    }

    public void SetWords(List<(string Word, WordMatchType Match)> words)
    {
        _lastWords = words;
        PART_Text.Inlines.Clear();
        foreach (var (word, match) in words)
        {
            AddWord(word, match);
            // A space run follows every word, the last one included.
            PART_Text.Inlines.Add(new Run(" "));
        }
    }

    void AddWord(string word, WordMatchType match)
    {
        // Empty or whitespace-only search text skips highlighting and leaves the counter
        // unchanged.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            PART_Text.Inlines.Add(CreateRun(word, match, null));
            return;
        }

        // For word "foobarfoo" and search "foo": highlight at 0, idx becomes 3, then plain "bar",
        // highlight at 6, and idx 9 ends the loop with no trailing run.
        int idx = 0;
        while (idx < word.Length)
        {
            int found = word.IndexOf(SearchText, idx, System.StringComparison.OrdinalIgnoreCase);
            if (found < 0)
            {
                PART_Text.Inlines.Add(CreateRun(word.Substring(idx), match, null));
                break;
            }

            if (found > idx)
            {
                PART_Text.Inlines.Add(CreateRun(word.Substring(idx, found - idx), match, null));
            }

            // A match is active when its running number equals ActiveMatchIndex.
            bool isActive = _globalCounter == ActiveMatchIndex;
            var bg = isActive ? Brushes.Orange : Brushes.Yellow;

            var run = new Run(word.Substring(found, SearchText.Length))
            {
                Background = bg,
                Foreground = Brushes.Black,
                FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal
            };
            PART_Text.Inlines.Add(run);

            _globalCounter++;

            idx = found + SearchText.Length;
        }
    }

    Run CreateRun(string text, WordMatchType match, Brush? background)
    {
        var run = new Run(text)
        {
            Foreground = match == WordMatchType.Same ? Brushes.Green : Brushes.Red
        };
        if (background != null)
        {
            run.Background = background;
        }
        return run;
    }

    public static void ResetGlobalCounter()
    {
        _globalCounter = 0;
    }
}
