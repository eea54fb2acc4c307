/*
 * Entry point: checks the script bridge's contract, runs the self-tests when the first argument is
 * "--self-test", and otherwise requires the first argument to be an absolute HTTP or HTTPS
 * launcher address before running the main window. Exit code 1 marks a failed self-test or a
 * rejected address.
 */
using System;
using System.Windows.Forms;

namespace TalroLio.ThreeClientLauncher
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // A renamed bridge method must stop the launcher here, not inside a page.
            LegacyScriptBridge.AssertContract();
            if (args.Length > 0 && args[0] == "--self-test")
                return RunSelfTest();

            Uri launcherUrl;
            // A missing argument, a relative one such as "launcher.php", or an absolute non-HTTP
            // address all end here with an error box.
            if (args.Length == 0 ||
                !Uri.TryCreate(args[0], UriKind.Absolute, out launcherUrl) ||
                !LegacyPopupWebBrowser.IsHttpUri(launcherUrl))
            {
                MessageBox.Show(
                    "请在第一个命令行参数中提供启动页的 HTTP 或 HTTPS 地址。",
                    MainForm.LauncherTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(launcherUrl));
            return 0;
        }

        private static int RunSelfTest()
        {
            // Both self-tests run even when the first fails, so each failure is printed.
            var bridgePassed = RunSelfTest("LegacyScriptBridge", LegacyScriptBridge.RunIntegrationSelfTest);
            var popupPassed = RunSelfTest("LegacyPopupWebBrowser", LegacyPopupWebBrowser.RunIntegrationSelfTest);
            if (!bridgePassed || !popupPassed)
                return 1;
            Console.WriteLine("自检通过：LegacyScriptBridge、LegacyPopupWebBrowser。");
            return 0;
        }

        private static bool RunSelfTest(String name, Action selfTest)
        {
            try
            {
                // Any exception counts as failure, and its message is printed under the given
                // name.
                selfTest();
                return true;
            }
            catch (Exception exception)
            {
                Console.WriteLine("自检失败：" + name + "：" + exception.Message);
                return false;
            }
        }
    }
}
