/*
 * Checks both outcomes of LookupString: resource text for a known key, and the key itself for a
 * message with no resource.
 */
using System;
using System.Globalization;
using System.Threading;
using Xunit;

namespace WDUpdateUI.Tests
{
    public class LocaleMgrTests
    {
        [Fact]
        public void LookupStringGivesTheResourceTextOrTheStringItself()
        {
            // The invariant UI culture makes the lookup read the neutral resources, whatever the
            // machine's language.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.Equal("Your software is up to date.", WDLocale.LocaleMgr.Instance.LookupString("SOFTWARE_UPTODATE_inf"));

            string message = new InvalidOperationException("The remote server returned an error: (404) Not Found.").Message;
            Assert.Equal(message, WDLocale.LocaleMgr.Instance.LookupString(message));
        }
    }
}
