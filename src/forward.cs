/*
 * Lists the local WSL distributions and keeps host TCP ports forwarded into them. Each command
 * runs as a hidden child process, and its output is parsed with regular expressions. ForwardRule
 * lines live in a UTF-8 config file. SyncAll loads that file, finds each enabled rule's
 * distribution address and rewrites the matching netsh port proxy and firewall rule. Every action
 * and any stderr output goes to a log file kept beside the config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WslManager
{
    /// <summary>
    /// One forwarding rule, stored as a single pipe-separated line; ToString and Parse round-trip
    /// the same four fields in the same order.
    /// </summary>
    public class ForwardRule
    {
        public int ListenPort;
        public int TargetPort;
        public string Distro;
        public bool Enabled;

        public override string ToString()
        {
            // Example: listen 8080, target 80, distro dev, enabled gives "8080|80|dev|1".
            return ListenPort + "|" + TargetPort + "|" + Distro + "|" + (Enabled ? "1" : "0");
        }

        /// <summary>
        /// Returns null when there are fewer than four fields or either port is not an integer.
        /// Fields past the fourth are ignored, ports are not range-checked, and any fourth field
        /// other than "1" means disabled.
        /// </summary>
        public static ForwardRule Parse(string line)
        {
            string[] p = line.Split('|');
            if (p.Length < 4) return null;
            var f = new ForwardRule();
            int n;
            // Trimming lets lines such as " 8080 | 80 | dev | 1 " parse the same as the compact
            // form.
            for (int i = 0; i < p.Length; i++) p[i] = p[i].Trim();
            if (!int.TryParse(p[0], out n)) return null;
            f.ListenPort = n;
            if (!int.TryParse(p[1], out n)) return null;
            f.TargetPort = n;
            f.Distro = p[2];
            f.Enabled = p[3] == "1";
            return f;
        }
    }

    public static class WslCommands
    {
        public class Distro
        {
            public string Name;
            public string State;
            public int Version;
            public bool IsDefault;
        }

        /// <summary>
        /// Folder under the roaming application-data path that holds both the rules file and the
        /// log.
        /// </summary>
        public static readonly string AppDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WslPortManager");
        public static readonly string ConfigPath = Path.Combine(AppDir, "forwards.txt");
        public static readonly string LogPath = Path.Combine(AppDir, "manager.log");

        /// <summary>
        /// Creates the folder on demand and swallows every exception, so a logging failure never
        /// throws into the caller.
        /// </summary>
        public static void Log(string msg)
        {
            try
            {
                if (!Directory.Exists(AppDir)) Directory.CreateDirectory(AppDir);
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        public static bool IsAdmin()
        {
            var wi = System.Security.Principal.WindowsIdentity.GetCurrent();
            var wp = new System.Security.Principal.WindowsPrincipal(wi);
            return wp.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Wraps the value in double quotes and puts a backslash before each inner quote, so a"b
        /// becomes "a\"b"; null becomes an empty quoted string.
        /// </summary>
        public static string Quote(string s)
        {
            if (s == null) return "\"\"";
            return "\"" + s.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Decodes output as UTF-16 and is used for wsl.exe's own management commands. RunWslUtf8
        /// is used where the output comes from a command run inside a distribution.
        /// </summary>
        public static string RunWsl(string args)
        {
            return Run("wsl.exe", args, Encoding.Unicode);
        }

        public static string RunWslUtf8(string args)
        {
            return Run("wsl.exe", args, Encoding.UTF8);
        }

        /// <summary>
        /// Encoding.Default on .NET Framework is the system ANSI code page, used for netsh and
        /// PowerShell output.
        /// </summary>
        public static string RunCmd(string exe, string args)
        {
            return Run(exe, args, Encoding.Default);
        }

        /// <summary>
        /// Copies the stream into memory in 8 KB chunks until Read returns 0, so it blocks until
        /// the writer closes the stream.
        /// </summary>
        public static byte[] ReadAll(Stream s)
        {
            var ms = new MemoryStream();
            byte[] buf = new byte[8192];
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
            return ms.ToArray();
        }

        /// <summary>
        /// Guesses the encoding from the bytes: when more than 40% of the byte pairs have a zero
        /// second byte, the data is treated as UTF-16LE, otherwise as UTF-8. Example: "OK" as 4F 00
        /// 4B 00 has 2 pairs and 2 zeros, so it is UTF-16; 4F 4B has 0 zeros, so it is UTF-8. A
        /// single byte has 0 pairs and falls to UTF-8. Any NUL characters left are stripped.
        /// </summary>
        public static string DecodeBytes(byte[] b)
        {
            if (b == null || b.Length == 0) return "";
            int pairs = b.Length / 2;
            int zeros = 0;
            for (int i = 1; i < b.Length; i += 2) if (b[i] == 0) zeros++;
            bool utf16 = pairs > 0 && zeros > pairs * 0.4;
            string t = utf16 ? Encoding.Unicode.GetString(b) : Encoding.UTF8.GetString(b);
            return t.Replace("\0", "");
        }

        /// <summary>
        /// Unlike Run, this returns stdout with stderr appended when stderr is not blank, and on an
        /// exception it returns a prefixed error message instead of an empty string.
        /// </summary>
        public static string RunExeText(string exe, string args)
        {
            try
            {
                var si = new ProcessStartInfo(exe, args);
                si.UseShellExecute = false;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                si.CreateNoWindow = true;
                using (var p = Process.Start(si))
                {
                    // Both streams are drained on separate tasks, so a process writing heavily to
                    // one pipe cannot stall while the other is being read.
                    Task<byte[]> outT = Task.Factory.StartNew(() => ReadAll(p.StandardOutput.BaseStream));
                    Task<byte[]> errT = Task.Factory.StartNew(() => ReadAll(p.StandardError.BaseStream));
                    // Waits at most 1,800,000 ms, which is 30 minutes, before collecting the
                    // decoded output.
                    p.WaitForExit(1800000);
                    string o = DecodeBytes(outT.Result);
                    string e = DecodeBytes(errT.Result);
                    return (o + (e.Trim().Length > 0 ? e : "")).Trim();
                }
            }
            catch (Exception ex)
            {
                return "执行失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Reads all of stdout, then stderr, then waits up to 30 seconds. Non-blank stderr is only
        /// logged, never returned. Any exception is logged and produces an empty string, so callers
        /// cannot tell a failed command from one with no output.
        /// </summary>
        private static string Run(string exe, string args, Encoding enc)
        {
            try
            {
                var si = new ProcessStartInfo(exe, args);
                si.UseShellExecute = false;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                si.CreateNoWindow = true;
                si.StandardOutputEncoding = enc;
                si.StandardErrorEncoding = enc;
                using (var p = Process.Start(si))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    p.WaitForExit(30000);
                    if (e != null && e.Trim().Length > 0) Log("stderr[" + exe + " " + args + "]: " + e.Trim());
                    return o == null ? "" : o.Replace("\0", "");
                }
            }
            catch (Exception ex)
            {
                Log("run error: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Parses the "-l -v" table. A row matches when it has an optional * marking the default, a
        /// name without spaces, one of the listed states and a single-digit version. The header row
        /// is dropped because its state column is not a listed state. Example: "* dev Running 2"
        /// gives dev, Running, 2, default.
        /// </summary>
        public static List<Distro> GetDistros()
        {
            var list = new List<Distro>();
            string o = RunWsl("-l -v");
            string[] lines = o.Replace("\r", "").Split('\n');
            var re = new Regex(@"^\s*(\*)?\s*(\S+)\s+(Running|Stopped|Installing|Uninstalling|Converting|Starting|Stopping)\s+(\d)\s*$");
            foreach (string ln in lines)
            {
                Match m = re.Match(ln);
                if (m.Success)
                {
                    var d = new Distro();
                    d.Name = m.Groups[2].Value;
                    d.State = m.Groups[3].Value;
                    d.Version = int.Parse(m.Groups[4].Value);
                    d.IsDefault = m.Groups[1].Value == "*";
                    list.Add(d);
                }
            }
            return list;
        }

        public static string GetDistroIp(string name)
        {
            string o = RunWslUtf8("-d " + Quote(name) + " -e hostname -I");
            Match m = Regex.Match(o, @"\b(\d{1,3}(?:\.\d{1,3}){3})\b");
            if (m.Success) return m.Groups[1].Value;
            Log("ip probe raw=[" + o + "] for " + name);
            return null;
        }

        /// <summary>
        /// Starts the distribution by running /bin/true in it.
        /// </summary>
        public static void StartDistro(string name)
        {
            RunWsl("-d " + Quote(name) + " -e /bin/true");
            Log("start " + name);
        }

        /// <summary>
        /// Terminates only the named distribution; ShutdownAll below stops all of them.
        /// </summary>
        public static void StopDistro(string name)
        {
            RunWsl("-t " + Quote(name));
            Log("stop " + name);
        }

        public static void ShutdownAll()
        {
            RunWsl("--shutdown");
            Log("shutdown all");
        }

        public static void SetDefault(string name)
        {
            RunWsl("-s " + Quote(name));
            Log("default " + name);
        }

        /// <summary>
        /// Takes the IPv4 address of the interface behind the lowest-metric default route. Returns
        /// null when no address is printed or the call throws.
        /// </summary>
        public static string GetHostIp()
        {
            try
            {
                string o = RunCmd("powershell.exe", "-NoProfile -Command \"(Get-NetRoute -DestinationPrefix '0.0.0.0/0' | Sort-Object RouteMetric | Select-Object -First 1 | Get-NetIPAddress -AddressFamily IPv4 -ErrorAction SilentlyContinue).IPAddress\"");
                Match m = Regex.Match(o, @"\b(\d{1,3}(?:\.\d{1,3}){3})\b");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A missing file gives an empty list, and blank or unparseable lines are skipped without
        /// logging. A read error is logged and also gives an empty list.
        /// </summary>
        public static List<ForwardRule> LoadRules()
        {
            var list = new List<ForwardRule>();
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string[] lines = File.ReadAllLines(ConfigPath, Encoding.UTF8);
                    foreach (string ln in lines)
                    {
                        if (ln.Trim().Length == 0) continue;
                        ForwardRule r = ForwardRule.Parse(ln.Trim());
                        if (r != null) list.Add(r);
                    }
                }
            }
            catch (Exception ex) { Log("load rules: " + ex.Message); }
            return list;
        }

        /// <summary>
        /// Rewrites the whole file with one ToString line per rule, keeping list order; errors are
        /// logged, not thrown.
        /// </summary>
        public static void SaveRules(List<ForwardRule> list)
        {
            try
            {
                if (!Directory.Exists(AppDir)) Directory.CreateDirectory(AppDir);
                var lines = new List<string>();
                foreach (ForwardRule r in list) lines.Add(r.ToString());
                File.WriteAllLines(ConfigPath, lines.ToArray(), Encoding.UTF8);
            }
            catch (Exception ex) { Log("save rules: " + ex.Message); }
        }

        public static string PortProxyText()
        {
            return RunCmd("netsh.exe", "interface portproxy show v4tov4");
        }

        public static void DeleteProxy(int listenPort)
        {
            RunCmd("netsh.exe", "interface portproxy delete v4tov4 listenaddress=0.0.0.0 listenport=" + listenPort);
        }

        public static void AddProxy(int listenPort, string targetIp, int targetPort)
        {
            RunCmd("netsh.exe", "interface portproxy add v4tov4 listenaddress=0.0.0.0 listenport=" + listenPort + " connectaddress=" + targetIp + " connectport=" + targetPort);
        }

        /// <summary>
        /// Deletes any rule with the same name before adding it, so repeated syncs leave one
        /// inbound allow rule per port.
        /// </summary>
        public static void EnsureFirewall(int port)
        {
            string name = "WSL-Forward-" + port;
            RunCmd("netsh.exe", "advfirewall firewall delete rule name=" + Quote(name));
            RunCmd("netsh.exe", "advfirewall firewall add rule name=" + Quote(name) + " dir=in action=allow protocol=TCP localport=" + port);
        }

        public static void RemoveFirewall(int port)
        {
            RunCmd("netsh.exe", "advfirewall firewall delete rule name=" + Quote("WSL-Forward-" + port));
        }

        /// <summary>
        /// Disabled rules and rules whose distribution has no address are skipped, and any proxy or
        /// firewall rule they already have is left in place. The return value is a summary of
        /// established and skipped ports, or a fixed message when there are no rules.
        /// </summary>
        public static string SyncAll()
        {
            List<ForwardRule> rules = LoadRules();
            if (rules.Count == 0) { Log("sync: no rules"); return "没有配置任何转发"; }
            var ok = new List<string>();
            var skip = new List<string>();
            foreach (ForwardRule r in rules)
            {
                if (!r.Enabled) { skip.Add(r.ListenPort + "(停用)"); continue; }
                string ip = GetDistroIp(r.Distro);
                if (ip == null)
                {
                    skip.Add(r.ListenPort + "(" + r.Distro + "未运行)");
                    Log("skip " + r.ListenPort + " distro " + r.Distro + " no ip");
                    continue;
                }
                DeleteProxy(r.ListenPort);
                AddProxy(r.ListenPort, ip, r.TargetPort);
                EnsureFirewall(r.ListenPort);
                ok.Add(r.ListenPort + "->" + ip + ":" + r.TargetPort);
                Log("forward " + r.ListenPort + " -> " + ip + ":" + r.TargetPort);
            }
            string msg = "";
            if (ok.Count > 0) msg += "已建立：" + string.Join("，", ok.ToArray());
            if (skip.Count > 0) msg += (msg.Length > 0 ? "；" : "") + "跳过：" + string.Join("，", skip.ToArray());
            return msg;
        }

        /// <summary>
        /// Builds "name=ip|name=ip" for running distributions that report an address, in listing
        /// order. Comparing two results shows whether the running set or their addresses changed.
        /// </summary>
        public static string Signature()
        {
            var parts = new List<string>();
            foreach (Distro d in GetDistros())
            {
                if (d.State != "Running") continue;
                string ip = GetDistroIp(d.Name);
                if (ip != null) parts.Add(d.Name + "=" + ip);
            }
            return string.Join("|", parts.ToArray());
        }

        /// <summary>
        /// Distro name: 1 to 31 characters, starting with a letter or digit. User name: 1 to 32
        /// characters, starting with a lowercase letter or underscore. Null fails both.
        /// </summary>
        public static bool ValidDistroName(string s) { return Regex.IsMatch(s ?? "", @"^[A-Za-z0-9][A-Za-z0-9._-]{0,30}$"); }
        public static bool ValidUserName(string s) { return Regex.IsMatch(s ?? "", @"^[a-z_][a-z0-9_-]{0,31}$"); }
        /// <summary>
        /// Rejects empty input and any whitespace, single or double quote, backslash, percent,
        /// backtick or dollar sign.
        /// </summary>
        public static bool ValidPassword(string s)
        {
            if (s == null || s.Length == 0) return false;
            return Regex.IsMatch(s, "^[^\\s'\\\\%\"`$]+$");
        }
    }
}
