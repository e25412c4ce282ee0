/*
 * Serves strings and a font for the current UI culture through one shared instance. Strings come
 * from the WDUpdateUI resource manager, falling back to parent cultures.
 */
using System.Globalization;
using System.Resources;

namespace WDLocale
{
    /// <summary>
    /// The current locale's strings and font, looked up in WDUpdateUI.Properties.Resources.
    /// </summary>
    public class LocaleMgr
    {
        static private LocaleMgr instance = new LocaleMgr();

        static public LocaleMgr Instance
        {
            get { return instance; }
        }

        public System.Windows.Media.FontFamily Font
        {
            get { return System.Windows.SystemFonts.MessageFontFamily; }
        }

        public ResourceSet Providers
        {
            get { return WDUpdateUI.Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true); }
        }

        public string ThreeLetterCode
        {
            get { return CultureInfo.CurrentUICulture.ThreeLetterISOLanguageName; }
        }

        public string LookupString(string key)
        {
            string text = WDUpdateUI.Properties.Resources.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
            // A key with no resource text comes back unchanged, so an already readable text such
            // as an exception message passes straight through.
            return text ?? key;
        }
    }
}
