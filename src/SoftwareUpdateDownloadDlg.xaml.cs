/*
 * Downloads an update package behind a progress bar and closes with DialogResult true when
 * progress reaches 100 percent. OnInitialized runs during construction: it refreshes the update
 * information, shows the file name and queues OnDownloadUpdate. OnDownloadUpdate subscribes to
 * UpdateAPI's progress and error events and starts the background download. Progress arrives on
 * the worker thread and is posted to the dispatcher, while the Cancel flag travels back to the
 * worker through the progress callback's out parameter; errors set Cancel too.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace WDUpdateUI
{
    public partial class SoftwareUpdateDownloadDlg : System.Windows.Window
    {
        public UpdateAPI Updater { get; private set; }
        public bool Cancel { get; private set; }

        public SoftwareUpdateDownloadDlg(UpdateAPI updater)
        {
            // The updater is stored before InitializeComponent, because initialization runs
            // OnInitialized, which reads it.
            Updater = updater;

            InitializeComponent();
        }
        private void OnUpdateProgress(string product, string version, ulong size, uint percentCompleted, out bool cancel)
        {
            // Runs on the download thread; reporting Cancel through the out parameter is the only
            // way the loop learns to stop, which takes effect after the chunk just written.
            cancel = Cancel;
            if (!Cancel)
            {
                try
                {
                    // The progress bar is updated through the dispatcher because this is not the
                    // UI thread; a failed post is ignored.
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateUpdateProgress(OnUpdateProgress), percentCompleted);
                }
                catch
                {}
            }
        }
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Cancel = false;
            PART_Progress.Value = 0;
            try
            {
                if (Updater == null)
                {
                    SoftwareUpdate.GetUpdateConfiguration();
                    Updater           = new UpdateAPI();
                    Updater.SoftwareID = SoftwareUpdate.SoftwareID;
                    Updater.Version    = SoftwareUpdate.ProductVersion;
                }
                // Checking again refreshes Info and Package even when the caller passed an updater
                // that has already checked.
                if (Updater.CheckForUpdates("autoupdate"))
                {
                    UpdatePackage = Updater.Package;

                    // The last segment after either kind of slash is shown as the file name.
                    string[] file = Updater.Package.Split(new char[2] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (file.Length > 0)
                    {
                        PART_File.Text = file[file.Length - 1];
                    }
                    else
                    {
                        this.PART_File.Visibility = Visibility.Collapsed;
                    }
                    // Background priority defers the download until the dispatcher has finished
                    // its higher-priority work.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new DelegateDownloadUpdate(OnDownloadUpdate));
                }
            }
            catch (Exception ex)
            {
                OnDownloadException(ex);
            }
        }

        private void OnDownloadException(Exception ex)
        {
            // Errors from the download task arrive on a worker thread and are re-posted to the UI
            // thread before any window is touched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UpdateAPI.DownloadExceptionHandler(OnDownloadException), ex);
                return;
            }
            SoftwareUpdate.DisplayErrorMessage(ex.Message);
            OnCancel(this, null);
            // DialogResult can only be set on a window shown modally, so an error during
            // construction just leaves Cancel set for the caller to check.
            if (IsVisible)
            {
                DialogResult = false;
            }
        }

        public string UpdatePackage = string.Empty;

        public delegate void DelegateDownloadUpdate();
        private void OnDownloadUpdate()
        {
            Updater.OnProgressEvent += new UpdateAPI.ProgressEventHandler(OnUpdateProgress);
            Updater.OnDownloadException += OnDownloadException;
            Updater.DownloadUpdate();
        }

        public delegate void DelegateUpdateProgress(UInt64 percent);
        private void OnUpdateProgress(UInt64 percent)
        {
            PART_Progress.Value = percent;
            // Truncation means 100 appears only once the file length equals the response length;
            // e.g. 999 of 1000 bytes still reports 99.
            if (100 == percent)
            {
                DialogResult = true;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Cancel = true;
        }
    }
}
