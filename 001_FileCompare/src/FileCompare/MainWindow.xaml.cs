using System.ComponentModel;
using System.Windows;
using FileCompare.Controls;
using FileCompare.ViewModels;

namespace FileCompare
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;

        public MainWindow()
        {
            InitializeComponent();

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
                    goto case nameof(MainViewModel.ScrollTarget);

                case nameof(MainViewModel.ScrollTarget):
                    if (_vm.ScrollTarget != null)
                        ResultsList.ScrollIntoView(_vm.ScrollTarget);
                    break;

                case nameof(MainViewModel.ThemeLabel):
                    // ToggleTheme re-renders the rows itself
                    WordDiffTextBlock.ResetGlobalCounter();
                    break;
            }
        }
    }
}
