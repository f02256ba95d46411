/*
 * Drives the main window through Ui.Run and checks the distribution grid and its buttons, the
 * online list, install, import and the terminal button. Each test starts with TestEnv.Fresh for an
 * empty state folder and rules file and registers distributions with TestEnv.Register. It then
 * clicks buttons by their text, raises grid cell events and reads grid rows and the status bar
 * text back. Install, import and the online refresh finish later, so those steps poll the status
 * text with WaitFor, and Log reads the progress text they leave on the third tab.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WslManager.Tests
{
    public class DistroTests
    {
        /// <summary>
        /// Returns the text of the first multiline TextBox on tab page index 2, read fresh at each
        /// call so an assertion sees the whole text at that moment.
        /// </summary>
        static string Log(Ui ui) { return ui.Find<TextBox>(t => t.Multiline && ui.Tabs.TabPages[2].Contains(t)).Text; }

        [Fact]
        public void ListShowsStateVersionDefaultAndAddress()
        {
            // Alpha is started before the window opens, so its row should show the running state
            // and the address GetDistroIp reports, while Beta stays stopped.
            TestEnv.Fresh();
            TestEnv.Register("Alpha");
            TestEnv.Register("Beta");
            WslCommands.StartDistro("Alpha");
            string ip = WslCommands.GetDistroIp("Alpha");
            Ui.Run(ui =>
            {
                var g = ui.Grid(0);
                // Columns are name, state, version, default mark and address; a stopped
                // distribution shows "-" in place of an address.
                Assert.Equal(new[] { "Alpha", "运行中", "WSL 2", "是", ip }, Ui.Row(g, 0));
                Assert.Equal(new[] { "Beta", "已停止", "WSL 2", "", "-" }, Ui.Row(g, 1));
            });
        }

        [Fact]
        public void StartStopDefaultAndShutdownButtons()
        {
            TestEnv.Fresh();
            TestEnv.Register("Alpha");
            TestEnv.Register("Beta");
            Ui.Run(ui =>
            {
                var g = ui.Grid(0);
                // Ui.Select only sets CurrentCell, and each button acts on the row holding the
                // current cell.
                Ui.Select(g, 1);
                ui.Click("启动");
                Assert.Equal("运行中", Ui.Row(g, 1)[1]);
                Assert.Equal("Beta 已启动", ui.Status);
                Ui.Select(g, 1);
                ui.Click("设为默认");
                // Setting Beta as default moves the mark, leaving column 3 of Alpha's row empty.
                Assert.Equal(new[] { "", "是" }, new[] { Ui.Row(g, 0)[3], Ui.Row(g, 1)[3] });
                Ui.Select(g, 1);
                ui.Click("停止");
                Assert.Equal("已停止", Ui.Row(g, 1)[1]);
                Ui.Select(g, 0);
                ui.Click("启动");
                // The confirmation is answered No, so the shutdown leaves Alpha running; the next
                // one is answered Yes and stops it.
                ui.Expect("确认", DialogResult.No);
                ui.Click("全部关机");
                Assert.Equal("运行中", Ui.Row(g, 0)[1]);
                ui.Expect("确认", DialogResult.Yes);
                ui.Click("全部关机");
                Assert.Equal("已停止", Ui.Row(g, 0)[1]);
                Assert.Equal("所有发行版已关闭", ui.Status);
            });
        }

        [Fact]
        public void NewDistributionButtonAndAddressCopy()
        {
            TestEnv.Fresh();
            TestEnv.Register("Alpha");
            WslCommands.StartDistro("Alpha");
            Ui.Run(ui =>
            {
                var g = ui.Grid(0);
                // Column 4 of row 0 holds Alpha's address, and a click on it reports the copied
                // value in the status bar.
                ui.CellEvent(g, "OnCellClick", 4, 0);
                Assert.Equal("已复制到剪贴板：" + WslCommands.GetDistroIp("Alpha"), ui.Status);
                // The new-distribution button only switches to tab index 2; any modal would be
                // recorded as unexpected and fail the run.
                ui.Click("新建发行版");
                Assert.Equal(2, ui.Tabs.SelectedIndex);
            });
        }

        [Fact]
        public void OnlineListFillsNamesOrKeepsThemWithoutAStore()
        {
            string state = TestEnv.Fresh();
            Ui.Run(ui =>
            {
                // The combo box is found by its initial text, and its item count is kept to show
                // that a failed refresh leaves the items as they were.
                var cb = ui.Find<ComboBox>(c => c.Text == "Debian");
                int before = cb.Items.Count;
                ui.Click("刷新在线列表");
                // The state folder has no "online" folder yet, so the refresh ends in the failure
                // status.
                ui.WaitFor(() => ui.Status.StartsWith("未能获取"), "the failed online list");
                Assert.Equal(before, cb.Items.Count);
                // Files in the online folder become names without their archive extension:
                // Tiny-1.0.tar.gz gives Tiny-1.0 and the empty Other.tar gives Other.
                Directory.CreateDirectory(Path.Combine(state, "online"));
                File.Copy(TestEnv.RootfsTarGz, Path.Combine(state, "online", "Tiny-1.0.tar.gz"));
                File.WriteAllText(Path.Combine(state, "online", "Other.tar"), "");
                ui.Click("刷新在线列表");
                ui.WaitFor(() => ui.Status.StartsWith("在线列表已更新"), "the online list");
                // Items are sorted here because their order is not asserted; the text "Debian" is
                // kept after the items change.
                Assert.Equal(new[] { "Other", "Tiny-1.0" }, cb.Items.Cast<string>().OrderBy(s => s));
                Assert.Equal("Debian", cb.Text);
            });
        }

        [Fact]
        public void InstallRegistersCreatesUserAndSetsDefault()
        {
            string state = TestEnv.Fresh();
            TestEnv.Register("Other");
            Directory.CreateDirectory(Path.Combine(state, "online"));
            File.Copy(TestEnv.RootfsTarGz, Path.Combine(state, "online", "Tiny.tar.gz"));
            Ui.Run(ui =>
            {
                // In the group titled from "方式一", the combo box takes the online name, the second
                // text box the password and the first check box is checked; the other text boxes
                // keep their values.
                var gb = ui.Find<GroupBox>(b => b.Text.StartsWith("方式一"));
                var boxes = gb.Controls.OfType<TextBox>().ToArray();
                gb.Controls.OfType<ComboBox>().First().Text = "Tiny";
                boxes[1].Text = "pw1";
                gb.Controls.OfType<CheckBox>().First().Checked = true;
                ui.Click("开始安装");
                ui.WaitFor(() => ui.Status == "操作完成", "the install");
                Assert.Contains("CREATED", Log(ui));
                Assert.Contains("重启后登录用户：devuser", Log(ui));
                // The user named in the log is written as the default login in wsl.conf inside the
                // new distribution's rootfs under the state's distros folder.
                Assert.Contains("default=devuser", File.ReadAllText(Path.Combine(state, "distros", "Tiny", "rootfs", "etc", "wsl.conf")));
                var row = Ui.Row(ui.Grid(0), 1);
                Assert.Equal(new[] { "Tiny", "是" }, new[] { row[0], row[3] });
                // A name with no archive in the online folder fails, and the log names it.
                gb.Controls.OfType<ComboBox>().First().Text = "Missing";
                ui.Click("开始安装");
                ui.WaitFor(() => ui.Status == "操作失败，详见日志", "the failed install");
                Assert.Contains("安装失败：未检测到 Missing", Log(ui));
            });
        }

        [Fact]
        public void ImportUnpacksGzipImportsAndCreatesUser()
        {
            string state = TestEnv.Fresh();
            // Three sources: a valid rootfs.tar.gz, an empty rootfs.tar.xz, and broken.tgz whose
            // first half is the real gzip data and second half bytes from a seeded Random, so
            // unpacking starts and then fails.
            string img = Path.Combine(state, "img");
            Directory.CreateDirectory(img);
            File.Copy(TestEnv.RootfsTarGz, Path.Combine(img, "rootfs.tar.gz"));
            File.WriteAllText(Path.Combine(img, "rootfs.tar.xz"), "");
            var gz = File.ReadAllBytes(TestEnv.RootfsTarGz);
            var junk = new byte[gz.Length / 2];
            new Random(1).NextBytes(junk);
            File.WriteAllBytes(Path.Combine(img, "broken.tgz"), gz.Take(gz.Length / 2).Concat(junk).ToArray());
            Ui.Run(ui =>
            {
                var boxes = ui.Find<GroupBox>(b => b.Text.StartsWith("方式二")).Controls.OfType<TextBox>().ToArray();
                // Box 0 is the source file, 1 the name, 2 the target folder and 4 the password;
                // box 3 is left as it is.
                boxes[0].Text = Path.Combine(img, "rootfs.tar.xz");
                boxes[1].Text = "Imported";
                boxes[2].Text = Path.Combine(state, "disk");
                boxes[4].Text = "pw1";
                // The .xz source draws a "提示" message box answered OK, and nothing is imported.
                ui.Expect("提示", DialogResult.OK);
                ui.Click("开始导入");
                Assert.Empty(WslCommands.GetDistros());
                boxes[0].Text = Path.Combine(img, "broken.tgz");
                ui.Click("开始导入");
                ui.WaitFor(() => ui.Status == "操作失败，详见日志", "the failed unpacking");
                // A failed unpack leaves no partial broken.tar beside the source.
                Assert.False(File.Exists(Path.Combine(img, "broken.tar")));
                boxes[0].Text = Path.Combine(img, "rootfs.tar.gz");
                ui.Click("开始导入");
                ui.WaitFor(() => ui.Status == "操作完成", "the import");
                // The .tar.gz is unpacked to rootfs.tar beside it, and that file is gone after the
                // import; the files land under the chosen folder's rootfs.
                Assert.Contains("解压完成：" + Path.Combine(img, "rootfs.tar"), Log(ui));
                Assert.False(File.Exists(Path.Combine(img, "rootfs.tar")));
                Assert.True(File.Exists(Path.Combine(state, "disk", "rootfs", "bin", "busybox")));
                Assert.Contains("CREATED", Log(ui));
                Assert.Contains("重启后登录用户：devuser", Log(ui));
                Assert.Equal("Imported", Ui.Row(ui.Grid(0), 0)[0]);
            });
        }

        [Fact]
        public void TerminalRunsTheDistribution()
        {
            TestEnv.Fresh();
            // Environment.TickCount makes the name unique, so the pkill pattern in finally,
            // anchored with $ at the name's end, matches only this test's xterm.
            TestEnv.Register("Term-" + Environment.TickCount);
            string name = WslCommands.GetDistros()[0].Name;
            // The finally block runs even when the wait times out, and "|| true" keeps Sh's
            // exit-code check from failing when no process matches.
            try
            {
                Ui.Run(ui =>
                {
                    Ui.Select(ui.Grid(0), 0);
                    ui.Click("打开终端");
                    // The terminal runs wsl.exe for the distribution, so the test waits until it
                    // is reported as Running.
                    ui.WaitFor(() => WslCommands.GetDistros()[0].State == "Running", "the terminal's distribution");
                });
            }
            finally { TestEnv.Sh("pkill -f 'xterm -e wsl.exe -d " + name + "$' || true"); }
        }
    }
}
