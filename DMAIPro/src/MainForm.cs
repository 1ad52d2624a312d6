/*
 * Hosts the bot's control panel in a WebView2 control inside a window with a tray icon, and can
 * start hidden in the tray. The constructor restores saved bounds, builds the tray menu and starts
 * a background thread that waits on the "show" and "quit" handles from App.Listen. Init runs once,
 * from HandleCreated on a tray start or from Load otherwise, with initStarted as the guard. It
 * creates the browser environment, wires the page events and sets ready, then OpenPanel checks the
 * bot off the UI thread, starts it if allowed and navigates. The page reports back through
 * '|'-separated web messages that switch language, raise approval notices, set zoom or reopen the
 * panel.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DMAIPro
{
    class MainForm : Form
    {
        readonly WebView2 view = new WebView2();
        readonly NotifyIcon tray = new NotifyIcon();
        CoreWebView2Environment env;
        bool quitting;
        bool hintShown;
        bool ready;
        string zoomPref = "auto";
        string zoomScreen = "";
        /// <summary>
        /// Layout expected by FlashWindowEx; Flash fills cbSize with its marshaled size before the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }
        /// <summary>
        /// CreateDC, GetDeviceCaps and DeleteDC let AutoZoom read a monitor's physical width and
        /// pixel count.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateDC(string driver, string device, string output, IntPtr init);
        [DllImport("gdi32.dll")] static extern int GetDeviceCaps(IntPtr dc, int index);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [DllImport("user32.dll")] static extern int GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        public MainForm()
        {
            Text = "DMAI Pro";
            // Uses the bundled .ico when it exists, else the executable's own icon; any failure
            // keeps the default form icon.
            try { Icon = File.Exists(Path.Combine(App.Root, "src", "assets", "dmaipro.ico")) ? new Icon(Path.Combine(App.Root, "src", "assets", "dmaipro.ico")) : Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.Manual;
            Rectangle b;
            // Default bounds are a centred share of the primary working area, e.g. 1920x1040 gives
            // offset 160,74 and size 1600x891.
            if (!SavedBounds(out b))
            {
                var area = Screen.PrimaryScreen.WorkingArea;
                b = new Rectangle(area.X + area.Width / 12, area.Y + area.Height / 14, area.Width * 5 / 6, area.Height * 6 / 7);
            }
            Bounds = b;
            // Maximized is applied after Bounds, so restoring returns to the saved rectangle.
            if (Prefs.Get("max", "0") == "1") WindowState = FormWindowState.Maximized;
            view.Dock = DockStyle.Fill;
            view.DefaultBackgroundColor = Color.FromArgb(246, 244, 251);
            Controls.Add(view);
            tray.Icon = Icon;
            tray.Text = "DMAI Pro";
            tray.Visible = !App.Quiet;
            tray.DoubleClick += delegate { ShowFront(); };
            tray.BalloonTipClicked += delegate { ShowFront(); };
            BuildMenu();
            // On a tray start the form is kept hidden, so Init starts here after forcing the
            // WebView2 control to exist; initStarted stops the Load handler from running Init a
            // second time.
            HandleCreated += async delegate { if (App.Tray && !initStarted) { initStarted = true; view.CreateControl(); await Init(); } };
            // SaveBounds does nothing until this is set, so a window that never appeared cannot
            // overwrite saved bounds.
            Shown += delegate { shown = true; };
            LocationChanged += delegate
            {
                // Recalculates only for auto zoom and only when the window has moved onto a
                // different screen than AutoZoom last measured.
                if (zoomPref == "auto" && ready && Screen.FromControl(this).DeviceName != zoomScreen) ApplyZoom();
            };
            DpiChanged += delegate { if (ready) BeginInvoke((Action)ApplyZoom); };

            showEv = App.Listen("show");
            quitEv = App.Listen("quit");
            new Thread(delegate()
            {
                var evs = new WaitHandle[] { showEv, quitEv };
                while (true)
                {
                    // Index 0 is "show" and 1 is "quit"; quit ends the loop, and a failing
                    // BeginInvoke after the handle is gone ends it too.
                    int k = WaitHandle.WaitAny(evs);
                    try { if (k == 0) BeginInvoke((Action)ShowFront); else { BeginInvoke((Action)Quit); break; } }
                    catch { break; }
                }
            }) { IsBackground = true }.Start();

            // Normal start path; skipped when HandleCreated already started Init.
            Load += async delegate { if (!initStarted) { initStarted = true; await Init(); } };
        }

        void BuildMenu()
        {
            var m = new ContextMenuStrip();
            m.RightToLeft = Txt.Rtl ? RightToLeft.Yes : RightToLeft.No;
            m.Items.Add(Txt.T("open"), null, delegate { ShowFront(); });
            m.Items.Add(Txt.T("browser"), null, delegate
            {
                // App.BrowserUrl runs on a pool thread and the result is opened back on the UI
                // thread.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    var url = App.BrowserUrl();
                    Ui(delegate { App.OpenExternal(url); });
                });
            });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Txt.T("stop"), null, delegate { StopAsked(); });
            m.Items.Add(Txt.T("close"), null, delegate { Quit(); });
            // BuildMenu runs again after a language change, so the previous menu is disposed once
            // replaced.
            var old = tray.ContextMenuStrip; tray.ContextMenuStrip = m;
            if (old != null) old.Dispose();
        }

        bool initStarted;
        bool shown;
        int waiting;   // bot's pending-approval count, from the page
        EventWaitHandle showEv, quitEv;

        // Start hidden, quietly in the tray. WinForms inspects the window style
        // inside Form.Show, so SetVisibleCore is the only place left that can stop
        // the window from flashing on screen first.
        protected override void SetVisibleCore(bool value)
        {
            if (App.Tray && value)
            {
                // Creating the handle here raises HandleCreated, so Init still starts while the
                // window stays hidden.
                if (!IsHandleCreated) CreateHandle();
                base.SetVisibleCore(false);
                return;
            }
            base.SetVisibleCore(value);
        }

        async Task Init()
        {
            try
            {
                // The browser profile lives under the state folder; env is kept so pop-ups share
                // it.
                Directory.CreateDirectory(Path.Combine(App.StateDir, "webview"));
                var opts = new CoreWebView2EnvironmentOptions(null, null, null, false, null);
                env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.StateDir, "webview"), opts);
                await view.EnsureCoreWebView2Async(env);
            }
            catch (Exception e)
            {
                App.Log("WebView2 did not start: " + e.Message);
                MessageBox.Show(this, e.Message, "DMAI Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Set so OnFormClosing really closes instead of hiding the window.
                quitting = true;
                Close();
                return;
            }

            CoreWebView2 web = view.CoreWebView2;
            // Developer tools only when the variable is exactly "1"; pop-ups copy this setting.
            web.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("DMAIPRO_DEVTOOLS") == "1";
            web.Settings.IsStatusBarEnabled = false;
            web.Settings.IsZoomControlEnabled = true;
            web.Settings.AreDefaultContextMenusEnabled = true;

            web.DocumentTitleChanged += delegate
            {
                string t = web.DocumentTitle;
                // Empty titles, or ones that start like a URL, fall back to the app name.
                Text = string.IsNullOrEmpty(t) || t.StartsWith("http") ? "DMAI Pro" : t;
            };

            web.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // The bot's own origin and data:/about: pages stay in the panel.
                if (App.OwnOrigin(e.Uri) || e.Uri.StartsWith("data:") || e.Uri.StartsWith("about:")) return;
                e.Cancel = true;          // external links open in the default browser, never here
                App.OpenExternal(e.Uri);
            };
            web.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // Cancelled navigations, such as external links stopped above, are excluded so
                // they do not replace the panel with the down page.
                if (!e.IsSuccess && App.OwnOrigin(web.Source) && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    Down();
            };
            web.NewWindowRequested += NewWindow;
            web.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // Non-string messages make TryGetWebMessageAsString throw; they are ignored.
                string m = null; try { m = e.TryGetWebMessageAsString(); } catch { }
                if (m != null) Message(m);
            };
            web.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
            {
                // Other origins get default handling; for the own origin only clipboard read and
                // notifications are granted, other kinds untouched.
                if (!App.OwnOrigin(e.Uri)) return;
                if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead ||
                    e.PermissionKind == CoreWebView2PermissionKind.Notifications)
                    e.State = CoreWebView2PermissionState.Allow;
            };
            web.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
            {
                App.Log("page process failed: " + e.ProcessFailedKind);
                // A crashed or hung renderer is reloaded; other failure kinds are only logged.
                try { if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                          e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) web.Reload(); }
                catch { }
            };

            // Set only after all handlers are wired; Down and the zoom paths check it before
            // touching CoreWebView2.
            ready = true;
            OpenPanel();
        }

        // Off the UI thread.
        void OpenPanel()
        {
            // App.Up and the start wait block, so they run on a pool thread and every view access
            // goes through Ui.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool up = App.Up();
                if (!up)
                {
                    // With NoStart set, a stopped bot just shows the down page.
                    if (App.NoStart) { Ui(Down); return; }
                    Ui(delegate { view.CoreWebView2.NavigateToString(Txt.Page(Txt.T("starting"), Txt.T("starting2"), true, false)); });
                    bool started = App.StartBot();
                    // Polls once a second, after each sleep, for at most 240 tries (about four
                    // minutes), and only if StartBot reported success.
                    for (int i = 0; started && i < 240 && !up; up = App.Up(), i++) Thread.Sleep(1000);
                    if (!up) { App.Log("the bot did not answer after starting"); Ui(delegate { view.CoreWebView2.NavigateToString(Txt.Page(Txt.T("down"), Txt.T("nostart"), false, true)); }); return; }
                }
                Ui(delegate { view.CoreWebView2.Navigate(App.LaunchUrl()); });
            });
        }

        void Down()
        {
            // Before Init finishes there is no CoreWebView2 to navigate.
            if (ready)
                view.CoreWebView2.NavigateToString(Txt.Page(Txt.T("down"), Txt.T("down2"), false, true));
        }

        /// <summary>
        /// Posts to the UI thread; dropped silently if the handle is not created or already gone.
        /// </summary>
        void Ui(Action a) { try { if (IsHandleCreated) BeginInvoke(a); } catch { } }

        void Message(string m)
        {
            // At most three parts, so the notice text in p[2] may itself contain '|', e.g.
            // "waiting|3|Three items await".
            string[] p = m.Split(new char[] { '|' }, 3);
            if (p[0] == "hello" && p.Length > 1)
            {
                // Only fa, ar and en are accepted, and the menu is rebuilt only when the language
                // actually changes.
                if ((p[1] == "fa" || p[1] == "ar" || p[1] == "en") && p[1] != App.Lang)
                {
                    App.Lang = p[1]; Prefs.Set("lang", p[1]); BuildMenu();
                }
            }
            else if (p[0] == "waiting" && p.Length > 2)
            {
                // An unparsable count becomes 0. Only a rise notifies: 2 to 3 alerts, 3 to 1 just
                // resets the baseline.
                int n; int.TryParse(p[1], out n);
                if (n > waiting)
                {
                    // The user counts as away when the window is hidden, minimized or not the
                    // active form.
                    bool back = !Visible || WindowState == FormWindowState.Minimized || ActiveForm != this;
                    if (back && !App.Quiet)
                    {
                        tray.ShowBalloonTip(8000, "DMAI Pro", p[2], ToolTipIcon.Info);
                        Flash();
                    }
                    App.Log("waiting: " + n + (back ? " (notified)" : " (window in front)"));
                }
                waiting = n;
            }
            else if (p[0] == "zoom" && p.Length > 1)
            {
                zoomPref = p[1];
                ApplyZoom();
            }
            else if (p[0] == "start")
                OpenPanel();
        }

        void ApplyZoom()
        {
            double z = 1.0;
            // A fixed value must parse in invariant culture and lie in 0.5 to 3.0, else 1.0:
            // "1.25" gives 125%, "5" gives 100%.
            if (zoomPref == "auto")
                z = AutoZoom();
            else if (!double.TryParse(zoomPref, NumberStyles.Float, CultureInfo.InvariantCulture, out z) || z < 0.5 || z > 3.0)
                z = 1.0;
            try
            {
                // Changes and logs only on a real difference, so repeated calls stay quiet.
                if (Math.Abs(view.ZoomFactor - z) > 0.001)
                {
                    view.ZoomFactor = z;
                    App.Log("panel size: " + (zoomPref == "auto" ? "auto " : "") + Math.Round(z * 100) + "%");
                }
            }
            catch { }
        }

        // Scaling follows the screen the window is on: its physical width, its pixels
        // and the window's DPI. A screen that reports a nonsense size stays at 1:1.
        double AutoZoom()
        {
            try
            {
                Screen sc = Screen.FromControl(this);
                // Remembered so LocationChanged can tell when the window reaches another screen.
                zoomScreen = sc.DeviceName;
                IntPtr dc = CreateDC(sc.DeviceName, null, null, IntPtr.Zero);
                if (dc == IntPtr.Zero) return 1;
                int mm = GetDeviceCaps(dc, 4);      // HORZSIZE, millimeters
                int px = GetDeviceCaps(dc, 118);    // DESKTOPHORZRES
                DeleteDC(dc);
                // Falls back to the screen's reported width when the device gives no pixel count.
                if (px <= 0) px = sc.Bounds.Width;
                int dpi = 96;
                try { dpi = GetDpiForWindow(Handle); } catch { }
                if (dpi <= 0) dpi = 96;
                // Widths outside 100 to 2500 mm are treated as nonsense and stay at 1:1.
                if (mm < 100 || mm > 2500) return 1;
                // Example: 344 mm, 1920 px, 96 dpi gives 1920 wide, about 141.8 page px per inch,
                // z = 141.8/110 = 1.289, capped by 1920/1000, rounded to 1.30.
                double widthAt96dpi = px * 96.0 / dpi;
                double physical = widthAt96dpi / (mm / 25.4);
                double z = physical <= 120.0 ? 1.0 : Math.Min(2.0, physical / 110.0);
                // The cap keeps at least 1000 page pixels across the screen.
                z = Math.Max(1.0, Math.Min(z, widthAt96dpi / 1000.0));   // never below 1:1 pixels
                // Rounds to the nearest 0.05 step.
                z = Math.Round(z * 20) / 20;
                App.Log("screen: " + mm + " mm, " + px + " px, " + dpi + " dpi -> " + Math.Round(physical) + " page px per inch, auto size " + Math.Round(z * 100) + "%");
                return z;
            }
            catch { return 1; }
        }

        async void NewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Blank or empty requests get WebView2's default handling.
            if (e.Uri == "about:blank" || string.IsNullOrEmpty(e.Uri)) return;
            if (!App.OwnOrigin(e.Uri)) { e.Handled = true; App.OpenExternal(e.Uri); return; }
            // Own-origin /api/ links are taken as downloads and clicked as a download anchor in
            // the main page instead of opening a window.
            if (new Uri(e.Uri).AbsolutePath.StartsWith("/api/"))
            {
                e.Handled = true;   // the download stays in the panel
                try { await view.CoreWebView2.ExecuteScriptAsync("(function(){var a=document.createElement('a');a.href=" + JsString(e.Uri) + ";a.download='';document.body.appendChild(a);a.click();a.remove();})()"); }
                catch (Exception ex) { App.Log("download: " + ex.Message); }
                return;
            }
            // The deferral holds the request open while the pop-up's browser is created
            // asynchronously; finally completes it on every path.
            var defer = e.GetDeferral();
            try
            {
                var popup = new Form();
                popup.Text = "DMAI Pro";
                popup.Icon = Icon;
                // Pop-ups are at most 1000x800 and never larger than the main window.
                popup.Size = new Size(Math.Min(1000, Width), Math.Min(800, Height));
                popup.StartPosition = FormStartPosition.CenterParent;
                var child = new WebView2();
                child.Dock = DockStyle.Fill;
                popup.Controls.Add(child);
                popup.Show(this);
                // Uses the main environment, so the pop-up shares the same profile.
                await child.EnsureCoreWebView2Async(env);
                child.CoreWebView2.Settings.AreDevToolsEnabled = view.CoreWebView2.Settings.AreDevToolsEnabled;
                child.CoreWebView2.DocumentTitleChanged += delegate { popup.Text = child.CoreWebView2.DocumentTitle; };
                child.CoreWebView2.WindowCloseRequested += delegate { popup.Close(); };
                child.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e2)
                {
                    // Same link rule as the main view: foreign links go to the default browser.
                    if (!App.OwnOrigin(e2.Uri) && !e2.Uri.StartsWith("about:") && !e2.Uri.StartsWith("data:")) { e2.Cancel = true; App.OpenExternal(e2.Uri); }
                };
                // Hands the new browser to the opener so the page's window object points at it.
                e.NewWindow = child.CoreWebView2;
                e.Handled = true;
            }
            catch (Exception ex) { App.Log("pop-up: " + ex.Message); e.Handled = true; App.OpenExternal(e.Uri); }
            finally { defer.Complete(); }
        }

        /// <summary>
        /// Builds a double-quoted JavaScript literal: escapes quote and backslash, drops chars
        /// below 0x20, so a"b\c becomes "a\"b\\c".
        /// </summary>
        static string JsString(string v)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in v) { if (c < 0x20) continue; if (c == '"' || c == '\\') sb.Append('\\'); sb.Append(c); }
            return sb.Append('"').ToString();
        }

        void StopAsked()
        {
            // Brings the window forward so the question appears over a visible owner.
            ShowFront();
            var rtl = Txt.Rtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : (MessageBoxOptions)0;
            // The default button is No; any answer other than Yes cancels.
            if (MessageBox.Show(this, Txt.T("stopq"), "DMAI Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, rtl) != DialogResult.Yes) return;
            // StopBot may block, so it runs on a pool thread before the down page is shown.
            ThreadPool.QueueUserWorkItem(delegate { App.StopBot(); Ui(Down); });
        }

        public void ShowFront()
        {
            App.Tray = false;   // open at the last size and position after a tray start
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = Prefs.Get("max", "0") == "1" ? FormWindowState.Maximized : FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        void Quit()
        {
            quitting = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!quitting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;    // x hides; only the context menu closes
                SaveBounds();
                Hide();
                // The hint balloon appears only once per run.
                if (!hintShown) { hintShown = true; tray.ShowBalloonTip(6000, "DMAI Pro", Txt.T("hidden"), ToolTipIcon.Info); }
            }
            else
            {
                // Real close: bounds are saved and the tray icon is removed so it does not linger.
                SaveBounds();
                tray.Visible = false;
                tray.Dispose();
                base.OnFormClosing(e);
            }
        }

        bool SavedBounds(out Rectangle r)
        {
            r = Rectangle.Empty;
            string[] p = Prefs.Get("bounds", "").Split(',');
            int x, y, w, h;
            // Needs exactly four integers with width at least 400 and height at least 300.
            if (p.Length != 4 || !int.TryParse(p[0], out x) || !int.TryParse(p[1], out y) ||
                !int.TryParse(p[2], out w) || !int.TryParse(p[3], out h) || w < 400 || h < 300) return false;
            r = new Rectangle(x, y, w, h);
            // Bounds are accepted only if they touch some screen's working area, so a position on
            // a missing monitor falls back to the default.
            foreach (Screen s in Screen.AllScreens) if (s.WorkingArea.IntersectsWith(r)) return true;
            return false;
        }

        void SaveBounds()
        {
            if (!shown) return;
            // RestoreBounds keeps the normal-size rectangle while maximized or minimized.
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Prefs.Set("bounds", b.X + "," + b.Y + "," + b.Width + "," + b.Height);
            Prefs.Set("max", WindowState == FormWindowState.Maximized ? "1" : "0");
        }

        void Flash()
        {
            // Hidden windows and those without a handle are not flashed.
            if (!IsHandleCreated || !Visible) return;
            var fw = new FLASHWINFO()
            {
                hwnd = Handle,
                dwFlags = 0x00000003 | 0x0000000C,  // ALL | TIMERNOFG
                uCount = 5, dwTimeout = 0
            };
            fw.cbSize = (uint)Marshal.SizeOf(fw);
            FlashWindowEx(ref fw);
        }
    }
}
