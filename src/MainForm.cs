/*
 * Hosts the launcher page in a borderless window whose skin is drawn by a separate SkinOverlayForm
 * that SyncBounds keeps over the client area on every move, resize and visibility change. The page
 * sits in a padded content panel. On first show, WebView2Startup.RunAsync gets callbacks to probe,
 * create, reset, offer an install and check for closing; on success the WebView2 loads the
 * launcher URL, otherwise a LegacyPopupWebBrowser takes the panel. That browser's script bridge
 * can turn this window into a game window or open a new one, and its pop-ups go to a single
 * recharge window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TalroLio.ThreeClientLauncher
{
    /// <summary>
    /// 启动器主窗口：皮肤覆盖层之下的内容面板先尝试 WebView2，失败时退回兼容浏览器。
    /// 游戏窗口也是这个类，只是关闭了皮肤。
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Used as the launcher's window title and as the caption of message boxes; the tests
        /// compare Text to it to see that a window has not switched to a game.
        /// </summary>
        internal const string LauncherTitle = "游戏启动器";
        /// <summary>
        /// Win32 non-client left-button-down message paired with the caption hit-test code; posting
        /// both to the default window procedure starts the system's window-move drag.
        /// </summary>
        private const int WmNcLButtonDown = 0x00A1;
        private const int HtCaption = 2;
        private const string WebView2BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>
        /// Frame of the skin around the page, in pixels; the top edge lies above the bottom of the
        /// skin's buttons, which stay clickable over the page.
        /// </summary>
        private static readonly Padding SkinFrameMargin = new Padding(48, 120, 48, 48);

        /// <summary>
        /// For a game window this is the game address, but ShowGame has already loaded it there and
        /// OnShown then skips StartBrowser.
        /// </summary>
        private readonly Uri launcherUrl;
        private readonly Panel contentPanel;
        private readonly SkinOverlayForm skinOverlay;
        private WebView2 webView;
        private LegacyPopupWebBrowser legacyBrowser;
        private RechargeBrowserForm rechargeForm;
        /// <summary>
        /// Set only once a close is not cancelled; the stop callback given to RunAsync and the
        /// fallback check in StartBrowser both read it.
        /// </summary>
        private bool closing;

        internal MainForm(Uri launcherUrl)
        {
            this.launcherUrl = launcherUrl;
            // Starts true; ShowGame is the only code that changes it, and nothing sets it back.
            IsLauncherSkinVisible = true;
            Text = LauncherTitle;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Matches the skin image's default size, which the skin tests rely on for their button
            // positions.
            ClientSize = new Size(1791, 913);
            Padding = SkinFrameMargin;
            contentPanel = new Panel { Dock = DockStyle.Fill };
            Controls.Add(contentPanel);

            // The stream and image are disposed as soon as the overlay's constructor returns.
            using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("TalroLio.ThreeClientLauncher.LauncherSkin.png"))
            using (var skin = Image.FromStream(stream))
            {
                skinOverlay = new SkinOverlayForm(this, skin);
            }
        }

        internal bool IsLauncherSkinVisible { get; private set; }

        /// <summary>
        /// Empty in a game window, so IsLauncherContentPoint is then false for every point; with
        /// the skin shown, (900,500) falls inside (48,120,1695,745) and is true.
        /// </summary>
        internal Rectangle GetLauncherContentOverlayBounds()
        {
            // The overlay covers the client area exactly, so client coordinates are its own.
            return IsLauncherSkinVisible ? contentPanel.Bounds : Rectangle.Empty;
        }

        internal bool IsLauncherContentPoint(Point point)
        {
            return GetLauncherContentOverlayBounds().Contains(point);
        }

        internal void MinimizeFromSkin()
        {
            WindowState = FormWindowState.Minimized;
        }

        internal void CloseFromSkin()
        {
            Close();
        }

        internal void ToggleMaximizeFromSkin()
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        internal void BeginMoveFromSkin()
        {
            // The press landed on the overlay, which holds the capture; the system drag starts
            // as if the owner's caption had been pressed.
            skinOverlay.Capture = false;
            Message message = Message.Create(Handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
            // DefWndProc handles the press as the default procedure would, so the system drag runs
            // as if the owner's caption had been pressed.
            DefWndProc(ref message);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A game window already has its legacy browser.
            if (legacyBrowser == null)
            {
                // StartBrowser is async void, so OnShown returns before the WebView2 attempt ends.
                StartBrowser();
            }
        }

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            // The null check matters because setting ClientSize in the constructor raises resize
            // before the overlay field is assigned.
            skinOverlay?.SyncBounds();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            skinOverlay?.SyncBounds();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            skinOverlay?.SyncBounds();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // base.OnFormClosing raises FormClosing first, so a handler's cancel is already known
            // here.
            closing = !e.Cancel;
        }

        private async void StartBrowser()
        {
            bool ready;
            try
            {
                // The probe throws when no runtime is found; RunAsync then decides whether to
                // offer an install, retry or give up.
                ready = await WebView2Startup.RunAsync(
                    () => CoreWebView2Environment.GetAvailableBrowserVersionString(),
                    InitializeWebViewAsync,
                    ResetWebView,
                    OfferWebView2InstallAsync,
                    () => closing || IsDisposed,
                    exception => Trace.WriteLine(exception));
            }
            catch (Exception)
            {
                // Whatever RunAsync lets through ends the WebView2 attempt; the legacy browser
                // takes over.
                ready = false;
            }

            if (ready)
            {
                // Setting Source after initialization starts the navigation.
                webView.Source = launcherUrl;
            }
            else if (!closing && !IsDisposed)
            {
                // Skipped once the window is closing or disposed, since no window is left to host
                // the fallback.
                ShowLegacyBrowser(launcherUrl);
            }
        }

        private async Task InitializeWebViewAsync()
        {
            // Created only after the probe found the runtime, so a machine without it never paints one.
            webView = new WebView2 { Dock = DockStyle.Fill };
            // Added to the panel before initialization; ResetWebView undoes both steps before any
            // retry.
            contentPanel.Controls.Add(webView);
            await webView.EnsureCoreWebView2Async();
        }

        private void ResetWebView()
        {
            // RunAsync may call reset when no control was created, so a null control is ignored.
            if (webView == null)
            {
                return;
            }

            contentPanel.Controls.Remove(webView);
            webView.Dispose();
            webView = null;
        }

        /// <summary>
        /// Returns true only when the user agrees, the download finishes and the installer exits
        /// with code 0; download or start failures propagate to the caller.
        /// </summary>
        private async Task<bool> OfferWebView2InstallAsync()
        {
            if (MessageBox.Show(
                    this,
                    "未检测到 WebView2 运行时，是否立即下载并安装？",
                    LauncherTitle,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return false;
            }

            // A fixed name in the temp folder, so each download overwrites the last one.
            string installer = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            using (var client = new WebClient())
            {
                await client.DownloadFileTaskAsync(WebView2BootstrapperUrl, installer);
            }

            using (var process = Process.Start(installer, "/silent /install"))
            {
                // The wait runs on a pool thread so the UI thread keeps pumping messages while the
                // installer runs.
                await Task.Run(() => process.WaitForExit());
                return process.ExitCode == 0;
            }
        }

        private void ShowLegacyBrowser(Uri url)
        {
            legacyBrowser = new LegacyPopupWebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true,
                ObjectForScripting = new LegacyScriptBridge(OpenGameWindow)
            };
            legacyBrowser.PopupNavigationRequested += OnPopupNavigationRequested;
            contentPanel.Controls.Add(legacyBrowser);
            legacyBrowser.Navigate(url);
        }

        private void OpenGameWindow(string url, string title, bool newWindow)
        {
            Uri gameUrl;
            // Relative or non-HTTP addresses are ignored: for example, "gameApi.php" fails the
            // absolute parse and leaves the launcher unchanged.
            if (!Uri.TryCreate(url, UriKind.Absolute, out gameUrl) || !LegacyPopupWebBrowser.IsHttpUri(gameUrl))
            {
                return;
            }

            if (!newWindow)
            {
                ShowGame(gameUrl, title);
                return;
            }

            // Calling ShowGame before Show means the new window already has its legacy browser
            // when OnShown runs, so it never tries WebView2.
            var gameForm = new MainForm(gameUrl);
            gameForm.ShowGame(gameUrl, title);
            gameForm.Show();
        }

        private void ShowGame(Uri gameUrl, string title)
        {
            // The flag is cleared before SyncBounds so the overlay sees the skin as hidden;
            // clearing Padding lets the browser fill the whole client area.
            IsLauncherSkinVisible = false;
            skinOverlay.SyncBounds();
            FormBorderStyle = FormBorderStyle.Sizable;
            Padding = Padding.Empty;
            Text = title;
            if (legacyBrowser == null)
            {
                ShowLegacyBrowser(gameUrl);
            }
            else
            {
                // An in-place game reuses the browser that showed the launcher page.
                legacyBrowser.Navigate(gameUrl);
            }
        }

        private void OnPopupNavigationRequested(object sender, LegacyPopupNavigationEventArgs e)
        {
            // One recharge window at a time; later pop-ups reuse it until it is closed.
            if (rechargeForm == null)
            {
                rechargeForm = new RechargeBrowserForm(e.Url);
                // Clearing the field on close makes the next pop-up create a fresh window.
                rechargeForm.FormClosed += (_, __) => rechargeForm = null;
                // Owned by this window, so it stays above it.
                rechargeForm.Show(this);
                return;
            }

            rechargeForm.Navigate(e.Url);
            rechargeForm.Activate();
        }
    }
}
