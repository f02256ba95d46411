using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WslManager.Tests
{
    /// <summary>
    /// Points the program at temporary folders and at stubs/ before WslCommands is first used, and
    /// gives each test a fresh stand-in state folder and an empty rules file.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "wslmanager-tests-" + Process.GetCurrentProcess().Id);
        static readonly Lazy<string> rootfs = new Lazy<string>(MakeRootfs);
        static int counter;

        static TestEnv()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "wsl.exe"))) dir = Path.GetDirectoryName(dir);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        /// <summary>A new, empty stand-in state folder for this test; returns its path.</summary>
        public static string Fresh()
        {
            string state = Path.Combine(Root, "state" + Interlocked.Increment(ref counter));
            Directory.CreateDirectory(state);
            Environment.SetEnvironmentVariable("STUB_STATE", state);
            WslCommands.SaveRules(new List<ForwardRule>());
            return state;
        }

        /// <summary>
        /// A small root file system as a .tar.gz: busybox with its applets, root and sudo, and a
        /// useradd that adds a passwd line, since busybox has none.
        /// </summary>
        public static string RootfsTarGz { get { return rootfs.Value; } }

        static string MakeRootfs()
        {
            string dir = Path.Combine(Root, "rootfs"), tar = Path.Combine(Root, "rootfs.tar.gz");
            Sh("mkdir -p '" + dir + "'/bin '" + dir + "'/sbin '" + dir + "'/usr/bin '" + dir + "'/usr/sbin '" + dir + "'/etc && cd '" + dir + "'" +
               " && cp /bin/busybox bin/ && chroot . /bin/busybox --install -s" +
               " && printf 'root:x:0:0:root:/root:/bin/sh\\n' > etc/passwd && printf 'root:x:0:\\nsudo:x:27:\\n' > etc/group" +
               " && printf '#!/bin/sh\\nfor u; do :; done\\necho \"$u:x:1000:1000::/home/$u:/bin/sh\" >> /etc/passwd\\nmkdir -p /home/$u\\n' > usr/sbin/useradd" +
               " && chmod +x usr/sbin/useradd && tar -czf '" + tar + "' .");
            return tar;
        }

        /// <summary>Registers a distribution through the wsl.exe stand-in's import.</summary>
        public static void Register(string name)
        {
            WslCommands.RunExeText("wsl.exe", "--import " + name + " " + Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE"), "disk-" + name) + " " + RootfsTarGz);
        }

        public static string Sh(string script)
        {
            var si = new ProcessStartInfo("bash", "-c " + WslCommands.Quote(script)) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(si))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, "failed: " + script);
                return o;
            }
        }

        public static string StateFile(string name)
        {
            string f = Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE"), name);
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }
    }

    /// <summary>
    /// Runs a test's form work on one STA thread of its own, with the main window shown, and
    /// offers what a person would do with it: find controls, click, wait, answer dialogs.
    /// </summary>
    public class Ui
    {
        public MainForm Form;
        readonly Queue<KeyValuePair<string, Action<Form>>> answers = new Queue<KeyValuePair<string, Action<Form>>>();
        readonly List<string> unexpected = new List<string>();

        public static void Run(Action<Ui> test)
        {
            Exception error = null;
            var t = new Thread(() =>
            {
                var ui = new Ui();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate { ui.AnswerModals(); };
                timer.Start();
                try
                {
                    ui.Form = new MainForm();
                    ui.Form.Show();
                    ui.Pump(300);
                    test(ui);
                    Assert.Empty(ui.unexpected);
                    Assert.Empty(ui.answers);
                }
                catch (Exception ex) { error = ex; }
                finally
                {
                    timer.Stop();
                    if (ui.Form != null) ui.Form.Close();
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(TimeSpan.FromMinutes(3)), "the form test did not finish");
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>The next modal dialog with this title gets this answer.</summary>
        public void Expect(string title, Action<Form> answer)
        {
            answers.Enqueue(new KeyValuePair<string, Action<Form>>(title, answer));
        }

        public void Expect(string title, DialogResult result)
        {
            Expect(title, f => f.DialogResult = result);
        }

        void AnswerModals()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f == Form || !f.Visible || !f.Modal) continue;
                if (answers.Count > 0 && answers.Peek().Key == f.Text) answers.Dequeue().Value(f);
                else { unexpected.Add(f.Text); f.DialogResult = DialogResult.Cancel; }
            }
        }

        public void Pump(int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public void WaitFor(Func<bool> done, string what)
        {
            var end = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control g in All(k)) yield return g;
            }
        }

        public T Find<T>(Func<T, bool> match) where T : Control
        {
            return All(Form).OfType<T>().First(match);
        }

        /// <summary>Shows the button's page, as a person would, and clicks the button.</summary>
        public void Click(string button)
        {
            var b = Find<Button>(x => x.Text == button);
            Tabs.SelectedTab = Tabs.TabPages.Cast<TabPage>().First(p => p.Contains(b));
            b.PerformClick();
            Application.DoEvents();
        }

        public string Status { get { return Find<StatusStrip>(s => true).Items[0].Text; } }

        public TabControl Tabs { get { return Find<TabControl>(t => true); } }

        /// <summary>Selects the page, as a click on its tab does, and returns its grid.</summary>
        public DataGridView Grid(int page)
        {
            Tabs.SelectedIndex = page;
            Pump(100);
            return All(Tabs.TabPages[page]).OfType<DataGridView>().First();
        }

        public static string[] Row(DataGridView g, int i)
        {
            return g.Rows[i].Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray();
        }

        public static void Select(DataGridView g, int i)
        {
            g.CurrentCell = g.Rows[i].Cells[0];
        }

        /// <summary>Raises a grid's cell event (OnCellClick, OnCellDoubleClick) as the mouse does.</summary>
        public void CellEvent(DataGridView g, string handler, int column, int row)
        {
            typeof(DataGridView).GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(g, new object[] { new DataGridViewCellEventArgs(column, row) });
            Application.DoEvents();
        }
    }
}
