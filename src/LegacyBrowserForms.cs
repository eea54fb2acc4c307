/*
 * Connects old IE-based WebBrowser pages and WebView2 start-up to the launcher host.
 * LegacyScriptBridge is handed to page script as window.external, and it forwards OpenGameWindow
 * calls to a host delegate. LegacyPopupWebBrowser listens to the ActiveX NewWindow3 event,
 * resolves window.open targets to http(s) URIs and raises PopupNavigationRequested instead of
 * letting IE open its own window. WebView2Startup runs the probe/initialize loop: it offers an
 * install once when the runtime is missing and retries once after RPC disconnect errors.
 * RechargeBrowserForm is a standalone window that only navigates to http and https addresses.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TalroLio.ThreeClientLauncher
{
    /// <summary>
    /// 兼容旧版 window.external.OpenGameWindow 调用，把请求转交给宿主打开游戏窗口。
    /// 方法名保持兼容网页脚本，不能随意改名。
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class LegacyScriptBridge
    {
        /// <summary>
        /// Receives url, title and newWindow exactly as the script passed them; the constructor
        /// guarantees it is never null.
        /// </summary>
        private readonly Action<string, string, bool> openGameWindow;

        internal LegacyScriptBridge(Action<string, string, bool> openGameWindow)
        {
            this.openGameWindow = openGameWindow ?? throw new ArgumentNullException(nameof(openGameWindow));
        }

        /// <summary>
        /// Script calls this as window.external.OpenGameWindow; nothing is validated here, so the
        /// host delegate must check the url and title itself.
        /// </summary>
        public void OpenGameWindow(String url, String title, bool newWindow)
        {
            openGameWindow(url, title, newWindow);
        }

        /// <summary>
        /// Uses reflection to check for a public OpenGameWindow(String, String, bool) that returns
        /// void, and for ComVisible on the class itself (not inherited). If either is missing it
        /// throws InvalidOperationException, because script could no longer reach the bridge.
        /// </summary>
        internal static void AssertContract()
        {
            var method = typeof(LegacyScriptBridge).GetMethod(
                nameof(OpenGameWindow),
                new[] { typeof(String), typeof(String), typeof(bool) });
            if (method == null ||
                method.ReturnType != typeof(void) ||
                !typeof(LegacyScriptBridge).IsDefined(typeof(ComVisibleAttribute), false))
            {
                throw new InvalidOperationException("window.external.OpenGameWindow 桥接契约不完整。");
            }
        }

        internal static void RunIntegrationSelfTest()
        {
            String receivedUrl = null;
            String receivedTitle = null;
            // Starts as true so the test fails unless the script really passes false.
            bool receivedNewWindow = true;
            using (var browser = new WebBrowser())
            {
                browser.ScriptErrorsSuppressed = true;
                browser.ObjectForScripting = new LegacyScriptBridge((url, title, newWindow) =>
                {
                    receivedUrl = url;
                    receivedTitle = title;
                    receivedNewWindow = newWindow;
                });
                browser.DocumentText =
                    "<html><head><script>function callHost(){" +
                    "window.external.OpenGameWindow('https://example.invalid/gameApi.php?client=flash','1区',false);" +
                    "}</script></head><body></body></html>";

                // Pumps messages for up to 3 seconds until the page reports Complete; on timeout
                // the test still proceeds as long as a Document exists.
                var deadline = DateTime.UtcNow.AddSeconds(3);
                while (browser.Document == null ||
                       browser.ReadyState != WebBrowserReadyState.Complete)
                {
                    if (DateTime.UtcNow >= deadline)
                        break;
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                if (browser.Document == null)
                    throw new InvalidOperationException("兼容浏览器桥接测试页加载失败。");

                // The bridge lambda writes the captured locals, and they are compared with the
                // literals from the page script after the browser is disposed.
                browser.Document.InvokeScript("callHost");
                Application.DoEvents();
            }

            if (receivedUrl != "https://example.invalid/gameApi.php?client=flash" ||
                receivedTitle != "1区" ||
                receivedNewWindow)
            {
                throw new InvalidOperationException("window.external.OpenGameWindow 实际调用测试失败。");
            }
        }
    }

    internal static class WebView2Startup
    {
        /// <summary>
        /// Returns true only when initialize completes and stopped() is still false. It returns
        /// false when stopped() becomes true at any checkpoint or when the user declines the
        /// install offer. A second missing-runtime error, a non-disconnect failure or a second
        /// failure of any kind is rethrown.
        /// </summary>
        internal static async Task<bool> RunAsync(
            Action probeRuntime,
            Func<Task> initialize,
            Action resetBrowser,
            Func<Task<bool>> offerInstall,
            Func<bool> stopped,
            Action<Exception> recordFailure)
        {
            // Limits the install offer to one; a runtime still missing after installation
            // rethrows.
            var installOffered = false;
            // Limits initialize to one retry, and only after a disconnect-type failure.
            var retried = false;
            while (!stopped())
            {
                try
                {
                    // Only WebView2RuntimeNotFoundException is handled here; any other exception
                    // from the probe propagates to the caller.
                    probeRuntime();
                }
                catch (WebView2RuntimeNotFoundException exception)
                {
                    recordFailure(exception);
                    if (installOffered)
                        throw;
                    installOffered = true;
                    if (stopped())
                        return false;
                    if (!await offerInstall())
                        return false;
                    // After an accepted install, loops back to probe the runtime again before
                    // initializing.
                    continue;
                }

                if (stopped())
                    return false;

                try
                {
                    await initialize();
                    return !stopped();
                }
                catch (Exception exception)
                {
                    // Each failure is recorded before the retry decision, so even a failure that
                    // is retried appears in the record.
                    recordFailure(exception);
                    await Task.Yield();
                    if (stopped())
                        return false;

                    // 浏览器环境会留下未完成初始化的控件，必须重置后再重试。
                    resetBrowser();
                    // resetBrowser has already run, so a rethrow leaves a reset control. Example:
                    // the first failure carries 0x80010108, so retried becomes true and the loop
                    // continues after 350 ms; the next failure of any kind rethrows.
                    if (retried || !IsDisconnected(exception))
                        throw;
                    retried = true;
                    await Task.Delay(350);
                }
            }
            return false;
        }

        /// <summary>
        /// Walks the exception and every InnerException, so a wrapped RPC error still counts as a
        /// disconnect.
        /// </summary>
        private static bool IsDisconnected(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                // HResult is a signed int; the unchecked cast lets negative values compare with
                // the unsigned hex literals.
                var hresult = unchecked((uint)current.HResult);
                if (hresult == 0x80010108 || // RPC_E_DISCONNECTED
                    hresult == 0x80010007 || // RPC_E_SERVER_DIED
                    hresult == 0x800706BA)   // RPC_S_SERVER_UNAVAILABLE
                    return true;
            }
            return false;
        }
    }

    internal sealed class LegacyPopupNavigationEventArgs : EventArgs
    {
        internal LegacyPopupNavigationEventArgs(Uri url, Uri sourceUrl)
        {
            Url = url;
            SourceUrl = sourceUrl;
        }

        internal Uri Url { get; private set; }
        internal Uri SourceUrl { get; private set; }
    }

    /// <summary>
    /// 拦截旧版网页里的 window.open，避免在 Windows Forms 子窗体里创建新窗口。
    /// </summary>
    internal sealed class LegacyPopupWebBrowser : WebBrowser
    {
        /// <summary>
        /// Kept so that DetachSink can disconnect the extra event connection.
        /// </summary>
        private AxHost.ConnectionPointCookie popupConnection;
        private PopupEventSink popupEventSink;

        internal event EventHandler<LegacyPopupNavigationEventArgs> PopupNavigationRequested;

        /// <summary>
        /// Adds a second connection point on the same ActiveX instance after the base sink, so
        /// NewWindow3 reaches PopupEventSink.
        /// </summary>
        protected override void CreateSink()
        {
            base.CreateSink();
            popupEventSink = new PopupEventSink(this);
            popupConnection = new AxHost.ConnectionPointCookie(
                ActiveXInstance,
                popupEventSink,
                typeof(DWebBrowserEvents2));
        }

        /// <summary>
        /// Disconnects the extra sink before the base detach. The null check lets repeated detaches
        /// pass harmlessly.
        /// </summary>
        protected override void DetachSink()
        {
            if (popupConnection != null)
            {
                popupConnection.Disconnect();
                popupConnection = null;
            }
            popupEventSink = null;
            base.DetachSink();
        }

        /// <summary>
        /// Its result becomes NewWindow3's cancel flag, so an unresolvable URL or a missing
        /// subscriber lets IE handle the popup natively.
        /// </summary>
        private bool HandleNewWindow(string url, string contextUrl)
        {
            Uri target;
            Uri source;
            if (!TryResolveHttpUri(url, contextUrl, Url, out target, out source))
                return false;
            // Reading the event into a local keeps the null check and the call on the same
            // delegate.
            var handler = PopupNavigationRequested;
            if (handler == null)
                return false;
            handler(this, new LegacyPopupNavigationEventArgs(target, source));
            return true;
        }

        private static bool TryResolveHttpUri(
            string url, string contextUrl, Uri currentUrl, out Uri target, out Uri source)
        {
            target = null;
            // IE 的 NewWindow3 URL 可能是相对地址；优先使用 contextUrl，失败时退回当前页 URL。
            source = FirstHttpUri(contextUrl, currentUrl);
            if (string.IsNullOrWhiteSpace(url))
                return false;

            Uri absoluteUrl;
            if (Uri.TryCreate(url, UriKind.Absolute, out absoluteUrl))
            {
                if (IsHttpUri(absoluteUrl))
                {
                    target = absoluteUrl;
                    return true;
                }

                // about: 地址只保留路径、查询和片段，再按来源页解析。
                if (!string.Equals(absoluteUrl.Scheme, "about", StringComparison.OrdinalIgnoreCase))
                    return false;
                url = absoluteUrl.PathAndQuery + absoluteUrl.Fragment;
            }
            // A relative or about: URL needs an http(s) source, and the combined result must
            // itself still be http or https.
            return source != null && Uri.TryCreate(source, url, out target) && IsHttpUri(target);
        }

        /// <summary>
        /// Returns the context URL if it is absolute http(s), otherwise the current page URL if
        /// that is http(s), otherwise null.
        /// </summary>
        private static Uri FirstHttpUri(string contextUrl, Uri currentUrl)
        {
            Uri contextUri;
            if (Uri.TryCreate(contextUrl, UriKind.Absolute, out contextUri) && IsHttpUri(contextUri))
                return contextUri;
            if (!IsHttpUri(currentUrl))
                return null;
            return currentUrl;
        }

        /// <summary>
        /// Uri.Scheme is normalized to lowercase, so ordinal equality matches HTTP or Https written
        /// in any case.
        /// </summary>
        internal static bool IsHttpUri(Uri uri)
        {
            return uri != null &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The first two checks pass a null current URL, so the context URL alone must produce the
        /// result for both http and https. The last check drives a real window.open through
        /// NewWindow3.
        /// </summary>
        internal static void RunIntegrationSelfTest()
        {
            Uri target, source;
            if (!TryResolveHttpUri("/pay.php", "http://example.invalid/game.php", null, out target, out source) ||
                target.AbsoluteUri != "http://example.invalid/pay.php" ||
                source.AbsoluteUri != "http://example.invalid/game.php")
            {
                throw new InvalidOperationException("兼容浏览器 HTTP 相对弹窗地址解析测试失败。");
            }
            if (!TryResolveHttpUri("/pay.php", "https://example.invalid/game.php", null, out target, out source) ||
                target.AbsoluteUri != "https://example.invalid/pay.php")
            {
                throw new InvalidOperationException("兼容浏览器 HTTPS 相对弹窗地址解析测试失败。");
            }

            String openedUrl = null;
            using (var browser = new LegacyPopupWebBrowser())
            {
                browser.ScriptErrorsSuppressed = true;
                browser.PopupNavigationRequested += (sender, e) =>
                {
                    openedUrl = e.Url.AbsoluteUri;
                };
                browser.DocumentText =
                    "<html><head><script>function openRecharge(){" +
                    "window.open('http://example.invalid/pay.php','monthCardRecharge');" +
                    "}</script></head><body></body></html>";

                var deadline = DateTime.UtcNow.AddSeconds(3);
                while (browser.Document == null ||
                       browser.ReadyState != WebBrowserReadyState.Complete)
                {
                    if (DateTime.UtcNow >= deadline)
                        break;
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                if (browser.Document == null)
                    throw new InvalidOperationException("兼容浏览器弹窗测试页加载失败。");

                browser.Document.InvokeScript("openRecharge");
                // Shares the deadline with the load loop, so loading and the popup together get 3
                // seconds.
                while (openedUrl == null && DateTime.UtcNow < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            if (openedUrl != "http://example.invalid/pay.php")
            {
                throw new InvalidOperationException("兼容浏览器外部链接弹窗接管测试失败。");
            }
        }

        [ComVisible(true)]
        private sealed class PopupEventSink : DWebBrowserEvents2
        {
            private readonly LegacyPopupWebBrowser owner;

            internal PopupEventSink(LegacyPopupWebBrowser owner)
            {
                this.owner = owner;
            }

            public void NewWindow3(
                ref object ppDisp,
                ref bool cancel,
                uint flags,
                string contextUrl,
                string url)
            {
                // Setting cancel to true stops IE from creating its own window; ppDisp is left
                // untouched.
                cancel = owner.HandleNewWindow(url, contextUrl);
            }
        }
    }

    /// <summary>
    /// 充值浏览器窗口。窗口标题跟随页面 document.title 更新。
    /// </summary>
    internal sealed class RechargeBrowserForm : Form
    {
        private readonly WebBrowser browser;

        /// <summary>
        /// Throws for a non-http(s) start address. Navigation waits for Shown, so the first page
        /// loads once the form is displayed.
        /// </summary>
        internal RechargeBrowserForm(Uri initialUrl)
        {
            if (!IsHttpUri(initialUrl))
                throw new ArgumentException("充值页面地址必须是 HTTP 或 HTTPS 地址。", nameof(initialUrl));

            Text = "充值中心";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 720);
            MinimumSize = new Size(800, 560);

            browser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true,
                AllowWebBrowserDrop = false,
                IsWebBrowserContextMenuEnabled = true,
                WebBrowserShortcutsEnabled = true
            };
            browser.Navigating += BrowserOnNavigating;
            // Blank titles are ignored, so the default caption stays until the page supplies a
            // title.
            browser.DocumentTitleChanged += (_, __) =>
            {
                if (!String.IsNullOrWhiteSpace(browser.DocumentTitle))
                    Text = browser.DocumentTitle;
            };
            Controls.Add(browser);
            Shown += (_, __) => Navigate(initialUrl);
        }

        /// <summary>
        /// Unlike the constructor, silently ignores null or non-http(s) targets.
        /// </summary>
        internal void Navigate(Uri target)
        {
            if (!IsHttpUri(target))
                return;
            browser.Navigate(target);
        }

        /// <summary>
        /// Cancels every non-http(s) navigation, including links clicked inside the page.
        /// </summary>
        private void BrowserOnNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (!IsHttpUri(e.Url)) e.Cancel = true;
        }

        private static bool IsHttpUri(Uri uri)
        {
            return uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
