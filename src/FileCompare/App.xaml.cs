using System.Windows;
using FileCompare.Infrastructure;

namespace FileCompare
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Apply the saved theme before MainWindow is shown
            ThemeManager.LoadSaved();

            // The saved theme is already loaded by the time base.OnStartup raises the Startup
            // event.
            base.OnStartup(e);
        }
    }
}
