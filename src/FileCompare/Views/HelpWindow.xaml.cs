/*
 * Code-behind for a help window defined in markup; its Close handler closes it.
 */
using System.Windows;

namespace FileCompare.Views
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
