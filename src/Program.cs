/*
 * Reads command-line switches, then either relaunches the program with administrator rights and
 * exits, or opens the main window. Startup and failures go to the log.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace WslManager
{
    internal static class Program
    {
        /// <summary>
        /// Stays -1 unless "--create" or "-c" is given, which sets it to 2.
        /// </summary>
        public static int StartPage = -1;
        public static bool ViewOnly = false;

        [STAThread]
        static void Main(string[] rawArgs)
        {
            if (rawArgs != null)
            {
                // Switches may come in any order or repeat. Unknown arguments are only logged.
                foreach (string a in rawArgs)
                {
                    if (a == "--create" || a == "-c") { StartPage = 2; }
                    if (a == "--view" || a == "-v") { ViewOnly = true; }
                    WslCommands.Log("main arg=" + a);
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Without admin rights and view-only mode, this process never opens a window. It
            // starts an elevated copy and returns, whether that launch succeeded or failed, for
            // example when the user declines the prompt.
            if (!WslCommands.IsAdmin() && !ViewOnly)
            {
                try
                {
                    var psi = new ProcessStartInfo(Application.ExecutablePath);
                    psi.Verb = "runas";
                    // The "runas" verb takes effect only through shell execute.
                    psi.UseShellExecute = true;
                    // Of the parsed switches, only the create page is passed on to the elevated
                    // copy.
                    if (StartPage == 2) { psi.Arguments = "--create"; }
                    if (ViewOnly) { psi.Arguments = (psi.Arguments + " --view").Trim(); }
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    WslCommands.Log("elevate failed: " + ex.Message);
                    MessageBox.Show("需要管理员权限才能配置端口转发。" + Environment.NewLine + ex.Message, "WSL 管理器");
                }
                return;
            }

            try
            {
                WslCommands.Log("app start");
                // Blocks until the main form closes.
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                WslCommands.Log("fatal: " + ex.ToString());
                MessageBox.Show("启动失败：" + ex.Message + Environment.NewLine + "日志：" + WslCommands.LogPath, "WSL 管理器");
            }
        }
    }
}
