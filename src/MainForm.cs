/*
 * Runs the WSL management window: a distribution list with start, stop, default and terminal
 * actions, a port-forward rule editor, and a page that installs or imports a distribution and
 * creates a user in it. All system work goes through WslCommands. The form reads distributions,
 * rules and the host IP from it and calls RefreshAll after every change to rebuild both grids, the
 * header labels and the port-proxy text. Installs and imports run on background tasks and report
 * through LogLine and DoneOp, which hop back to the UI thread with BeginInvoke. A 20-second timer
 * compares WslCommands.Signature with the last stored value and reapplies all rules through
 * SyncAll when it changes; the same sync also runs once at load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WslManager
{
    /// <summary>
    /// Builds every control in code, with no designer file. Fields hold only the controls that
    /// handlers touch after construction.
    /// </summary>
    public class MainForm : Form
    {
        private DataGridView gridDistro;
        private DataGridView gridFwd;
        private TabControl tabs;
        /// <summary>
        /// Log box on the create page. It is written only through LogLine, so background tasks
        /// never touch it directly.
        /// </summary>
        private TextBox txtCreateLog;
        /// <summary>
        /// btnInstall and btnImport are always disabled together when an operation starts and
        /// re-enabled together in DoneOp, so this form runs only one install or import at a time.
        /// </summary>
        private Button btnInstall;
        private Button btnImport;
        /// <summary>
        /// Read-only view of WslCommands.PortProxyText, replaced on every RefreshAll.
        /// </summary>
        private TextBox txtProxy;
        private ToolStripStatusLabel statusLabel;
        private Label lblAdmin;
        private Label lblHost;
        /// <summary>
        /// Gates TimerTick; when unchecked the timer still fires but does nothing.
        /// </summary>
        private CheckBox chkAuto;
        /// <summary>
        /// Windows Forms timer, so Tick runs on the UI thread and may update controls directly.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Last value seen from WslCommands.Signature. TimerTick rebuilds forwards only when the
        /// current value differs from this.
        /// </summary>
        private string lastSig = "";

        public MainForm()
        {
            Text = "WSL 管理器";
            Size = new Size(1040, 760);
            MinimumSize = new Size(900, 680);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9.0f);
            BackColor = Color.WhiteSmoke;

            // Three rows: a fixed 54 px header for the admin and host labels, the tab area taking
            // the rest, and a fixed 26 px status strip.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            Controls.Add(root);

            var header = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 4) };
            root.Controls.Add(header, 0, 0);

            lblAdmin = new Label { AutoSize = true, Location = new Point(12, 6), Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Bold) };
            header.Controls.Add(lblAdmin);
            lblHost = new Label { AutoSize = true, Location = new Point(12, 28) };
            header.Controls.Add(lblHost);

            tabs = new TabControl { Dock = DockStyle.Fill };
            root.Controls.Add(tabs, 0, 1);
            tabs.TabPages.Add(BuildDistroPage());
            tabs.TabPages.Add(BuildForwardPage());
            tabs.TabPages.Add(BuildCreatePage());

            var status = new StatusStrip();
            statusLabel = new ToolStripStatusLabel("就绪");
            status.Items.Add(statusLabel);
            root.Controls.Add(status, 0, 2);

            timer = new Timer();
            // 20000 ms is the 20-second check interval promised by the auto-follow checkbox text.
            timer.Interval = 20000;
            timer.Tick += TimerTick;
            timer.Start();

            // The Load handler runs once the handle exists, so grids can bind and message boxes
            // can show.
            Load += (s, e) =>
            {
                // Program.StartPage picks the initial tab only when it indexes one of the three
                // pages; a value such as -1 or 5 leaves the first tab selected.
                if (Program.StartPage >= 0 && Program.StartPage < tabs.TabPages.Count)
                {
                    tabs.SelectedIndex = Program.StartPage;
                }
                RefreshAll();
                // Storing the signature here means the first timer tick rebuilds only if something
                // changed after load.
                lastSig = WslCommands.Signature();
                // 启动时自动应用一次规则
                if (WslCommands.IsAdmin())
                {
                    // Startup sync is skipped unless at least one stored rule is enabled, so a
                    // machine with no active forwards runs no sync.
                    bool any = false;
                    foreach (var r in WslCommands.LoadRules()) { if (r.Enabled) { any = true; break; } }
                    if (any)
                    {
                        string result = WslCommands.SyncAll();
                        RefreshAll();
                        SetStatus("启动时已应用规则 " + result);
                    }
                }
            };
            // Stops the timer so no tick fires against controls that are being torn down.
            FormClosing += (s, e) => timer.Stop();
        }

        // ---------------- 页面 1：发行版管理 ----------------
        private TabPage BuildDistroPage()
        {
            var page = new TabPage("WSL 发行版") { BackColor = Color.White };
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            page.Controls.Add(grid);

            gridDistro = NewGrid();
            grid.Controls.Add(gridDistro, 0, 0);
            // Column 4 is the "当前 IP" column, fifth in the order RefreshDistroGrid adds columns.
            // e.RowIndex is -1 for header clicks, and "-" is the placeholder that
            // RefreshDistroGrid writes when there is no address.
            gridDistro.CellClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // 点击“当前 IP”列（索引 4）时复制内容
                if (e.RowIndex < 0 || e.ColumnIndex != 4) return;
                object val = gridDistro.Rows[e.RowIndex].Cells[4].Value;
                if (val == null) return;
                string txt = val.ToString();
                if (txt.Trim().Length == 0 || txt == "-") return;
                CopyText(txt);
            };

            var btnBar = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 8, 6) };
            grid.Controls.Add(btnBar, 0, 1);

            btnBar.Controls.Add(NewButton("刷新", delegate { RefreshAll(); SetStatus("已刷新"); }));
            btnBar.Controls.Add(NewButton("启动", delegate
            {
                // SelectedDistro has already shown a message when it returns null, so each action
                // just returns.
                var name = SelectedDistro(); if (name == null) return;
                SetStatus("正在启动 " + name + " ...");
                WslCommands.StartDistro(name);
                // Blocks the UI thread for 800 ms so the state read by RefreshAll has time to
                // change after the start request.
                System.Threading.Thread.Sleep(800);
                RefreshAll();
                SetStatus(name + " 已启动");
            }));
            btnBar.Controls.Add(NewButton("停止", delegate
            {
                var name = SelectedDistro(); if (name == null) return;
                WslCommands.StopDistro(name);
                System.Threading.Thread.Sleep(500);
                RefreshAll();
                SetStatus(name + " 已停止");
            }));
            btnBar.Controls.Add(NewButton("设为默认", delegate
            {
                var name = SelectedDistro(); if (name == null) return;
                WslCommands.SetDefault(name);
                RefreshAll();
                SetStatus("默认发行版：" + name);
            }));
            btnBar.Controls.Add(NewButton("打开终端", delegate
            {
                var name = SelectedDistro(); if (name == null) return;
                // The empty quoted argument to start is the window title, so wsl.exe opens in its
                // own console; the name is appended unquoted.
                try { Process.Start("cmd.exe", "/c start \"\" wsl.exe -d " + name); }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            }));
            btnBar.Controls.Add(NewButton("全部关机", delegate
            {
                // Only a Yes answer continues, because ShutdownAll stops every distribution, not
                // only the selected one.
                if (MessageBox.Show("将关闭所有 WSL 发行版，继续？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                WslCommands.ShutdownAll();
                System.Threading.Thread.Sleep(800);
                RefreshAll();
                SetStatus("所有发行版已关闭");
            }));
            // Index 2 is the create page, the third page added in the constructor.
            btnBar.Controls.Add(NewButton("新建发行版", delegate { tabs.SelectedIndex = 2; }));
            return page;
        }

        // ---------------- 页面 2：端口转发 ----------------
        private TabPage BuildForwardPage()
        {
            var page = new TabPage("端口转发") { BackColor = Color.White };
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            // A fixed 260 px rule grid on top, the proxy text filling the middle, and a 76 px
            // bottom area for buttons and the checkbox.
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 260));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            page.Controls.Add(main);

            gridFwd = NewGrid();
            main.Controls.Add(gridFwd, 0, 0);
            // Column 4 is "局域网访问地址". RefreshForwardGrid leaves it empty for disabled rules or an
            // unknown host IP, and an empty cell is not copied.
            gridFwd.CellClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // 点击“局域网访问地址”列（索引 4）时复制内容
                if (e.RowIndex < 0 || e.ColumnIndex != 4) return;
                object val = gridFwd.Rows[e.RowIndex].Cells[4].Value;
                if (val == null) return;
                string txt = val.ToString();
                if (txt.Trim().Length == 0) return;
                CopyText(txt);
            };
            // EditForward reads gridFwd.CurrentRow, which the click before the double-click has
            // already moved to this row under full-row selection.
            gridFwd.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // 双击任意一行即进入编辑
                if (e.RowIndex < 0) return;
                EditForward();
            };

            txtProxy = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill, Font = new Font("Consolas", 9.0f),
                BackColor = Color.WhiteSmoke, WordWrap = false
            };
            main.Controls.Add(txtProxy, 0, 1);

            var bottom = new Panel { Dock = DockStyle.Fill };
            main.Controls.Add(bottom, 0, 2);

            var btnBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 6, 8, 4) };
            bottom.Controls.Add(btnBar);

            btnBar.Controls.Add(NewButton("添加转发", delegate { AddForward(); }));
            btnBar.Controls.Add(NewButton("修改", delegate { EditForward(); }));
            btnBar.Controls.Add(NewButton("删除选中", delegate { DeleteForward(); }));
            // Syncs first and shows its result text, then RefreshAll so the grid and proxy text
            // show the rebuilt state.
            btnBar.Controls.Add(NewButton("立即同步", delegate { SetStatus(WslCommands.SyncAll()); RefreshAll(); }));

            // Checked by default, so auto-follow is active unless the user turns it off.
            chkAuto = new CheckBox
            {
                Text = "自动跟随 WSL IP 变化（每 20 秒检测，变了自动重建）",
                AutoSize = true,
                Checked = true,
                Location = new Point(10, 46)
            };
            bottom.Controls.Add(chkAuto);
            var lbl = new Label { Text = "单击「局域网访问地址」可复制，双击行或点「修改」可编辑", Location = new Point(430, 48), AutoSize = true, ForeColor = Color.DimGray };
            bottom.Controls.Add(lbl);

            return page;
        }

        // ---------------- 页面 3：新建发行版 ----------------
        private TabPage BuildCreatePage()
        {
            var page = new TabPage("新建发行版") { BackColor = Color.White };
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            // Fixed heights for the two input groups (196 and 200 px); the log takes the remaining
            // height.
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 196));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(main);

            // 区域一：从微软源安装
            var gbOnline = new GroupBox { Text = "方式一：从微软官方源安装（需要能连通 WSL 分发列表）", Dock = DockStyle.Fill };
            main.Controls.Add(gbOnline, 0, 0);

            AddLabel(gbOnline, "发行版名称：", 14, 26);
            // DropDown style lets the user type a name that is not in the list, which matters when
            // the online list cannot be fetched.
            var cbName = new ComboBox
            {
                Location = new Point(100, 24), Size = new Size(210, 26),
                DropDownStyle = ComboBoxStyle.DropDown, Text = "Debian"
            };
            cbName.Items.AddRange(new object[] {
                "Debian", "Ubuntu", "Ubuntu-24.04", "Ubuntu-22.04",
                "kali-linux", "AlmaLinux-9", "openSUSE-Tumbleweed", "OracleLinux-9"
            });
            gbOnline.Controls.Add(cbName);

            var btnOnline = new Button { Text = "刷新在线列表", Location = new Point(320, 23), Size = new Size(110, 28), FlatStyle = FlatStyle.System };
            // RefreshOnline fills this combo box later from a background task; the click returns
            // at once.
            btnOnline.Click += delegate { RefreshOnline(cbName); };
            gbOnline.Controls.Add(btnOnline);

            AddLabel(gbOnline, "用户名：", 14, 62);
            var tUser1 = new TextBox { Location = new Point(100, 58), Size = new Size(120, 26), Text = "devuser" };
            gbOnline.Controls.Add(tUser1);
            AddLabel(gbOnline, "密码：", 240, 62);
            var tPass1 = new TextBox { Location = new Point(300, 58), Size = new Size(130, 26), UseSystemPasswordChar = true };
            gbOnline.Controls.Add(tPass1);

            var chkDefault1 = new CheckBox { Text = "安装后设为默认发行版", Location = new Point(100, 92), AutoSize = true };
            gbOnline.Controls.Add(chkDefault1);

            btnInstall = new Button { Text = "开始安装", Location = new Point(100, 122), Size = new Size(110, 30), FlatStyle = FlatStyle.System };
            // Name and user are trimmed but the password goes through as typed, so leading or
            // trailing spaces reach StartInstall's validation.
            btnInstall.Click += delegate
            {
                StartInstall(cbName.Text.Trim(), tUser1.Text.Trim(), tPass1.Text, chkDefault1.Checked);
            };
            gbOnline.Controls.Add(btnInstall);
            var lblTip = new Label { Text = "需要下载，可能持续几分钟，过程输出在下方日志里", Location = new Point(224, 129), AutoSize = true, ForeColor = Color.DimGray };
            gbOnline.Controls.Add(lblTip);

            // 区域二：从本地镜像导入
            var gbTar = new GroupBox { Text = "方式二：从本地 rootfs 镜像导入（离线可用，镜像站下载的 tar 包）", Dock = DockStyle.Fill };
            main.Controls.Add(gbTar, 0, 1);

            AddLabel(gbTar, "镜像文件：", 14, 26);
            var tTar = new TextBox { Location = new Point(100, 22), Size = new Size(350, 26) };
            gbTar.Controls.Add(tTar);
            var btnPick = new Button { Text = "浏览...", Location = new Point(458, 21), Size = new Size(80, 28), FlatStyle = FlatStyle.System };
            btnPick.Click += delegate
            {
                using (var dlg = new OpenFileDialog())
                {
                    // .tar.xz files can be picked through the all-files entry, but StartImport
                    // rejects them.
                    dlg.Filter = "rootfs 镜像|*.tar;*.tar.gz;*.tgz|所有文件|*.*";
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        tTar.Text = dlg.FileName;
                    }
                }
            };
            gbTar.Controls.Add(btnPick);

            AddLabel(gbTar, "名称：", 14, 62);
            var tName2 = new TextBox { Location = new Point(62, 58), Size = new Size(110, 26), Text = "Debian-Custom" };
            gbTar.Controls.Add(tName2);
            AddLabel(gbTar, "安装目录：", 186, 62);
            // The default install directory sits under the local application data folder in a WSL
            // subfolder named after the default distribution name.
            var tDir = new TextBox
            {
                Location = new Point(256, 58), Size = new Size(290, 26),
                Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WSL", "Debian-Custom")
            };
            gbTar.Controls.Add(tDir);
            // Any edit of the name overwrites the directory box, so a custom directory typed
            // earlier is lost. An empty name gives a folder named "new".
            tName2.TextChanged += delegate
            {
                string n = tName2.Text.Trim();
                tDir.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WSL", n.Length == 0 ? "new" : n);
            };

            AddLabel(gbTar, "用户名：", 14, 100);
            var tUser2 = new TextBox { Location = new Point(78, 96), Size = new Size(120, 26), Text = "devuser" };
            gbTar.Controls.Add(tUser2);
            AddLabel(gbTar, "密码：", 208, 100);
            var tPass2 = new TextBox { Location = new Point(256, 96), Size = new Size(130, 26), UseSystemPasswordChar = true };
            gbTar.Controls.Add(tPass2);

            btnImport = new Button { Text = "开始导入", Location = new Point(78, 134), Size = new Size(110, 30), FlatStyle = FlatStyle.System };
            btnImport.Click += delegate
            {
                // All fields except the password are trimmed; StartImport does all validation.
                StartImport(tName2.Text.Trim(), tDir.Text.Trim(), tTar.Text.Trim(), tUser2.Text.Trim(), tPass2.Text);
            };
            gbTar.Controls.Add(btnImport);

            // 区域三：日志
            var logPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            logPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            logPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            main.Controls.Add(logPanel, 0, 2);

            var logLbl = new Label { Text = "操作日志", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            logPanel.Controls.Add(logLbl, 0, 0);
            txtCreateLog = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill, Font = new Font("Consolas", 9.0f),
                BackColor = Color.WhiteSmoke, WordWrap = false
            };
            logPanel.Controls.Add(txtCreateLog, 0, 1);

            return page;
        }

        /// <summary>
        /// Shifts the label 4 px below the given y so its text lines up with a text box placed at
        /// about the same y.
        /// </summary>
        private void AddLabel(Control parent, string text, int x, int y)
        {
            var l = new Label { Text = text, Location = new Point(x, y + 4), AutoSize = true };
            parent.Controls.Add(l);
        }

        /// <summary>
        /// Drops null or blank text, including text that is only line breaks. Calls from background
        /// tasks are re-posted with BeginInvoke, which keeps lines in posting order. Each call gets
        /// one timestamp even for multi-line command output, and the text is also passed to
        /// WslCommands.Log.
        /// </summary>
        private void LogLine(string s)
        {
            if (s == null) return;
            s = s.TrimEnd();
            if (s.Length == 0) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(LogLine), s);
                return;
            }
            txtCreateLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + Environment.NewLine);
            WslCommands.Log(s);
        }

        // ---- 在线列表 ----
        private void RefreshOnline(ComboBox cb)
        {
            // Status and the command echo are set on the UI thread before the slow listing starts
            // in the background.
            SetStatus("正在获取在线发行版列表...");
            LogLine("$ wsl --list --online  （可能要等十几秒）");
            Task.Factory.StartNew(delegate
            {
                // Runs off the UI thread because the online listing can take a long time or wait
                // on the network.
                string o = WslCommands.RunExeText("wsl.exe", "--list --online");
                LogLine(o);
                var names = new List<string>();
                // Keeps the first space-separated word of each line when it is at least 2
                // characters, starts with a letter or digit, and holds only letters, digits, '.',
                // '_' or '-'. Blank lines and lines starting with "NAME" are skipped and
                // duplicates dropped. For example "Foo-1.0    Foo 1.0" yields "Foo-1.0", while a
                // line whose first word ends in ':' is dropped.
                var lines = o.Replace("\r", "").Split('\n');
                foreach (var line in lines)
                {
                    var t = line.Trim();
                    if (t.Length == 0) continue;
                    if (t.StartsWith("NAME")) continue;
                    var first = t.Split(' ')[0].Trim();
                    if (first.Length < 2) continue;
                    if (!char.IsLetterOrDigit(first[0])) continue;
                    bool ok = true;
                    foreach (char c in first)
                    {
                        if (!char.IsLetterOrDigit(c) && c != '.' && c != '_' && c != '-') { ok = false; break; }
                    }
                    if (!ok) continue;
                    if (!names.Contains(first)) names.Add(first);
                }
                // Called even with an empty list; FillOnline treats that as a failed fetch.
                FillOnline(cb, names);
            });
        }

        /// <summary>
        /// Runs on the UI thread, re-posting itself when needed. An empty list leaves the existing
        /// items in place and only sets a status hint. Otherwise the items are replaced and the
        /// text the user had is kept; the first item is selected only when that text was empty.
        /// </summary>
        private void FillOnline(ComboBox cb, List<string> names)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<ComboBox, List<string>>(FillOnline), cb, names);
                return;
            }
            if (names.Count == 0)
            {
                SetStatus("未能获取在线列表（多半是网络问题），可直接手填名称，或用方式二导入本地镜像");
                return;
            }
            string keep = cb.Text;
            cb.Items.Clear();
            foreach (var n in names) cb.Items.Add(n);
            if (keep.Length > 0) cb.Text = keep; else cb.SelectedIndex = 0;
            SetStatus("在线列表已更新，共 " + names.Count + " 个");
        }

        // ---- 安装 ----
        private bool EnsureNoDuplicate(string name)
        {
            // Case-insensitive match against the installed names, so "foo" counts as a duplicate
            // of "Foo". It shows a message and returns false on the first match.
            foreach (var d in WslCommands.GetDistros())
            {
                if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("已经存在同名发行版：" + name, "提示");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks run in order: distribution name, user name, password, then duplicates. The first
        /// failure shows its message and stops, before any button is disabled.
        /// </summary>
        private void StartInstall(string name, string user, string pass, bool setDefault)
        {
            if (!WslCommands.ValidDistroName(name))
            {
                MessageBox.Show("发行版名称不合法：只能含字母、数字、点、下划线、短横线，且以字母或数字开头。", "提示");
                return;
            }
            if (!WslCommands.ValidUserName(user))
            {
                MessageBox.Show("用户名不合法：小写字母或下划线开头，只含小写字母、数字、下划线、短横线。", "提示");
                return;
            }
            if (!WslCommands.ValidPassword(pass))
            {
                MessageBox.Show("密码不能为空，且不能含空格、引号、反斜杠、百分号、$ 或反引号。", "提示");
                return;
            }
            if (!EnsureNoDuplicate(name)) return;

            // Both create buttons are disabled until DoneOp runs, whether the task succeeds, fails
            // or throws.
            btnInstall.Enabled = false;
            btnImport.Enabled = false;
            LogLine("=== 开始安装 " + name + " ===");
            Task.Factory.StartNew(delegate
            {
                try
                {
                    // --no-launch keeps the new distribution from opening a first-run session, so
                    // CreateUser below sets up the user instead.
                    string o = WslCommands.RunExeText("wsl.exe", "--install -d " + name + " --no-launch");
                    LogLine(o);
                    // Success is judged by the name appearing in a fresh distribution list, not by
                    // the command's output text.
                    bool exists = false;
                    foreach (var d in WslCommands.GetDistros())
                    {
                        if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                    }
                    if (!exists)
                    {
                        LogLine("安装失败：未检测到 " + name + "。如果是网络问题，请改用方式二导入本地镜像。");
                        DoneOp(false);
                        return;
                    }
                    LogLine("已安装，正在创建用户 " + user + " ...");
                    // CreateUser runs on this background thread; it only calls WslCommands and
                    // LogLine, which marshals itself.
                    CreateUser(name, user, pass);
                    if (setDefault)
                    {
                        // -s is wsl.exe's set-default option. Its output is ignored and the
                        // success line is always logged.
                        WslCommands.RunExeText("wsl.exe", "-s " + name);
                        LogLine("已设为默认发行版");
                    }
                    DoneOp(true);
                }
                catch (Exception ex)
                {
                    // Every exception is logged and ends with DoneOp(false), so the buttons are
                    // always re-enabled.
                    LogLine("异常：" + ex.Message);
                    DoneOp(false);
                }
            });
        }

        /// <summary>
        /// Checks run in order: name, image file exists, not .xz, directory given, no spaces in
        /// either path, user, password, duplicates. The first failure shows a message and returns
        /// before the buttons are disabled.
        /// </summary>
        private void StartImport(string name, string dir, string tar, string user, string pass)
        {
            if (!WslCommands.ValidDistroName(name))
            {
                MessageBox.Show("名称不合法：只能含字母、数字、点、下划线、短横线，且以字母或数字开头。", "提示");
                return;
            }
            if (tar.Length == 0 || !File.Exists(tar))
            {
                MessageBox.Show("请选择一个存在的 rootfs 镜像文件（.tar / .tar.gz）。", "提示");
                return;
            }
            // A ".tar.xz" file is caught here because it ends in ".xz"; only plain, .gz and .tgz
            // images reach the import.
            if (tar.EndsWith(".xz", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("暂不支持 .tar.xz，请先在系统里解压成 .tar 或 .tar.gz 再导入。", "提示");
                return;
            }
            if (dir.Length == 0)
            {
                MessageBox.Show("请填写安装目录。", "提示");
                return;
            }
            // The --import command line joins name, directory and image with single spaces and no
            // quotes, so a space in either path would split it into extra arguments.
            if (dir.IndexOf(' ') >= 0 || tar.IndexOf(' ') >= 0)
            {
                MessageBox.Show("路径中请不要包含空格（WSL 对带空格的导入路径支持不好）。", "提示");
                return;
            }
            if (!WslCommands.ValidUserName(user))
            {
                MessageBox.Show("用户名不合法：小写字母或下划线开头，只含小写字母、数字、下划线、短横线。", "提示");
                return;
            }
            if (!WslCommands.ValidPassword(pass))
            {
                MessageBox.Show("密码不能为空，且不能含空格、引号、反斜杠、百分号、$ 或反引号。", "提示");
                return;
            }
            if (!EnsureNoDuplicate(name)) return;

            btnInstall.Enabled = false;
            btnImport.Enabled = false;
            LogLine("=== 开始导入 " + name + " ===");
            LogLine("镜像：" + tar);
            LogLine("目录：" + dir);
            Task.Factory.StartNew(delegate
            {
                string tmpTar = null;
                try
                {
                    // The target directory is created up front when missing.
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    string useTar = tar;
                    // A gzip image is first expanded next to the source file. For
                    // C:\img\rootfs.tar.gz the name without extension is "rootfs.tar", giving
                    // C:\img\rootfs.tar. For C:\img\x.tgz it is "x", and ".tar" is appended to
                    // give C:\img\x.tar.
                    if (tar.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) || tar.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
                    {
                        useTar = Path.Combine(Path.GetDirectoryName(tar), Path.GetFileNameWithoutExtension(tar));
                        if (!useTar.EndsWith(".tar", StringComparison.OrdinalIgnoreCase)) useTar = useTar + ".tar";
                        // When that .tar already exists it is reused as is, and tmpTar stays null
                        // so the file is not deleted afterwards.
                        if (!File.Exists(useTar))
                        {
                            LogLine("正在解压 " + Path.GetFileName(tar) + " ...");
                            // tmpTar is set, before the file is created, only for a file this
                            // run creates, marking it for removal after the import or when
                            // unpacking fails partway.
                            tmpTar = useTar;
                            using (var src = File.OpenRead(tar))
                            using (var dst = File.Create(useTar))
                            using (var gz = new GZipStream(src, CompressionMode.Decompress))
                            {
                                // Copies in 1 MiB chunks until Read returns 0, so the whole
                                // archive is never held in memory.
                                var buf = new byte[1024 * 1024];
                                int n;
                                while ((n = gz.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, n);
                            }
                            LogLine("解压完成：" + useTar);
                        }
                    }
                    string o = WslCommands.RunExeText("wsl.exe", "--import " + name + " " + dir + " " + useTar);
                    LogLine(o);
                    bool exists = false;
                    foreach (var d in WslCommands.GetDistros())
                    {
                        if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                    }
                    // The temporary .tar is removed before the success check, so it is cleaned up
                    // on both outcomes; a failed delete is ignored.
                    if (tmpTar != null && File.Exists(tmpTar))
                    {
                        try { File.Delete(tmpTar); LogLine("已删除临时解压文件"); } catch { }
                    }
                    if (!exists)
                    {
                        LogLine("导入失败：未检测到 " + name);
                        DoneOp(false);
                        return;
                    }
                    LogLine("导入完成，正在创建用户 " + user + " ...");
                    // The user is created only after the import is confirmed in the distribution
                    // list.
                    CreateUser(name, user, pass);
                    DoneOp(true);
                }
                catch (Exception ex)
                {
                    LogLine("异常：" + ex.Message);
                    if (tmpTar != null && File.Exists(tmpTar))
                    {
                        try { File.Delete(tmpTar); } catch { }
                    }
                    DoneOp(false);
                }
            });
        }

        /// <summary>
        /// Builds one shell line run as root inside the distribution. useradd creates a home and
        /// bash shell, with errors hidden so an existing user does not stop the script. The user
        /// joins whichever of the sudo or wheel groups exists, and chpasswd sets the password.
        /// A [user] default entry is appended to /etc/wsl.conf, keeping the image's other settings,
        /// and CREATED is printed last.
        /// user and pass are inserted as they stand inside the single-quoted echo and the outer
        /// double quotes.
        /// </summary>
        private void CreateUser(string name, string user, string pass)
        {
            // 用循环判断存在的组，把用户加入管理员组
            string script =
                "useradd -m -s /bin/bash " + user + " 2>/dev/null; " +
                "for g in sudo wheel; do getent group $g >/dev/null 2>&1 && usermod -aG $g " + user + "; done; " +
                "echo '" + user + ":" + pass + "' | chpasswd; " +
                "printf '\\n[user]\\ndefault=" + user + "\\n' >> /etc/wsl.conf; " +
                "echo CREATED";
            string o = WslCommands.RunExeText("wsl.exe", "-d " + name + " -u root -e sh -c \"" + script + "\"");
            LogLine(o);
            // A missing CREATED marker only logs a warning; the terminate and check steps below
            // still run.
            if (o.IndexOf("CREATED") < 0)
            {
                LogLine("警告：创建用户这一步可能没成功，请检查上面的输出。");
            }
            // Terminating the distribution makes the next launch read the new wsl.conf, so the
            // whoami below reports the default login user.
            WslCommands.RunExeText("wsl.exe", "-t " + name);
            string who = WslCommands.RunExeText("wsl.exe", "-d " + name + " -e whoami");
            LogLine("重启后登录用户：" + who.Trim());
        }

        /// <summary>
        /// Re-posts itself to the UI thread when called from a task, then re-enables both create
        /// buttons, refreshes everything and logs the outcome.
        /// </summary>
        private void DoneOp(bool ok)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(DoneOp), ok);
                return;
            }
            btnInstall.Enabled = true;
            btnImport.Enabled = true;
            RefreshAll();
            LogLine(ok ? "=== 操作完成 ===" : "=== 操作未成功，请查看日志 ===");
            SetStatus(ok ? "操作完成" : "操作失败，详见日志");
        }

        // ---------------- 公共 ----------------
        private DataGridView NewGrid()
        {
            // Read-only grids with single full-row selection and no new-row line. CurrentRow is
            // therefore the one row that the edit, delete and action handlers act on.
            var g = new DataGridView();
            g.Dock = DockStyle.Fill;
            g.ReadOnly = true;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.RowHeadersVisible = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Bold);
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 244, 250);
            return g;
        }

        private Button NewButton(string text, EventHandler onClick)
        {
            // Fixed 92x30 size with an 8 px right margin so buttons line up evenly in the flow
            // panels.
            var b = new Button
            {
                Text = text, AutoSize = false, Size = new Size(92, 30),
                Margin = new Padding(0, 0, 8, 0), FlatStyle = FlatStyle.System
            };
            b.Click += onClick;
            return b;
        }

        private string SelectedDistro()
        {
            // Shows a prompt and returns null when nothing is selected; callers return without a
            // second message.
            if (gridDistro.CurrentRow == null)
            {
                MessageBox.Show("请先选中一个发行版");
                return null;
            }
            // Cell 0 is the name column of RefreshDistroGrid's table.
            var v = gridDistro.CurrentRow.Cells[0].Value;
            return v == null ? null : v.ToString();
        }

        private void SetStatus(string s)
        {
            // Touches the control directly, so it must run on the UI thread; background paths
            // reach it only through DoneOp and FillOnline, which marshal first.
            statusLabel.Text = s;
        }

        private void RefreshAll()
        {
            // Updates the admin label and host IP, then both grids and the proxy text, in that
            // order. Any exception stops the remaining steps and goes to the status bar and the
            // WslCommands log instead of propagating.
            try
            {
                if (WslCommands.IsAdmin())
                {
                    lblAdmin.Text = "权限：管理员（可配置端口转发）";
                    lblAdmin.ForeColor = Color.FromArgb(0, 120, 60);
                }
                else
                {
                    lblAdmin.Text = "权限：普通用户（转发功能不可用）";
                    lblAdmin.ForeColor = Color.Firebrick;
                }
                var host = WslCommands.GetHostIp();
                // A null host IP shows as not obtained; RefreshForwardGrid then leaves the LAN
                // addresses empty.
                lblHost.Text = "本机局域网 IP：" + (host == null ? "未获取" : host);

                RefreshDistroGrid();
                RefreshForwardGrid();
                txtProxy.Text = WslCommands.PortProxyText();
            }
            catch (Exception ex)
            {
                SetStatus("刷新出错：" + ex.Message);
                WslCommands.Log("refresh: " + ex.Message);
            }
        }

        private string StateCn(string s)
        {
            // Maps the English state words from the distribution list to Chinese labels; an
            // unknown state is shown unchanged.
            switch (s)
            {
                case "Running": return "运行中";
                case "Stopped": return "已停止";
                case "Installing": return "安装中";
                case "Uninstalling": return "卸载中";
                case "Converting": return "转换中";
                case "Starting": return "启动中";
                case "Stopping": return "停止中";
                default: return s;
            }
        }

        private void RefreshDistroGrid()
        {
            // Column order matters: index 0 (name) is read by SelectedDistro and index 4 (IP) by
            // the copy handler.
            var tb = new DataTable();
            tb.Columns.Add("名称");
            tb.Columns.Add("状态");
            tb.Columns.Add("版本");
            tb.Columns.Add("默认");
            tb.Columns.Add("当前 IP");
            foreach (var d in WslCommands.GetDistros())
            {
                string ip = "";
                // An IP is looked up only for running distributions; the others, or an empty
                // result, get "-", which the copy handler skips.
                if (d.State == "Running") ip = WslCommands.GetDistroIp(d.Name);
                if (ip == null || ip.Length == 0) ip = "-";
                tb.Rows.Add(d.Name, StateCn(d.State), "WSL " + d.Version, d.IsDefault ? "是" : "", ip);
            }
            gridDistro.DataSource = tb;
        }

        private void RefreshForwardGrid()
        {
            // Column 0 holds the listen port, the key that EditForward and DeleteForward parse to
            // find the rule.
            var tb = new DataTable();
            tb.Columns.Add("监听端口");
            tb.Columns.Add("目标端口");
            tb.Columns.Add("发行版");
            tb.Columns.Add("状态");
            tb.Columns.Add("局域网访问地址");
            string host = WslCommands.GetHostIp();
            foreach (var r in WslCommands.LoadRules())
            {
                string addr = "";
                if (r.Enabled && host != null) addr = host + ":" + r.ListenPort;
                tb.Rows.Add(r.ListenPort.ToString(), r.TargetPort.ToString(), r.Distro, r.Enabled ? "启用" : "停用", addr);
            }
            gridFwd.DataSource = tb;
        }

        // 把文本复制到剪贴板并给状态栏提示
        private void CopyText(string s)
        {
            // Trims before copying, so surrounding spaces never reach the clipboard. A clipboard
            // error, such as another process holding it, becomes a status message.
            if (s == null) return;
            s = s.Trim();
            if (s.Length == 0) return;
            try
            {
                Clipboard.SetText(s);
                SetStatus("已复制到剪贴板：" + s);
            }
            catch (Exception ex)
            {
                SetStatus("复制失败：" + ex.Message);
            }
        }

        private ForwardRule ShowForwardDialog(ForwardRule existing)
        {
            // Returns null in three cases: no distribution installed, the dialog cancelled, or a
            // port that fails to parse. On success it always returns a new ForwardRule and never
            // changes existing.
            var distros = WslCommands.GetDistros();
            if (distros.Count == 0)
            {
                MessageBox.Show("没有检测到 WSL 发行版");
                return null;
            }
            var dlg = new Form();
            dlg.Text = existing == null ? "添加端口转发" : "修改端口转发";
            dlg.Size = new Size(450, 326);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            dlg.Font = this.Font;

            var l1 = new Label { Text = "发行版：", Location = new Point(20, 24), AutoSize = true };
            var cb = new ComboBox { Location = new Point(150, 20), Size = new Size(250, 26), DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var d in distros) cb.Items.Add(d.Name);
            // The first distribution is preselected. When editing, it is replaced by the rule's
            // distribution if that name is still in the list, otherwise the first stays selected.
            cb.SelectedIndex = 0;

            var l2 = new Label { Text = "本机监听端口：", Location = new Point(20, 68), AutoSize = true };
            var tHost = new TextBox { Location = new Point(150, 64), Size = new Size(110, 26), Text = "8080" };
            var l3 = new Label { Text = "WSL 内目标端口：", Location = new Point(20, 112), AutoSize = true };
            var tTarget = new TextBox { Location = new Point(150, 108), Size = new Size(110, 26), Text = "8080" };
            var chk = new CheckBox { Text = "启用这条转发", Location = new Point(20, 148), AutoSize = true, Checked = true };
            var tip = new Label { Text = "两个端口可以不同，例如 本机 8080 -> WSL 内 80", Location = new Point(20, 178), AutoSize = true, ForeColor = Color.DimGray };
            var ok = new Button { Text = "确定", Location = new Point(210, 224), Size = new Size(85, 30), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Location = new Point(310, 224), Size = new Size(85, 30), DialogResult = DialogResult.Cancel };

            if (existing != null)
            {
                tHost.Text = existing.ListenPort.ToString();
                tTarget.Text = existing.TargetPort.ToString();
                chk.Checked = existing.Enabled;
                for (int k = 0; k < cb.Items.Count; k++)
                {
                    if (cb.Items[k].ToString() == existing.Distro) { cb.SelectedIndex = k; break; }
                }
            }

            dlg.Controls.Add(l1);
            dlg.Controls.Add(cb);
            dlg.Controls.Add(l2);
            dlg.Controls.Add(tHost);
            dlg.Controls.Add(l3);
            dlg.Controls.Add(tTarget);
            dlg.Controls.Add(chk);
            dlg.Controls.Add(tip);
            dlg.Controls.Add(ok);
            dlg.Controls.Add(cancel);
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;

            // Ports are checked only after OK closes the dialog, so an invalid entry discards the
            // whole edit and the user must reopen it.
            // The dialog is disposed once its values are read, on every way out.
            using (dlg)
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;

                int hp, tp;
                // Accepts whole numbers 1 to 65535 after trimming; "0", "70000" or "80a" show a
                // message and return null.
                if (!int.TryParse(tHost.Text.Trim(), out hp) || hp < 1 || hp > 65535)
                {
                    MessageBox.Show("监听端口无效，应为 1-65535");
                    return null;
                }
                if (!int.TryParse(tTarget.Text.Trim(), out tp) || tp < 1 || tp > 65535)
                {
                    MessageBox.Show("目标端口无效，应为 1-65535");
                    return null;
                }
                return new ForwardRule { ListenPort = hp, TargetPort = tp, Distro = cb.SelectedItem.ToString(), Enabled = chk.Checked };
            }
        }

        private void AddForward()
        {
            // The listen port is the unique key of a rule, so a new rule whose port is already
            // stored is rejected before saving.
            var r = ShowForwardDialog(null);
            if (r == null) return;
            var rules = WslCommands.LoadRules();
            foreach (var x in rules)
            {
                if (x.ListenPort == r.ListenPort)
                {
                    MessageBox.Show("监听端口 " + r.ListenPort + " 已存在，请先删除或换一个端口");
                    return;
                }
            }
            rules.Add(r);
            WslCommands.SaveRules(rules);
            // SyncAll applies the saved rules and its result text goes to the status bar before
            // the grids are refreshed.
            SetStatus(WslCommands.SyncAll());
            RefreshAll();
        }

        private void EditForward()
        {
            // Works from the selected row's listen port in column 0; a value that does not parse
            // ends the edit silently.
            if (gridFwd.CurrentRow == null)
            {
                MessageBox.Show("请先选中一条转发规则");
                return;
            }
            int oldPort;
            if (!int.TryParse(gridFwd.CurrentRow.Cells[0].Value.ToString(), out oldPort)) return;
            // The rule is found in a fresh load of the stored rules, so a rule removed since the
            // grid was drawn gives the "not found" message.
            var rules = WslCommands.LoadRules();
            ForwardRule existing = null;
            foreach (var r in rules)
            {
                if (r.ListenPort == oldPort) { existing = r; break; }
            }
            if (existing == null)
            {
                MessageBox.Show("没有找到这条规则，可能已被删除，请刷新");
                return;
            }
            var edited = ShowForwardDialog(existing);
            if (edited == null) return;
            foreach (var x in rules)
            {
                // Reference comparison excludes the rule being edited, so keeping its own port is
                // allowed while taking another rule's port is refused.
                if (!object.ReferenceEquals(x, existing) && x.ListenPort == edited.ListenPort)
                {
                    MessageBox.Show("监听端口 " + edited.ListenPort + " 已被另一条规则占用");
                    return;
                }
            }
            // Updates the object inside the loaded list, so saving that list stores the edit in
            // place and keeps the rule order.
            existing.ListenPort = edited.ListenPort;
            existing.TargetPort = edited.TargetPort;
            existing.Distro = edited.Distro;
            existing.Enabled = edited.Enabled;
            WslCommands.SaveRules(rules);
            if (oldPort != edited.ListenPort)
            {
                // 改端口时删掉旧端口的转发和防火墙规则
                WslCommands.DeleteProxy(oldPort);
                WslCommands.RemoveFirewall(oldPort);
            }
            // Sync runs after the old port's proxy and firewall entries are removed, so only the
            // new port stays applied.
            SetStatus(WslCommands.SyncAll());
            RefreshAll();
        }

        private void DeleteForward()
        {
            // Deletion is keyed on the listen port in column 0; every stored rule with that port
            // is removed.
            if (gridFwd.CurrentRow == null)
            {
                MessageBox.Show("请先选中一条转发规则");
                return;
            }
            int port;
            if (!int.TryParse(gridFwd.CurrentRow.Cells[0].Value.ToString(), out port)) return;
            var rules = WslCommands.LoadRules();
            var kept = new List<ForwardRule>();
            foreach (var r in rules)
            {
                if (r.ListenPort != port) kept.Add(r);
            }
            WslCommands.SaveRules(kept);
            // The proxy and firewall entries for the port are removed directly, since the rule no
            // longer exists in the saved list.
            WslCommands.DeleteProxy(port);
            WslCommands.RemoveFirewall(port);
            RefreshAll();
            SetStatus("已删除转发 " + port);
        }

        private void TimerTick(object sender, EventArgs e)
        {
            // 自动检测 WSL IP 变化并重建端口转发
            if (!chkAuto.Checked || !WslCommands.IsAdmin()) return;
            // Rules are reloaded each tick, so edits saved elsewhere take effect. With no enabled
            // rule, the signature is never read.
            var rules = WslCommands.LoadRules();
            bool any = false;
            foreach (var r in rules) { if (r.Enabled) { any = true; break; } }
            if (!any) return;
            try
            {
                string sig = WslCommands.Signature();
                if (sig != lastSig)
                {
                    // lastSig is updated before SyncAll, so a tick that throws inside SyncAll does
                    // not retry until the signature changes again; exceptions end the tick without
                    // a status message.
                    lastSig = sig;
                    string result = WslCommands.SyncAll();
                    RefreshAll();
                    SetStatus("IP 变化，已自动重建：" + result);
                }
            }
            catch
            {
            }
        }
    }
}
