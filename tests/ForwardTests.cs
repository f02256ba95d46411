/*
 * Checks the port-forward page: rules saved through WslCommands, the proxy table from
 * PortProxyText, firewall lines in the state folder's firewall file, and the grid, label and
 * status text. DevWith gives each test a fresh state with Dev registered and the given rule lines
 * saved. Proxies and Firewall turn system state into comparable values, and Ports builds the
 * answer that Ui runs when the add or edit dialog opens. A rule line reads listen port, target
 * port, distribution and enabled flag, as in "8080|80|Dev|1".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WslManager.Tests
{
    public class ForwardTests
    {
        /// <summary>A fresh state with the distribution Dev registered and these rule lines saved.</summary>
        static void DevWith(params string[] rules)
        {
            TestEnv.Fresh();
            TestEnv.Register("Dev");
            WslCommands.SaveRules(rules.Select(ForwardRule.Parse).ToList());
        }

        /// <summary>The listen port and connect address of each proxy in netsh's table, sorted.</summary>
        static string[] Proxies()
        {
            return WslCommands.PortProxyText().Split('\n').Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length == 4 && f[0] == "0.0.0.0").Select(f => f[1] + "->" + f[2] + ":" + f[3]).OrderBy(x => x).ToArray();
        }

        static bool Firewall(int port)
        {
            // A missing firewall file reads as empty, so the check is then false.
            return TestEnv.StateFile("firewall").Contains("name=WSL-Forward-" + port + " dir=in action=allow protocol=TCP localport=" + port);
        }

        /// <summary>Answers the forward dialog with the given ports and OK.</summary>
        static Action<Form> Ports(string listen, string target)
        {
            return f =>
            {
                // The first text box takes the listen port and the second the target port before
                // 确定 is clicked.
                var boxes = f.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = listen;
                boxes[1].Text = target;
                f.Controls.OfType<Button>().First(b => b.Text == "确定").PerformClick();
            };
        }

        [Fact]
        public void SyncAppliesEnabledRulesAndSkipsTheRest()
        {
            // An enabled rule for Dev, a disabled one, and an enabled one for Ghost, which is
            // never registered.
            DevWith("8080|80|Dev|1", "8081|81|Dev|0", "8082|82|Ghost|1");
            // A proxy already on the disabled rule's port, with another address, must come through
            // the sync unchanged.
            WslCommands.AddProxy(8081, "127.9.9.9", 81);
            Ui.Run(ui =>
            {
                string ip = WslCommands.GetDistroIp("Dev");
                ui.Click("立即同步");
                Assert.Equal("已建立：8080->" + ip + ":80；跳过：8081(停用)，8082(Ghost未运行)", ui.Status);
                Assert.Equal(new[] { "8080->" + ip + ":80", "8081->127.9.9.9:81" }, Proxies());
                Assert.True(Firewall(8080));
                // A skipped rule gets no firewall entry.
                Assert.False(Firewall(8082));
                // With the rules file emptied, a sync only reports that nothing is configured.
                WslCommands.SaveRules(new List<ForwardRule>());
                ui.Click("立即同步");
                Assert.Equal("没有配置任何转发", ui.Status);
            });
        }

        [Fact]
        public void AddSavesAndAppliesAndRefusesTakenOrBadPorts()
        {
            DevWith();
            Ui.Run(ui =>
            {
                // Answers are consumed in order by title: the dialog gets ports, and a modal with
                // an empty title is the refusal message, answered OK.
                ui.Expect("添加端口转发", Ports("8080", "80"));
                ui.Click("添加转发");
                string ip = WslCommands.GetDistroIp("Dev");
                Assert.Equal(new[] { "8080|80|Dev|1" }, WslCommands.LoadRules().Select(r => r.ToString()));
                Assert.Equal(new[] { "8080->" + ip + ":80" }, Proxies());
                Assert.True(Firewall(8080));
                // 8080 is already taken by the saved rule, so this add is refused.
                ui.Expect("添加端口转发", Ports("8080", "90"));
                ui.Expect("", DialogResult.OK);
                ui.Click("添加转发");
                // 70000 is above 65535, the highest TCP port, and is refused too.
                ui.Expect("添加端口转发", Ports("70000", "90"));
                ui.Expect("", DialogResult.OK);
                ui.Click("添加转发");
                Assert.Equal(new[] { "8080|80|Dev|1" }, WslCommands.LoadRules().Select(r => r.ToString()));
            });
        }

        [Fact]
        public void EditMovesTheProxyAndRefusesAnotherRulesPort()
        {
            DevWith("8080|80|Dev|1", "8081|81|Dev|1");
            // Syncing before the window opens puts both proxies and firewall entries in place for
            // the edit to move.
            WslCommands.SyncAll();
            Ui.Run(ui =>
            {
                string ip = WslCommands.GetDistroIp("Dev");
                var g = ui.Grid(1);
                Ui.Select(g, 0);
                ui.Expect("修改端口转发", Ports("9090", "90"));
                // A double-click on column 1 of row 0 opens the edit dialog for that rule.
                ui.CellEvent(g, "OnCellDoubleClick", 1, 0);
                Assert.Equal(new[] { "9090|90|Dev|1", "8081|81|Dev|1" }, WslCommands.LoadRules().Select(r => r.ToString()));
                Assert.Equal(new[] { "8081->" + ip + ":81", "9090->" + ip + ":90" }, Proxies());
                // The edit removes the old port's firewall entry and adds one for the new port.
                Assert.False(Firewall(8080));
                Assert.True(Firewall(9090));
                Ui.Select(g, 0);
                // Moving the rule to 8081, which the other rule holds, is refused and leaves both
                // rules as they were.
                ui.Expect("修改端口转发", Ports("8081", "90"));
                ui.Expect("", DialogResult.OK);
                ui.Click("修改");
                Assert.Equal(new[] { "9090|90|Dev|1", "8081|81|Dev|1" }, WslCommands.LoadRules().Select(r => r.ToString()));
            });
        }

        [Fact]
        public void DeleteRemovesRuleProxyAndFirewall()
        {
            DevWith("8080|80|Dev|1");
            WslCommands.SyncAll();
            Ui.Run(ui =>
            {
                Ui.Select(ui.Grid(1), 0);
                ui.Click("删除选中");
                Assert.Empty(WslCommands.LoadRules());
                Assert.Empty(Proxies());
                Assert.False(Firewall(8080));
                Assert.Equal("已删除转发 8080", ui.Status);
            });
        }

        [Fact]
        public void GridHeaderAndProxyTextShowTheState()
        {
            DevWith("8080|80|Dev|1", "8081|81|Dev|0");
            Ui.Run(ui =>
            {
                // GetHostIp may return null; then the address column is empty, the label shows 未获取
                // and the copy check is skipped.
                string host = WslCommands.GetHostIp();
                string addr = host == null ? "" : host + ":8080";
                ui.Click("刷新");
                var g = ui.Grid(1);
                Assert.Equal(new[] { "8080", "80", "Dev", "启用", addr }, Ui.Row(g, 0));
                // A disabled rule shows no address.
                Assert.Equal(new[] { "8081", "81", "Dev", "停用", "" }, Ui.Row(g, 1));
                Assert.Equal("本机局域网 IP：" + (host ?? "未获取"), ui.Find<Label>(l => l.Text.StartsWith("本机局域网")).Text);
                Assert.Equal(WslCommands.PortProxyText(), ui.Find<TextBox>(t => t.Multiline && ui.Tabs.TabPages[1].Contains(t)).Text);
                // Only the enabled rule has a proxy after the window starts.
                Assert.Single(Proxies());
                if (host == null) return;
                ui.CellEvent(g, "OnCellClick", 4, 0);
                Assert.Equal("已复制到剪贴板：" + addr, ui.Status);
            });
        }

        [Fact]
        public void AutoFollowRebuildsAfterTheAddressChanges()
        {
            DevWith("8080|80|Dev|1");
            Ui.Run(ui =>
            {
                string old = WslCommands.GetDistroIp("Dev");
                // TimerTick is private, so reflection runs one timer pass at once rather than
                // waiting for the timer.
                var tick = typeof(MainForm).GetMethod("TimerTick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // Shutting down and restarting Dev gives it a new address, which the test asserts
                // before going on.
                WslCommands.ShutdownAll();
                WslCommands.StartDistro("Dev");
                string now = WslCommands.GetDistroIp("Dev");
                Assert.NotEqual(old, now);
                var auto = ui.Find<CheckBox>(c => c.Text.StartsWith("自动跟随"));
                auto.Checked = false;
                // With auto-follow unchecked, a tick leaves the proxy on the old address.
                tick.Invoke(ui.Form, new object[] { null, EventArgs.Empty });
                Assert.Equal(new[] { "8080->" + old + ":80" }, Proxies());
                auto.Checked = true;
                tick.Invoke(ui.Form, new object[] { null, EventArgs.Empty });
                Assert.Equal(new[] { "8080->" + now + ":80" }, Proxies());
                Assert.Equal("IP 变化，已自动重建：已建立：8080->" + now + ":80", ui.Status);
            });
        }

        [Fact]
        public void StartupAppliesEnabledRules()
        {
            DevWith("8080|80|Dev|1");
            // Enabled rules are applied when the window starts, before any click.
            Ui.Run(ui =>
            {
                string ip = WslCommands.GetDistroIp("Dev");
                Assert.Equal(new[] { "8080->" + ip + ":80" }, Proxies());
                Assert.Equal("启动时已应用规则 已建立：8080->" + ip + ":80", ui.Status);
            });
        }
    }
}
