using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace TalroLio.ThreeClientLauncher.Tests
{
    public sealed class SkinTests : IDisposable
    {
        // Points on the skin at its default size (1791x913): button centres, a point where the
        // close button lies over the page, and the middle of the page.
        private static readonly Point MinimizeButton = new Point(1577, 117);
        private static readonly Point CloseButton = new Point(1672, 117);
        private static readonly Point CloseButtonOverPage = new Point(1672, 140);
        private static readonly Point Page = new Point(900, 500);

        private readonly MainForm form = new MainForm(new Uri("http://localhost/launcher.php"));
        private readonly SkinOverlayForm overlay;

        public SkinTests()
        {
            // The launcher is not shown: Mono's X11 driver then keeps the window state the form
            // asks for, instead of echoing an X server that has no window manager to change it.
            // The overlay gets the size SyncBounds gives it over a shown launcher.
            overlay = Ui.Overlay(form);
            overlay.ClientSize = form.ClientSize;
        }

        public void Dispose()
        {
            form.Dispose();
            overlay.Dispose();
        }

        [Fact]
        public void OverlayHasItsWindowBeforeItShowsSoItsFirstFrameIsDrawn()
        {
            // The skin is drawn into the overlay's window; one that only Show creates misses the first frame.
            var visibleWhenCreated = new List<bool>();
            overlay.HandleCreated += (_, __) => visibleWhenCreated.Add(overlay.Visible);

            form.Show();

            Assert.Equal(new[] { false }, visibleWhenCreated);
            Assert.True(overlay.Visible);
        }

        [Fact]
        public void MinimizeButtonMinimizesTheLauncher()
        {
            Ui.Send(overlay, Ui.WmLButtonDown, MinimizeButton);

            Assert.Equal(FormWindowState.Minimized, form.WindowState);
        }

        [Fact]
        public void CloseButtonClosesTheLauncher()
        {
            Ui.Send(overlay, Ui.WmLButtonDown, CloseButton);

            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void DoubleClickOffTheButtonsMaximizesAndRestores()
        {
            Ui.Send(overlay, Ui.WmLButtonDblClk, CloseButton);
            Assert.Equal(FormWindowState.Normal, form.WindowState);

            Ui.Send(overlay, Ui.WmLButtonDblClk, Page);
            Assert.Equal(FormWindowState.Maximized, form.WindowState);

            Ui.Send(overlay, Ui.WmLButtonDblClk, Page);
            Assert.Equal(FormWindowState.Normal, form.WindowState);
        }

        [Fact]
        public void PagePassesClicksThroughExceptUnderAButton()
        {
            const int HtTransparent = -1;
            const int HtClient = 1;
            Assert.True(form.IsLauncherContentPoint(CloseButtonOverPage));

            Assert.Equal((IntPtr)HtTransparent, Ui.Send(overlay, Ui.WmNcHitTest, Page));
            Assert.Equal((IntPtr)HtClient, Ui.Send(overlay, Ui.WmNcHitTest, CloseButtonOverPage));
            Assert.Equal((IntPtr)HtClient, Ui.Send(overlay, Ui.WmNcHitTest, new Point(10, 10)));
        }
    }
}
