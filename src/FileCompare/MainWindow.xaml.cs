using System.ComponentModel;
using System.Windows;
using FileCompare.Controls;
using FileCompare.Models;
using FileCompare.ViewModels;

namespace FileCompare
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;

        public MainWindow()
        {
            InitializeComponent();

            // The XAML must set DataContext to a MainViewModel; this cast runs right after
            // InitializeComponent and throws otherwise.
            _vm = (MainViewModel)DataContext;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _vm.FocusSearchBoxRequested += (_, _) =>
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            };
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MainViewModel.SearchProgress):
                    // The search or its current match changed: number the hits again from the first row
                    // and re-render every row, then bring the current one back into view.
                    WordDiffTextBlock.ResetGlobalCounter();
                    _vm.ResultsView.Refresh();
                    // Falls through so the current match is scrolled into view after the rows are
                    // rebuilt.
                    goto case nameof(MainViewModel.ScrollTarget);

                case nameof(MainViewModel.ScrollTarget):
                    // A reset sets ScrollTarget to null, which leaves the scroll position as it
                    // is.
                    if (_vm.ScrollTarget != null)
                        ResultsList.ScrollIntoView(_vm.ScrollTarget);
                    break;

                case nameof(MainViewModel.ThemeLabel):
                    // ToggleTheme re-renders the rows itself
                    WordDiffTextBlock.ResetGlobalCounter();
                    break;
            }
        }

        // A cell's DataContextChanged draws it before its Tag, SearchText and ActiveMatchIndex are set:
        // draw it again once they are in place.
        private void OnWordCellLoaded(object sender, RoutedEventArgs e)
        {
            var cell = (WordDiffTextBlock)sender;
            // Tag "File1" selects Words1; any other Tag, or none, selects Words2.
            if (cell.DataContext is CompareResult row)
                cell.SetWords(cell.Tag?.ToString() == "File1" ? row.Words1 : row.Words2);
        }
    }
}
