/*
 * Asks the user whether to install an available update and, on approval, runs the download dialog,
 * returning the downloaded package path to SoftwareUpdate.CheckForUpdate. OnUpdateAvailable builds
 * this window from UpdateAPI.Info and shows it modally. It then shows SoftwareUpdateDownloadDlg
 * with the same updater, unless that dialog's initialization has already cancelled. The static
 * CheckForUpdate starts a BackgroundWorker that only marshals SoftwareUpdate.CheckForUpdate back
 * onto the UI dispatcher, so the check itself runs on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace WDUpdateUI
{
    /// <summary>
    /// Interaction logic for SoftwareUpdateDlg.xaml
    /// </summary>
    public partial class SoftwareUpdateDlg : System.Windows.Window
    {
        public delegate void DelegateUpdateAvailable(string version, string readmeUrl);

        public SoftwareUpdateDlg(string version, string readmeUrl)
        {
            InitializeComponent();
            // Kept for OnSourceInitialized, which fills the info text and the readme view once the
            // window has a handle.
            Version   = version;
            ReadmeUrl = readmeUrl;
        }

        public string Version   { get; private set; }
        public string ReadmeUrl { get; private set; }

        public delegate void DelegateDisplayUpdateMsg(string message);
        public static void OnDisplayUpdateInfo(string message)
        {
            SoftwareUpdate.DisplayInfoMessage(message);
        }

        public static void OnDisplayUpdateError(string message)
        {
            SoftwareUpdate.DisplayErrorMessage(message);
        }

        private static void OnUnzipUpdate(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            string package = e.Argument as string;
            SoftwareUpdate.UnzipUpdate(package);
        }

        public static string OnUpdateAvailable(UpdateAPI updater)
        {
            string package = string.Empty;

            SoftwareUpdateDlg sw = new SoftwareUpdateDlg(updater.Info.version, updater.Info.readme);
            // The main window becomes the owner only after it has loaded, because WPF rejects an
            // owner that has not been shown; otherwise the dialog just takes the locale font.
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.IsLoaded)
            {
                sw.FontFamily = System.Windows.Application.Current.MainWindow.FontFamily;
                sw.Owner      = System.Windows.Application.Current.MainWindow;
            }
            else
            {
                sw.FontFamily = WDLocale.LocaleMgr.Instance.Font;
            }

            bool? bResult = sw.ShowDialog();
            // DialogResult becomes true only through OnUpdateSoftware; closing the window gives
            // false or null and leaves the package empty.
            if (bResult.HasValue && bResult.Value)
            {
                SoftwareUpdateDownloadDlg download = new SoftwareUpdateDownloadDlg(updater);

                // The download dialog checks for updates while it is being constructed. If that
                // fails, it has already shown the error and set Cancel, so it is never shown.
                if (!download.Cancel)
                {
                    if (System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.IsLoaded)
                    {
                        download.FontFamily = System.Windows.Application.Current.MainWindow.FontFamily;
                        download.Owner      = System.Windows.Application.Current.MainWindow;
                    }
                    else
                    {
                        download.FontFamily = WDLocale.LocaleMgr.Instance.Font;
                    }

                    bResult = download.ShowDialog();
                    // The download dialog returns true once progress reaches 100, so
                    // Updater.Package then names the completed file.
                    if (bResult.HasValue && bResult.Value)
                    {
                        package = download.Updater.Package;
                    }
                }
            }

            return package;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            Window mainWindow = System.Windows.Application.Current != null ? System.Windows.Application.Current.MainWindow : null;
            if (Owner == null)
            {
                if (mainWindow != null)
                {
                    // Placed 48 units below the top of its owner, or of the main window when
                    // unowned.
                    Top = mainWindow.Top + 48.0;
                }
            }
            else
            {
                Top = Owner.Top + 48.0;
            }
            // The localized format string receives the main window title as {0} and the offered
            // version as {1}.
            this.PART_Info.Text = string.Format(WDLocale.LocaleMgr.Instance.LookupString("AVAILABLE_FOR_UPDATE_inf"), mainWindow != null ? mainWindow.Title : string.Empty, Version);

            try
            {
                // A missing or malformed readme URL throws here; the exception is ignored, leaving
                // the details view empty.
                PART_Details.Source = new System.Uri(ReadmeUrl);
            }
            catch
            {}
        }

        private static void OnCheckForUpdate(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            bool bShowNoUpdateAvailable = (bool)e.Argument;
            // Invoke runs the check synchronously on the UI thread, since it opens windows; the
            // worker thread only waits for it to finish.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => SoftwareUpdate.CheckForUpdate(bShowNoUpdateAvailable)));
        }

        public static void CheckForUpdate(bool bShowNoUpdateAvailable)
        {
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += OnCheckForUpdate;
            worker.RunWorkerCompleted += OnCheckForUpdateCompleted;
            worker.RunWorkerAsync(bShowNoUpdateAvailable);
        }

        private static void OnCheckForUpdateCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // SoftwareUpdate.CheckForUpdate catches its own exceptions, so errors here come from
            // the dispatch itself, for example when there is no current application.
            if (e.Error != null)
            {
                SoftwareUpdate.DisplayErrorMessage(e.Error.Message);
            }
        }

        private void OnUpdateSoftware(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
