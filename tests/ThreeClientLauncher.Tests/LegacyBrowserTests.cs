/*
 * Checks, through reflection, how pop-up addresses resolve to HTTP addresses and that the recharge
 * window refuses non-HTTP start addresses and navigations.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TalroLio.ThreeClientLauncher.Tests
{
    public sealed class LegacyBrowserTests
    {
        /// <summary>
        /// Cases: an absolute HTTPS address passes unchanged; "about:/pay.php" takes the context
        /// page's scheme and host; a relative name resolves against the context page even when a
        /// current page is given; with an empty context it resolves against the current page; a
        /// file context, a mailto address or an empty address give false.
        /// </summary>
        [Theory]
        [InlineData("https://pay.localhost/card?x=1", "http://localhost/dir/game.php", null, "https://pay.localhost/card?x=1")]
        [InlineData("about:/pay.php?x=1#a", "http://localhost/dir/game.php", null, "http://localhost/pay.php?x=1#a")]
        [InlineData("pay.php", "http://localhost/dir/game.php", "http://other.localhost/page.php", "http://localhost/dir/pay.php")]
        [InlineData("pay.php", "", "https://localhost/dir/page.php", "https://localhost/dir/pay.php")]
        [InlineData("pay.php", "file:///c:/game.html", null, null)]
        [InlineData("mailto:pay@localhost", "http://localhost/dir/game.php", null, null)]
        [InlineData("", "http://localhost/dir/game.php", null, null)]
        public void PopupAddressesResolveToHttpOrAreLeftToTheBrowser(string url, string contextUrl, string currentUrl, string expected)
        {
            // Slot 3 receives the resolved address; slot 4 is passed null and not checked.
            var arguments = new object[] { url, contextUrl, currentUrl == null ? null : new Uri(currentUrl), null, null };
            var resolved = (bool)typeof(LegacyPopupWebBrowser)
                .GetMethod("TryResolveHttpUri", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, arguments);

            // The returned flag and the resolved address must agree: true with an address, false
            // with null.
            Assert.Equal(expected != null, resolved);
            Assert.Equal(expected, ((Uri)arguments[3])?.AbsoluteUri);
        }

        [Fact]
        public void RechargeWindowRefusesANonHttpStartAddress()
        {
            Assert.Throws<ArgumentException>(() => new RechargeBrowserForm(new Uri("file:///c:/pay.html")));
        }

        [Fact]
        public void RechargeWindowCancelsNonHttpNavigation()
        {
            using (var recharge = new RechargeBrowserForm(new Uri("http://localhost/pay.php")))
            {
                var browser = recharge.Controls.OfType<WebBrowser>().Single();
                // OnNavigating is protected; invoking it raises Navigating as a real navigation
                // would, so the recharge window's response shows in Cancel.
                var onNavigating = typeof(WebBrowser).GetMethod("OnNavigating", BindingFlags.NonPublic | BindingFlags.Instance);
                var script = new WebBrowserNavigatingEventArgs(new Uri("javascript:alert(1)"), "");
                var page = new WebBrowserNavigatingEventArgs(new Uri("https://localhost/pay.php?step=2"), "");

                onNavigating.Invoke(browser, new object[] { script });
                onNavigating.Invoke(browser, new object[] { page });

                // The javascript: navigation is cancelled while the HTTPS page goes ahead.
                Assert.True(script.Cancel);
                Assert.False(page.Cancel);
            }
        }
    }
}
