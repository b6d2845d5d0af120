/*
 * Renders one side of a compared line as colored runs in PART_Text and highlights search hits
 * inside each word. A DataContext change picks Words1 or Words2 depending on whether Tag is
 * "File1". SetWords then rebuilds the inlines, and falls back to the raw line text when there is
 * no word list. AddWord splits each word around case-insensitive hits of SearchText and numbers
 * every hit with a static counter shared by all instances. The hit whose number equals
 * ActiveMatchIndex is drawn bold with the active brush, so callers reset the counter with
 * ResetGlobalCounter before a full re-render.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FileCompare.Models;

namespace FileCompare.Controls
{
    public partial class WordDiffTextBlock : UserControl
    {
        /// <summary>
        /// Searched text, where a blank or whitespace-only value turns highlighting off. Its change
        /// callback does nothing, so a new value only shows once the words are rendered again.
        /// </summary>
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register(
                nameof(SearchText),
                typeof(string),
                typeof(WordDiffTextBlock),
                new PropertyMetadata(string.Empty, (_, __) => { }));

        /// <summary>
        /// Number of the hit to mark as current, compared against the shared hit counter; the
        /// default -1 matches no hit.
        /// </summary>
        public static readonly DependencyProperty ActiveMatchIndexProperty =
            DependencyProperty.Register(
                nameof(ActiveMatchIndex),
                typeof(int),
                typeof(WordDiffTextBlock),
                new PropertyMetadata(-1));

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

        private List<(string word, WordMatchType match)>? _lastWords;

        /// <summary>
        /// Counts hits across every instance in render order, and only ResetGlobalCounter sets it
        /// back to zero.
        /// </summary>
        private static int _globalCounter;

        public WordDiffTextBlock()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is CompareResult model)
            {
                // 内容を再描画
                PART_Text.Inlines.Clear();

                // Any Tag other than "File1", including no Tag, shows the second file's words.
                var words = Tag?.ToString() == "File1"
                    ? model.Words1
                    : model.Words2;

                SetWords(words);
            }
        }

        public void SetWords(List<(string word, WordMatchType match)>? words)
        {
            _lastWords = words;
            PART_Text.Inlines.Clear();

            // Lines marked Same carry no word list, so the whole line text is shown as one
            // Same-colored run, and search hits in it are still highlighted.
            if (words == null)
            {
                var m = DataContext as CompareResult;
                string text =
                    m == null ? string.Empty :
                    (Tag?.ToString() == "File1") ? m.Text1 ?? string.Empty :
                    m.Text2 ?? string.Empty;

                if (text.Length > 0)
                    AddWord(text, WordMatchType.Same);

                return;
            }

            foreach (var (word, match) in words)
            {
                AddWord(word, match);
                // The words were split on spaces, so one space is added back after each word,
                // including the last.
                PART_Text.Inlines.Add(new Run(" "));
            }
        }


        // ====== Word diff + 検索描画の中核 ======
        private void AddWord(string word, WordMatchType match)
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                PART_Text.Inlines.Add(CreateRun(word, match, null));
                return;
            }

            int idx = 0;

            while (idx < word.Length)
            {
                // Example: word "FooBarfoo" with search "foo" finds hits at 0 and 6, giving runs
                // Foo, Bar and foo, and advances the counter twice.
                int hit = word.IndexOf(SearchText, idx, System.StringComparison.OrdinalIgnoreCase);

                if (hit < 0)
                {
                    PART_Text.Inlines.Add(CreateRun(word.Substring(idx), match, null));
                    break;
                }

                if (hit > idx)
                {
                    PART_Text.Inlines.Add(CreateRun(word.Substring(idx, hit - idx), match, null));
                }

                // A hit is current only if its running number equals ActiveMatchIndex, so the same
                // index can land on a hit in another control.
                bool isActive = (_globalCounter == ActiveMatchIndex);

                Brush hitBrush = isActive
                    ? ThemeBrush("SearchActiveHitBrush", Brushes.Orange)
                    : ThemeBrush("SearchHitBrush", Brushes.Yellow);

                // The hit keeps the word's own casing, and its text color ignores whether the word
                // matched the other side.
                var hitRun = new Run(word.Substring(hit, SearchText.Length))
                {
                    Background = hitBrush,
                    Foreground = ThemeBrush("SearchHitTextBrush", Brushes.Black),
                    FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal
                };

                PART_Text.Inlines.Add(hitRun);
                _globalCounter++;

                // Scanning resumes after the whole hit, so overlapping hits are not counted: "aaa"
                // searched for "aa" yields one hit.
                idx = hit + SearchText.Length;
            }
        }

        private static Brush ThemeBrush(string key, Brush fallback)
        {
            // Looks up the current theme's brush, and gets the fallback when the key is missing,
            // the value is not a Brush, or no Application is running.
            return (Application.Current?.Resources[key] as Brush) ?? fallback;
        }
        private Run CreateRun(string text, WordMatchType match, Brush? background)
        {
            // The text color shows whether the word also occurs on the other side, using the Same
            // brush (green fallback) or the Diff brush (red fallback).
            var run = new Run(text)
            {
                // 通常背景は付けない（カレントだけに Background を適用する）
                Foreground = match == WordMatchType.Same ?
                    ThemeBrush("WordSameBrush", Brushes.Green) :
                    ThemeBrush("WordDiffBrush", Brushes.Red)
            };

            if (background != null)
                run.Background = background;

            return run;
        }

        public static void ResetGlobalCounter() => _globalCounter = 0;
    }
}
