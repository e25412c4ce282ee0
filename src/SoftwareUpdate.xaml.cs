/*
 * Drives a one-shot update check from configuration to installer launch. GetUpdateConfiguration
 * fills the static fields once, from app settings, from the installed MSI version or an assembly
 * file version, and from the OS. CheckForUpdate passes SoftwareID and ProductVersion to an
 * UpdateAPI and asks SoftwareUpdateDlg.OnUpdateAvailable for a downloaded package path. It then
 * unzips that package beside itself, launches the first installer it finds and deletes the
 * archive. The message and window helpers look up text through WDLocale.LocaleMgr and attach
 * dialogs to the application's main window when one exists.
 */
using System;
using System.Text;
using System.IO;
using System.Windows;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Configuration;

namespace WDUpdateUI
{
    /// <summary>
    /// Interaction logic for SoftwareUpdate.xaml
    /// </summary>
    public partial class SoftwareUpdate : System.Windows.Window
    {
        /// <summary>
        /// Static update context shared by every caller in the process; GetUpdateConfiguration
        /// fills it, and CheckForUpdate reads SoftwareID and ProductVersion from it.
        /// </summary>
        static public string UpdateType     = string.Empty;
        static public string ProductID      = string.Empty;
        static public string SoftwareID     = string.Empty;
        static public string ProductLanguage= string.Empty;
        static public string ProductVersion = string.Empty;
        static public string OSVersion      = string.Empty;

        /// <summary>
        /// Return code both MSI calls give on success; any other value is treated below as "no
        /// installed version".
        /// </summary>
        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Enumerates products that share an upgrade code; index 0 asks for the first one, whose
        /// product code GUID is written into the caller's buffer.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern UInt32 MsiEnumRelatedProducts(string strUpgradeCode, int reserved, int iIndex, [Out] StringBuilder sbProductCode);

        /// <summary>
        /// Reads a named property of an installed product; len passes the buffer capacity in
        /// characters and receives the length of the value.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref int len);

        public SoftwareUpdate()
        {
            InitializeComponent();
            // Loading configuration here readies the static fields before the window is shown;
            // once a load has completed, later calls return immediately.
            GetUpdateConfiguration();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // An unowned window takes its font and bindings from the locale manager; an owned one
            // copies font weight, size, family and DataContext so it matches its parent.
            if (Owner == null)
            {
                
                this.FontFamily = WDLocale.LocaleMgr.Instance.Font;
                this.DataContext  = WDLocale.LocaleMgr.Instance.Providers;
            }
            else
            {
                FontWeight      = Owner.FontWeight;
                FontSize        = Owner.FontSize;
                FontFamily      = Owner.FontFamily;
                DataContext     = Owner.DataContext;
            }
        }

        public static void CheckForUpdate()
        {
            CheckForUpdate(true);
        }

        /// <summary>
        /// The outer catch covers configuration and UpdateAPI setup, the inner one the server
        /// check, the dialogs and the unzip; in both cases the exception text goes to
        /// DisplayErrorMessage instead of escaping. Passing false makes an up-to-date result show
        /// nothing.
        /// </summary>
        public static void CheckForUpdate(bool bShowNoUpdateAvailable)
        {
            try
            {
                GetUpdateConfiguration();
                UpdateAPI updater   = new UpdateAPI();
                updater.SoftwareID  = SoftwareUpdate.SoftwareID;
                updater.Version     = SoftwareUpdate.ProductVersion;
                try
                {
                    bool bResult        = updater.CheckForUpdates("autoupdate");
                    if (bResult)
                    {
                        // A non-empty path comes back only after the user accepted and the
                        // download dialog closed with success; an empty one means declined,
                        // cancelled or failed.
                        string package = SoftwareUpdateDlg.OnUpdateAvailable(updater);

                        if (!string.IsNullOrEmpty(package))
                        {
                            try
                            {
                                // The main window is disabled with a wait cursor during unzip and
                                // launch, and the finally re-enables it even if extraction throws.
                                EnableMainWindow(false);
                                if (UnzipUpdate(package) != 0)
                                {
                                    DisplayErrorMessage("UNZIP_UPDATE_err");
                                }
                            }
                            finally
                            {
                                EnableMainWindow(true);
                            }
                        }
                    }
                    else if (bShowNoUpdateAvailable)
                    {
                        DisplayInfoMessage("SOFTWARE_UPTODATE_inf");
                    }
                }
                catch (Exception ex)
                {
                    DisplayErrorMessage(ex.Message);
                }
            }
            catch (Exception ex2)
            {
                DisplayErrorMessage(ex2.Message);
            }
        }

        public static int UnzipUpdate(string package)
        {
            int result = 0;
			try
			{
				// Strips only the last extension to name the target folder, e.g.
				// ...\Downloads\setup.zip extracts into ...\Downloads\setup; a name without an
				// extension yields the file's own path.
				string unzipPath = package.Remove(package.Length - Path.GetExtension(package).Length);
				if (Zip.ExtractFromZipFile(package, unzipPath, false))
				{
					LaunchUpdate(unzipPath);
				}
				else
				{
					// 1 reports an extraction failure; an exception from extraction or launch
					// propagates instead of returning a code.
					result = 1;
				}
			}
			finally
			{
				try
				{
					// The archive is removed whether extraction succeeded, failed or threw; a
					// failed delete is ignored so it cannot replace the result or the pending
					// exception.
					File.Delete(package);
				}
				catch
                {}
            }
			return result;
        }

        public static void LaunchUpdate(string updatePath)
        {
            // An MSI takes precedence: the first .msi enumerated is run through msiexec /i with
            // its path quoted for spaces, and the method returns. Only when none exists is the
            // first .exe started directly. Only the top folder is searched, and with neither file
            // type present nothing runs and nothing is reported.
            foreach (var file in Directory.EnumerateFiles(updatePath, "*.msi"))
            {
                string arguments = string.Format("/i \"{0}\"", file);
				System.Diagnostics.Process.Start("msiexec", arguments);
                return;
            }
            foreach (var file in Directory.EnumerateFiles(updatePath, "*.exe"))
			{
				System.Diagnostics.Process.Start(file);
                return;
            }
        }

        public static void GetUpdateConfiguration()
        {
            // OSVersion is assigned last, so it marks a completed load; if an earlier step throws,
            // it stays empty and the next call retries.
            if (!string.IsNullOrEmpty(OSVersion))
            {
                return;
            }

            Assembly assembly = Assembly.GetEntryAssembly();
            String upgradeCode = ConfigurationManager.AppSettings["UpgradeCode"];
            // The installed MSI version for the configured upgrade code is preferred; without an
            // installed product, the entry assembly's file version is used.
            String productVersion = SoftwareUpdate.GetProductVersion(upgradeCode, assembly);

            ProductID = ConfigurationManager.AppSettings["UpdatePID"];
            // On a 64-bit OS UpdateSWID64 is tried first, with UpdateSWID as the fallback when it
            // is missing or empty; otherwise UpdateSWID is used directly.
            if (Environment.Is64BitOperatingSystem)
            {
                SoftwareID = ConfigurationManager.AppSettings["UpdateSWID64"];
            }
            if (string.IsNullOrEmpty(SoftwareID))
            {
                SoftwareID = ConfigurationManager.AppSettings["UpdateSWID"];
            }
            UpdateType = ConfigurationManager.AppSettings["UpdateType"];
            ProductLanguage = WDLocale.LocaleMgr.Instance.ThreeLetterCode.ToLower();
            ProductVersion = productVersion;
            OSVersion = Environment.OSVersion.VersionString;
        }

        public static void DisplayErrorMessage(string message)
        {
            // Text goes through LookupString, so callers may pass resource keys such as
            // UNZIP_UPDATE_err. With a main window the box is owned by it and uses its title;
            // otherwise a plain box without a caption is shown.
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow != null)
            {
                MessageBox.Show(System.Windows.Application.Current.MainWindow, WDLocale.LocaleMgr.Instance.LookupString(message), System.Windows.Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show(WDLocale.LocaleMgr.Instance.LookupString(message));
            }
        }

        /// <summary>
        /// Same ownership and lookup rules as DisplayErrorMessage, but with the information icon.
        /// </summary>
        public static void DisplayInfoMessage(string message)
        {
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow != null)
            {
                MessageBox.Show(System.Windows.Application.Current.MainWindow, WDLocale.LocaleMgr.Instance.LookupString(message), System.Windows.Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(WDLocale.LocaleMgr.Instance.LookupString(message));
            }
        }

        public static void EnableMainWindow(bool enable)
        {
            // Does nothing without an application, main window or content. Disabling the content
            // rather than the window blocks input while keeping the window in place, and a null
            // cursor restores the default.
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.Content != null)
            {
                if (enable)
                {
                    System.Windows.Application.Current.MainWindow.Cursor = null;
                    ((UIElement)System.Windows.Application.Current.MainWindow.Content).IsEnabled = true;
                }
                else
                {
                    System.Windows.Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;
                    ((UIElement)System.Windows.Application.Current.MainWindow.Content).IsEnabled = false;
                }
            }
        }

        public static void CloseMainWindow()
        {
            // Requires a running application with a main window; unlike the helpers above, it
            // checks neither for null.
            System.Windows.Application.Current.MainWindow.Close();
        }

        public static string VersionAsMsiString(Version version)
        {
            string msiVersion = string.Empty;
            if (version != null)
            {
                msiVersion = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
            return msiVersion;
        }

        public static string GetInstalledVersionAsString(string upgradeCode)
        {
            return VersionAsMsiString(GetInstalledVersion(upgradeCode));
        }

        public static Version GetInstalledVersion(string upgradeCode)
        {
            Version _version = null;

            // Both buffers hold 255 characters, and iLen passes that capacity to
            // MsiGetProductInfo.
            StringBuilder sbProdCode = new StringBuilder(255);
            StringBuilder sbProdValue = new StringBuilder(255);
            int iLen = 255;

            // look for the program
            if (MsiEnumRelatedProducts(upgradeCode, 0, 0, sbProdCode) == ERROR_SUCCESS)
            {
                // Only the first related product is examined; its VersionString must parse as a
                // System.Version, or the constructor throws.
                if (MsiGetProductInfo(sbProdCode.ToString(), "VersionString", sbProdValue, ref iLen) == ERROR_SUCCESS)
                {
                    _version = new Version(sbProdValue.ToString());
                }
            }
            // Null means no product with this upgrade code is installed or its version could not
            // be read.
            return _version;
        }

        public static string GetProductVersion(string upgradeCode, Assembly assembly)
        {
            string productVersion = string.Empty;
            Version _toCheck = GetInstalledVersion(upgradeCode);
            if (null == _toCheck)
            {
                // Falls back to the file version of the given assembly, trimmed to three parts in
                // the same way.
                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                _toCheck = new Version(versionInfo.FileVersion.ToString());
                if (null != _toCheck)
                {
                    productVersion = VersionAsMsiString(_toCheck);
                }
            }
            else
            {
                productVersion = VersionAsMsiString(_toCheck);
            }
            return productVersion;
        }

        public static string GetProductVersion(string upgradeCode)
        {
            // Uses the assembly that contains this class, whereas GetUpdateConfiguration passes
            // the entry assembly.
            Assembly assembly = Assembly.GetExecutingAssembly();
            return GetProductVersion(upgradeCode,assembly);
        }
    }
}
