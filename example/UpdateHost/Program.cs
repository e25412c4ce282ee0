using System;
using System.Windows;
using System.Windows.Controls;

namespace UpdateHost
{
    /// <summary>
    /// A host program of WDUpdateUI: a window whose button checks for updates, and a quiet check at start.
    /// </summary>
    static public class Program
    {
        [STAThread]
        static public void Main()
        {
            Application application = new Application();

            Button check = new Button();
            check.Content = "Check for updates";
            check.Margin = new Thickness(24);
            check.Padding = new Thickness(12, 4, 12, 4);
            check.Click += (sender, e) => WDUpdateUI.SoftwareUpdate.CheckForUpdate();

            Window window = new Window();
            window.Title = "UpdateHost";
            window.Content = check;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.Loaded += (sender, e) => WDUpdateUI.SoftwareUpdateDlg.CheckForUpdate(false);

            application.Run(window);
        }
    }
}
