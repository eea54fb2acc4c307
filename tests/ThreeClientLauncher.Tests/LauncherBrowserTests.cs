/*
 * Tests a shown launcher: the constructor shows it and pumps messages until the legacy browser
 * appears, then the tests call the script bridge directly and fake Internet Explorer's NewWindow3
 * by building the browser's private pop-up sink through reflection. Dispose disposes every open
 * form, including game and recharge windows the tests opened, so none outlive a test.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TalroLio.ThreeClientLauncher.Tests
{
    /// <summary>
    /// A shown launcher: WebView2's loader is missing here, so it always falls back to the legacy
    /// browser, whose page calls reach it through the bridge and the pop-up sink.
    /// </summary>
    public sealed class LauncherBrowserTests : IDisposable
    {
        /// <summary>
        /// Absolute HTTP, so it passes OpenGameWindow's address checks.
        /// </summary>
        private const string GameUrl = "http://localhost/gameApi.php?client=flash";

        private readonly MainForm launcher = new MainForm(new Uri("http://localhost/launcher.php"));
        private readonly LegacyPopupWebBrowser browser;

        public LauncherBrowserTests()
        {
            launcher.Show();
            // The fallback browser is added only after the asynchronous WebView2 attempt fails, so
            // the test waits for it.
            browser = Ui.PumpUntil(() => Ui.Find<LegacyPopupWebBrowser>(launcher));
        }

        public void Dispose()
        {
            // Copied to an array first because disposing a form removes it from OpenForms during
            // the loop.
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                form.Dispose();
            }
        }

        private LegacyScriptBridge Bridge
        {
            get { return (LegacyScriptBridge)browser.ObjectForScripting; }
        }

        [Fact]
        public void WithoutWebView2TheLegacyBrowserShowsUnderTheSkin()
        {
            Assert.IsType<LegacyScriptBridge>(browser.ObjectForScripting);
            var overlay = launcher.OwnedForms.OfType<SkinOverlayForm>().Single();
            Assert.True(overlay.Visible);
            // The overlay covers exactly the launcher's client area in screen coordinates.
            Assert.Equal(launcher.RectangleToScreen(launcher.ClientRectangle), overlay.Bounds);
            // The browser's parent is the content panel, which the overlay reports as the page
            // area.
            Assert.Equal(launcher.GetLauncherContentOverlayBounds(), browser.Parent.Bounds);
        }

        [Fact]
        public void GameOpensInPlace()
        {
            // A relative address is ignored, so the skin stays visible.
            Bridge.OpenGameWindow("gameApi.php", "1区", false);
            Assert.True(launcher.IsLauncherSkinVisible);

            Bridge.OpenGameWindow(GameUrl, "1区", false);
            // Lets the queued layout and overlay updates run before the checks.
            Application.DoEvents();

            Assert.Equal("1区", launcher.Text);
            Assert.False(launcher.IsLauncherSkinVisible);
            Assert.False(Ui.Overlay(launcher).Visible);
            Assert.Equal(FormBorderStyle.Sizable, launcher.FormBorderStyle);
            // With the padding cleared, the content panel fills the whole client area.
            Assert.Equal(launcher.ClientRectangle, browser.Parent.Bounds);
        }

        [Fact]
        public void GameOpensInANewWindow()
        {
            Bridge.OpenGameWindow(GameUrl, "2区", true);

            // The game window is any MainForm other than the launcher.
            var game = Ui.PumpUntil(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(form => form != launcher));
            Assert.Equal("2区", game.Text);
            Assert.False(game.IsLauncherSkinVisible);
            Assert.NotNull(Ui.Find<LegacyPopupWebBrowser>(game));
            Assert.Equal(MainForm.LauncherTitle, launcher.Text);
            Assert.True(launcher.IsLauncherSkinVisible);
        }

        [Fact]
        public void PopUpsShareOneRechargeWindowUntilItCloses()
        {
            Assert.True(OpenPopup("pay.php"));
            var recharge = Ui.PumpUntil(() => Application.OpenForms.OfType<RechargeBrowserForm>().SingleOrDefault());
            // The recharge window is owned by the launcher.
            Assert.Same(launcher, recharge.Owner);

            Assert.True(OpenPopup("pay.php?month=2"));
            Assert.Same(recharge, Application.OpenForms.OfType<RechargeBrowserForm>().Single());

            recharge.Close();
            // Closing cleared the launcher's reference, so this pop-up opens a new window.
            Assert.True(OpenPopup("pay.php"));
            Assert.NotSame(recharge, Ui.PumpUntil(() => Application.OpenForms.OfType<RechargeBrowserForm>().SingleOrDefault()));
        }

        /// <summary>
        /// What Internet Explorer's NewWindow3 hands the browser's event sink; true when the pop-up
        /// was taken over.
        /// </summary>
        private bool OpenPopup(string url)
        {
            // The sink is a private nested type built with the browser as its one constructor
            // argument.
            var sinkType = typeof(LegacyPopupWebBrowser).GetNestedType("PopupEventSink", BindingFlags.NonPublic);
            var sink = (DWebBrowserEvents2)Activator.CreateInstance(
                sinkType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { browser }, null);
            object window = null;
            var cancel = false;
            // Passes flags 0, the page that opened the pop-up and the requested address; cancel
            // comes back true when the launcher took the pop-up over.
            sink.NewWindow3(ref window, ref cancel, 0, "http://localhost/game/index.php", url);
            return cancel;
        }
    }
}
