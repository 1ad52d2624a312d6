/*
 * Starts the desktop shell. It parses the command line, then reads the bot's settings from a
 * development file, the process environment and the installer's .env. It checks the WebView2 SDK
 * files against fixed SHA-256 hashes, then answers --check or --quit, hands off to a copy that is
 * already running, or opens the panel. A named mutex and named events keyed by a hash of Root keep
 * one copy per install and let later runs signal it; without the SDK or runtime, the panel opens
 * in an Edge app window or the default browser. App keeps all shared state in static fields, so
 * ReadEnv must run before anything reads AdminPort, DataDir or LogsDir.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WinFormsApp = System.Windows.Forms.Application;

namespace DMAIPro
{
    // The only things between the bot and the user's eyes.
    static class App
    {
        public static string Root;      // the DMAI Pro folder
        public static string DataDir;   // where the bot's data live (SETTINGS §12)
        public static string LogsDir;   // next to the data folder: <shell>\data → <shell>\logs
        public static string PkgDir;    // where the WebView2 SDK files are kept
        public static string Hash;      // twelve hex characters of the Root folder's hash
        public static string StateDir;  // where the language and the front-end store are kept, separate for each copy
        /// <summary>
        /// NoStart comes from --nostart and makes StartBot report false without launching anything.
        /// Tray comes from --tray: a second run then stays silent and Fallback opens no window.
        /// SdkOk gates the assembly resolver.
        /// </summary>
        public static bool NoStart, Tray, SdkOk;

        [STAThread]
        static int Main(string[] args)
        {
            // Arguments are matched by exact prefix. --root= needs at least one character after it
            // once quotes are stripped, and a path GetFullPath rejects leaves Root null, so the
            // program's own folder is used.
            foreach (string a in args)
            {
                if (a.StartsWith("--root=") && a.Trim('"').Length > 7)
                {
                    try { Root = Path.GetFullPath(a.Substring(7).Trim('"')); } catch { Root = null; }
                }
                else if (a.StartsWith("--port=")) { int n; if (int.TryParse(a.Substring(7), out n)) AdminPort = -n; } // internal test only
                else if (a == "--nostart") NoStart = true;
                else if (a == "--tray") Tray = true;
            }
            if (Root == null) Root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            PkgDir = Path.Combine(Root, "packages", "desktop");

            // The SDK files are looked for here, beside this file, once they have been found genuine.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
            {
                // Only the simple name is kept, so any requested version maps to the same-named
                // file in PkgDir; returning null lets normal loading fail.
                string n = new AssemblyName(e.Name).Name + ".dll";
                string p = Path.Combine(PkgDir, n);
                // SdkOk is still false while ReadEnv and SdkGenuine run, so nothing is loaded from
                // PkgDir before every hash has been compared.
                return (SdkOk && File.Exists(p)) ? Assembly.LoadFrom(p) : null;
            };
            // ReadEnv sets LogsDir; until then Log has no folder, its Path.Combine throws inside
            // its own catch, and nothing is written.
            ReadEnv();
            SdkOk = SdkGenuine();   // checked against the fixed list in SdkPins.cs, before anything else

            // Lowercasing gives paths that differ only in letter case the same Hash, so they share
            // one mutex, one set of events and one StateDir.
            Hash = ShortHash(Root.ToLowerInvariant());
            StateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DMAIPro", "desktop-" + Hash);
            try { Directory.CreateDirectory(StateDir); } catch { }
            // A saved lang wins; otherwise the Windows UI language is used, limited to fa, ar or
            // en.
            Lang = Prefs.Get("lang", WindowsLang());

            // --check and --quit are handled before the mutex, so they work while another copy
            // holds it; whichever appears first in args decides.
            foreach (string a in args)
            {
                if (a == "--check") return SdkOk ? Check() : CheckSdkChanged();
                if (a == "--quit") { Signal("quit"); return 0; }
            }
            bool first;
            // The mutex is requested as owned, and first is true only in the process that created
            // it, so only that process goes on to the UI.
            var one = new Mutex(true, "Local\\DMAIPro-desktop-" + Hash, out first);
            if (!first)
            {
                if (!Tray) Signal("show");   // a second run only brings it to the front
                return 0;
            }
            try
            {
                // The visual-style and text-rendering defaults must be set before any form is
                // created.
                WinFormsApp.EnableVisualStyles();
                WinFormsApp.SetCompatibleTextRenderingDefault(false);
                // With this handler attached, an exception on the UI thread is only logged and
                // Windows Forms shows no error dialog of its own.
                WinFormsApp.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
                {
                    Log("error: " + e.Exception);
                };
                if (!SdkOk)
                {
                    Log("the WebView2 SDK files in packages\\desktop are not the pinned ones: not loaded — the panel opens without them");
                    return Fallback();
                }
                return Run();
            }
            finally { GC.KeepAlive(one); }
        }

        // The SDK files must exist and must be the exact ones pinned in SdkPins.cs —
        // otherwise the loader does not touch them and the bot still runs without them.
        static bool SdkGenuine()
        {
            // Each entry of SdkPins.Files is read as a file name and an expected lowercase hex
            // SHA-256. The first missing or different file ends the check with false, and any read
            // error also gives false.
            try
            {
                foreach (string[] f in SdkPins.Files)
                {
                    string p = Path.Combine(PkgDir, f[0]);
                    if (!File.Exists(p)) return false;
                    var sb = new StringBuilder();
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream fs = File.OpenRead(p))
                    foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                    if (sb.ToString() != f[1]) { Log("changed SDK file: " + f[0]); return false; }
                }
                return true;
            }
            catch (Exception e) { Log("the SDK files could not be checked: " + e.Message); return false; }
        }

        /// <summary>
        /// Used for --check when the SDK files failed their hashes. It prints the same JSON fields
        /// as Check, with ok and sdk false and error sdk_changed, without calling into WebView2,
        /// and exits with 1.
        /// </summary>
        static int CheckSdkChanged()
        {
            Console.Out.Write("{\"ok\":false,\"webview2\":null,\"sdk\":false,\"port\":" + AdminPort +
                ",\"up\":" + (Up() ? "true" : "false") + ",\"lang\":\"" + Lang + "\",\"error\":\"sdk_changed\"}");
            Console.Out.Flush();
            return 1;
        }

        /// <summary>
        /// NoInlining keeps Run separate from Main, so the WebView2 types it names are resolved
        /// only when Run itself is compiled, after SdkOk has been set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Run()
        {
            string v = null;
            try
            {
                // The loader is taken from the package folder beside Root.
                CoreWebView2Environment.SetLoaderDllFolderPath(PkgDir);
                // Any exception here leaves v null, and that sends the program to Fallback.
                v = CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception e) { Log("WebView2 runtime not available: " + e.Message); }
            if (v == null) return Fallback();
            Log("start (WebView2 " + v + ", port " + AdminPort + ")");
            // Blocks in the message loop until the form closes; the 0 returned afterwards becomes
            // the process exit code.
            WinFormsApp.Run(new MainForm());
            Log("end");
            return 0;
        }

        // ---- the configuration: the same rules as installer.ps1 ----

        static void ReadEnv()
        {
            // Values are merged by precedence: the development file first, then ADMIN_PORT and
            // IGBOT_DATA_DIR from the process environment, then anything still missing from
            // Root\.env. A key once set is never overwritten by a later source.
            var vals = new Dictionary<string, string>();
            // The development file kept next to the test folder is read first; when it is not there, the
            // single *-dev.env written for a test environment is used instead (SETTINGS §12.2, BOT-SHELL §9).
            string f = Path.Combine(Path.GetDirectoryName(Root.TrimEnd('\\')) ?? Root, "dev", "dmaipro-dev.env");
            if (!File.Exists(f))
            {
                try
                {
                    var same = new List<string>();
                    // GetFiles throws when the dev folder does not exist, leaving f at the missing
                    // file, which ReadEnvFile ignores. Zero or several matching files also leave f
                    // unchanged, so no development values are read.
                    foreach (string p in Directory.GetFiles(Path.GetDirectoryName(f), "*-dev.env"))
                        using (var r = new StreamReader(p))
                            if ((r.ReadLine() ?? "").StartsWith("# The development / test environment")) same.Add(p);
                    if (same.Count == 1) f = same[0];   // installed alongside other versions: only the one for this folder counts
                }
                catch { }
            }
            ReadEnvFile(f, vals, true);   // the development file wins; the fixed file is only what the installer wrote
            foreach (string k in new[] { "ADMIN_PORT", "IGBOT_DATA_DIR" })
            {
                string v = Environment.GetEnvironmentVariable(k);
                if (!string.IsNullOrEmpty(v) && !vals.ContainsKey(k)) vals[k] = v;
            }
            // A separate dictionary lets .env fill only keys that no earlier source set.
            var fixd = new Dictionary<string, string>();
            ReadEnvFile(Path.Combine(Root, ".env"), fixd, false);
            foreach (var kv in fixd) if (!vals.ContainsKey(kv.Key)) vals[kv.Key] = kv.Value;

            // A negative AdminPort means --port was given: --port=9000 was stored as -9000, is
            // flipped back to 9000 here, and ADMIN_PORT is then ignored. Otherwise a missing or
            // non-numeric ADMIN_PORT keeps 8001.
            if (AdminPort < 0) AdminPort = -AdminPort;   // a test only; the real port is never changed
            else { int n; if (vals.ContainsKey("ADMIN_PORT") && int.TryParse(vals["ADMIN_PORT"], out n)) AdminPort = n; }
            // Without IGBOT_DATA_DIR the data folder is Root\data.
            DataDir = vals.ContainsKey("IGBOT_DATA_DIR") ? vals["IGBOT_DATA_DIR"] : Path.Combine(Root, "data");
            LogsDir = Path.Combine(Path.GetDirectoryName(DataDir.TrimEnd('\\')) ?? Root, "logs");
        }

        /// <summary>
        /// Blank lines, lines starting with #, and lines with no = or with = first are skipped. Key
        /// and value are trimmed and any outer quotes stripped, so ADMIN_PORT = "8002" gives 8002.
        /// Empty values are dropped so they cannot blank a key, and a later line replaces an
        /// earlier one with the same key. A missing file or read error leaves vals as it was.
        /// </summary>
        static void ReadEnvFile(string file, Dictionary<string, string> vals, bool dev)
        {
            try
            {
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string t = line.Trim();
                    int eq = t.IndexOf('=');
                    if (t.StartsWith("#") || eq < 1) continue;
                    string k = t.Substring(0, eq).Trim(), v = t.Substring(eq + 1).Trim().Trim('"', '\'');
                    // the development file's data folder is relative to the shell folder, like installer.ps1's
                    if (dev && k == "IGBOT_DATA_DIR" && v.Length > 0 && !Path.IsPathRooted(v))
                        v = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), v));
                    if (v.Length > 0) vals[k] = v;
                }
            }
            catch { }
        }

        // ---- the panel and the bot ----

        public static int AdminPort = 8001;
        public static readonly bool Quiet = Environment.GetEnvironmentVariable("DMAIPRO_TEST_QUIET") == "1";   // test only
        public static string PanelUrl { get { return "http://127.0.0.1:" + AdminPort + "/"; } }

        // The panel's launch address with the key from keys\launch.key; the plain address is returned
        // when the key is missing or cannot be read (SETTINGS §12.3, App. C §14.2.5).
        public static string LaunchUrl()
        {
            // The key is trimmed and used only if it has 20 to 100 characters. It is escaped
            // because it goes into the query string; a missing or out-of-range key, or a read
            // error, gives PanelUrl.
            try
            {
                string kf = Path.Combine(DataDir, "keys", "launch.key");
                if (File.Exists(kf))
                {
                    string key = File.ReadAllText(kf, Encoding.ASCII).Trim();
                    if (key.Length >= 20 && key.Length <= 100) return PanelUrl + "launch?k=" + Uri.EscapeDataString(key);
                }
            }
            catch (Exception e) { Log("launch key not read: " + e.Message); }
            return PanelUrl;
        }

        // One-time address of the panel for an outside browser: the key is exchanged for a code at once,
        // and an address without one is returned when that is not possible.
        // The key itself travels in a header, not in the address: the request is made from this program,
        // so the key never passes through a browser.
        public static string BrowserUrl()
        {
            try
            {
                string kf = Path.Combine(DataDir, "keys", "launch.key");
                if (!File.Exists(kf)) return PanelUrl;
                string key = File.ReadAllText(kf, Encoding.ASCII).Trim();
                if (key.Length < 20 || key.Length > 100) return PanelUrl;
                // POST with an empty body, a five-second timeout and no proxy, so the request goes
                // straight to the local panel.
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(PanelUrl + "launch/code");
                rq.Method = "POST"; rq.Timeout = 5000; rq.Proxy = null; rq.ContentLength = 0;
                rq.Headers["X-DMAIPro-Launch"] = key;
                using (var resp = rq.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // Only a code of 20 to 100 letters, digits, underscores or hyphens is taken,
                    // so it goes into the address unescaped. Any other reply, an HTTP error or a
                    // timeout falls through to PanelUrl.
                    Match m = Regex.Match(sr.ReadToEnd(), "\"code\"\\s*:\\s*\"([A-Za-z0-9_-]{20,100})\"");
                    if (m.Success) return PanelUrl + "launch?c=" + m.Groups[1].Value;
                }
            }
            catch (Exception e) { Log("one-time code not had: " + e.Message); }
            return PanelUrl;
        }

        // The address that may be opened on this computer at all: only this bot's own panel address.
        public static bool OwnOrigin(string uri)
        {
            // All four must hold: an absolute URI, plain http, the configured port and a loopback
            // host. https on the same port gives false, and so does a link without a port, since
            // http then defaults to 80.
            Uri u;
            return Uri.TryCreate(uri, UriKind.Absolute, out u) && u.Scheme == "http"
                && u.Port == AdminPort && (u.Host == "127.0.0.1" || u.Host == "localhost");
        }

        /// <summary>
        /// Takes the first six bytes of the SHA-256 of the UTF-8 text as two lowercase hex digits
        /// each: twelve characters.
        /// </summary>
        static string ShortHash(string s)
        {
            using (SHA256 m = SHA256.Create())
            {
                byte[] h = m.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder();
                for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        static string WindowsLang()
        {
            // Any UI language but Persian or Arabic maps to en.
            string l = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return (l == "fa" || l == "ar") ? l : "en";
        }

        // Tested with a request, not with a port listening: the panel counts as up when anything
        // answers there (SETTINGS §12.1).
        public static bool Up()
        {
            // Requests api/auth/state with a three-second timeout and no proxy. Any response,
            // success or HTTP error, counts as up; a refused connection or a timeout comes as a
            // WebException without a response and counts as down.
            try
            {
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(PanelUrl + "api/auth/state");
                rq.Timeout = 3000; rq.Proxy = null;
                using (rq.GetResponse()) { return true; }
            }
            catch (WebException w) { return w.Response != null; }   // even the locked panel answers 401
            catch { return false; }
        }

        // The installer's commands, the same ones installer.ps1 runs at the end.
        public static bool StartBot()
        {
            // Under --nostart, callers see the same false as a failed start.
            if (NoStart) return false;
            string ps1 = Path.Combine(Root, "scripts", "start.ps1");
            if (!File.Exists(ps1)) { Log("start.ps1 not found"); return false; }
            try
            {
                // Runs start.ps1 through Windows PowerShell from the system folder, hidden and
                // bypassing the execution policy. true means only that the process was launched,
                // not that the panel answers; Fallback polls Up for that.
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ps1 + "\" -Background -NoBrowser -IfNeeded")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Root });
                Log("start.ps1 started");
                return true;
            }
            catch (Exception e) { Log("start failed: " + e.Message); return false; }
        }

        // What opens outside may only be an ordinary link from a reply — never a local file
        // or a protocol the browser hands on to some other program.
        public static bool SafeExternal(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            // && binds tighter than ||, so this accepts http or https with a host, or any mailto
            // link; file, javascript and every other scheme give false.
            return (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && !string.IsNullOrEmpty(u.Host)
                || u.Scheme == Uri.UriSchemeMailto;
        }

        public static void OpenExternal(string url)
        {
            // A rejected link is logged cut to 80 characters.
            if (!SafeExternal(url)) { Log("not opened (only http, https and mailto links open outside): " + (url == null ? "" : url.Substring(0, Math.Min(80, url.Length)))); return; }
            // The shell receives the parsed URI's AbsoluteUri, not the raw text.
            try { Process.Start(new ProcessStartInfo(new Uri(url).AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception e) { Log("open failed: " + e.Message); }
        }

        public static void StopBot()
        {
            string ps1 = Path.Combine(Root, "scripts", "stop.ps1");
            try
            {
                // Blocks the caller for up to 60 seconds while stop.ps1 runs. The log line is
                // written whether or not the script finished in that time.
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ps1 + "\"")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Root }).WaitForExit(60000);
                Log("stopped by the owner");
            }
            catch (Exception e) { Log("stop failed: " + e.Message); }
        }

        // Without the SDK: an Edge window in app mode for the panel; Tray then opens nothing (SETTINGS §12.1).
        static int Fallback()
        {
            // If nothing answers and start.ps1 was launched, Up is polled once a second up to 120
            // times: about two minutes, plus each request's timeout. The panel opens afterwards
            // even if it never came up.
            if (!Up() && StartBot())
                for (int i = 0; i < 120 && !Up(); i++) Thread.Sleep(1000);
            string edge = null;
            string[] bases = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                               Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) };
            foreach (string b in bases)
            {
                // The 32-bit Program Files folder is tried first.
                string p = Path.Combine(b, "Microsoft\\Edge\\Application\\msedge.exe");
                if (File.Exists(p)) { edge = p; break; }
            }
            if (Tray) return 0;   // the panel opens only when told to
            if (edge != null)
            {
                try
                {
                    // A user data folder under StateDir keeps this window's profile apart from the
                    // user's normal Edge profile and apart from other installs.
                    Process.Start(edge, "--app=" + BrowserUrl() + " --user-data-dir=\"" + Path.Combine(StateDir, "edge") + "\" --no-first-run");
                    Log("fallback: Edge app window");
                    return 0;
                }
                catch { }
            }
            // Reached when Edge is missing or failed to start; BrowserUrl always returns an http
            // address, so it passes SafeExternal.
            OpenExternal(BrowserUrl());
            Log("fallback: the default browser");
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Check()
        {
            // Prints one JSON line for --check. ok is true only when a runtime version was found
            // and all three SDK files exist. error holds the exception type name when the runtime
            // lookup threw, and the exit code follows ok.
            string v = null, err = null;
            try { CoreWebView2Environment.SetLoaderDllFolderPath(PkgDir); v = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch (Exception e) { err = e.GetType().Name; }
            // The three SDK files must be there too — without any of them the panel window does not open.
            bool sdk = File.Exists(Path.Combine(PkgDir, "Microsoft.Web.WebView2.Core.dll")) &&
                File.Exists(Path.Combine(PkgDir, "Microsoft.Web.WebView2.WinForms.dll")) &&
                File.Exists(Path.Combine(PkgDir, "WebView2Loader.dll"));
            Console.Out.Write("{\"ok\":" + (v != null && sdk ? "true" : "false") +
                ",\"webview2\":" + (v == null ? "null" : "\"" + v + "\"") +
                ",\"sdk\":" + (sdk ? "true" : "false") +
                ",\"port\":" + AdminPort + ",\"up\":" + (Up() ? "true" : "false") +
                ",\"lang\":\"" + Lang + "\"" + (err != null ? ",\"error\":\"" + err + "\"" : "") + "}");
            Console.Out.Flush();
            return v != null && sdk ? 0 : 1;
        }

        static void Signal(string what)
        {
            // If no running copy has created the event, OpenExisting throws and the signal is
            // dropped.
            try { using (var e = EventWaitHandle.OpenExisting("Local\\DMAIPro-desktop-" + Hash + "-" + what)) e.Set(); }
            catch { }
        }

        /// <summary>
        /// Creates or opens the named event that Signal sets, with the same prefix as the mutex;
        /// auto-reset releases one waiter per Set and then returns to unsignaled.
        /// </summary>
        public static EventWaitHandle Listen(string what) { return new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\DMAIPro-desktop-" + Hash + "-" + what); }

        public static void Log(string m)
        {
            try
            {
                // The folder is created on every call, and every failure is swallowed, so logging
                // can never stop the program.
                Directory.CreateDirectory(LogsDir);
                File.AppendAllText(Path.Combine(LogsDir, "desktop.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// English until Main loads the saved or Windows language; Txt reads it to pick strings and
        /// the page direction.
        /// </summary>
        public static string Lang = "en";
    }

    // The tiny settings file: language and the front-end memory (SETTINGS §12.1)
    static class Prefs
    {
        /// <summary>
        /// prefs.txt lives in StateDir, so each install keeps its own settings; StateDir must be
        /// set before the first call.
        /// </summary>
        static string File { get { return Path.Combine(App.StateDir, "prefs.txt"); } }

        /// <summary>
        /// Each line is split at its first =, so values may contain =. A leading byte order mark is
        /// removed, lines without a key are skipped, and a missing or unreadable file gives an
        /// empty dictionary.
        /// </summary>
        static Dictionary<string, string> Read()
        {
            var d = new Dictionary<string, string>();
            try
            {
                foreach (string ln in System.IO.File.ReadAllLines(File, Encoding.UTF8))
                {
                    string l = ln.TrimStart('\uFEFF');
                    int eq = l.IndexOf('=');
                    if (eq > 0) d[l.Substring(0, eq)] = l.Substring(eq + 1);
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Reads the file on every call; nothing is cached.
        /// </summary>
        public static string Get(string k, string def) { var d = Read(); return d.ContainsKey(k) ? d[k] : def; }

        /// <summary>
        /// Rewrites the whole file from a fresh read with the key added or replaced, as UTF-8
        /// without a BOM and with CRLF lines. A write failure is ignored, so the value is simply
        /// not kept.
        /// </summary>
        public static void Set(string k, string v)
        {
            var d = Read(); d[k] = v;
            var sb = new StringBuilder();
            foreach (var kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            try { System.IO.File.WriteAllText(File, sb.ToString(), new UTF8Encoding(false)); } catch { }
        }
    }
}
