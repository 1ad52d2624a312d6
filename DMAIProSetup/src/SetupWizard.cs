/*
 * Drives a Windows Forms setup window whose single step field, changed through Go, decides which
 * page is built and which buttons show. Go copies the folder and options into one Installer before
 * installing starts on a background thread. That thread reports progress and its outcome back
 * through BeginInvoke, so controls are only touched on the window's thread. An offline run
 * installs from the payload in one pass; an online run installs, then lists the jobs this computer
 * needs, checks free space and downloads them on a second thread under a half-second timer. While
 * either thread runs, step is 3, which blocks closing and turns Cancel into a stop request; the
 * finish field, when set, takes over the Next button so the check, download and final pages chain
 * without new step numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DMAIProSetup
{
    /// <summary>The setup window: welcome → licence → folder → install → check → finish. Installing runs in a
    /// background thread; the window shows its progress.</summary>
    internal class SetupWizard : SetupWindow
    {
        private const string EULA_TEXT =
            "DMAI PRO — END USER LICENCE AGREEMENT\n\n" +
            "Please read this agreement before installing. By installing or using DMAI Pro you accept it.\n\n" +
            "1. THE SOFTWARE\n" +
            "DMAI Pro is a messaging assistant for Instagram, Telegram and WhatsApp that runs on your own computer. It includes\n" +
            "its own AI engines and models, voice reading and tools, and works without sending your customers' messages to any\n" +
            "outside AI service unless you connect one yourself.\n\n" +
            "2. TRIAL AND LICENCE\n" +
            "- You may use every feature free of charge for 7 days from the first start (the trial).\n" +
            "- After the trial, a licence key is needed. A key is issued for one computer (identified by its computer code) and\n" +
            "  for the period written in it. Without a valid key the software becomes read-only: incoming messages are still\n" +
            "  received and kept, but nothing is sent. Your data is never deleted because of the licence.\n" +
            "- You may not share, sell, copy or change licence keys, or try to bypass the licence check.\n\n" +
            "3. YOUR DATA\n" +
            "- Your customers' messages, your settings, your files and your licence stay in the «data» folder on this computer.\n" +
            "  Uninstalling keeps this folder unless you choose to delete it.\n" +
            "- You are responsible for your use of Instagram, Telegram and WhatsApp under their own terms, and for the\n" +
            "  information you give to your customers. Keep regular backups (the app makes encrypted backups).\n\n" +
            "4. AI ANSWERS\n" +
            "The software answers customers with ready answers built from your own information, with flows you build, and with\n" +
            "AI models. AI answers can be wrong. Check what the assistant says, keep your business information up to date, and use\n" +
            "manual approval where accuracy is critical. The publisher is not liable for decisions made from AI answers.\n\n" +
            "5. LAWFUL USE AND THIRD-PARTY SERVICES\n" +
            "- You must use the software only as allowed by the laws that apply to you, including export-control and sanctions\n" +
            "  laws, and by the terms of every outside service you connect (Instagram, WhatsApp, Telegram, payment gateways, cloud AI\n" +
            "  providers, tunnel providers).\n" +
            "- Some outside services are not offered in every country. When a service's own published terms say it is not offered\n" +
            "  in your business's country, the software shows that note, with a link to those terms, on that service's settings\n" +
            "  card. It never hides, changes or disguises your location, never helps to reach a service that is not offered to you,\n" +
            "  and the publisher does not provide, resell or relay any outside service itself: you connect your own accounts and\n" +
            "  keys, and you are responsible for whether you may use them.\n" +
            "- The country, currency, calendar and other regional settings are only for your own business information; they do\n" +
            "  not change what the law or an outside service allows.\n\n" +
            "6. NO WARRANTY\n" +
            "The software is provided «as is», without any warranty. To the extent permitted by law, the publisher is not liable\n" +
            "for any loss arising from its use.\n\n" +
            "7. THIRD-PARTY COMPONENTS (included or downloadable, each under its own licence)\n" +
            "The full licence texts and notices are in docs\\licenses (index: docs\\licenses\\THIRD-PARTY-NOTICES.txt). These\n" +
            "components are not the publisher's work; their licences, not this agreement, govern your rights in them.\n" +
            "Programs:\n" +
            "- Node.js — MIT licence (with the licences of its bundled libraries)\n" +
            "- llama.cpp (llama-server), with libraries built into it (nlohmann/json, cpp-httplib, LLVM OpenMP and others) — MIT licence;\n" +
            "  LLVM OpenMP: Apache 2.0 with LLVM exceptions\n" +
            "- whisper.cpp — MIT licence; SDL2 — zlib licence\n" +
            "- audio.cpp (audiocpp_cli, ShugoAI LLC) — Apache 2.0 licence (the voice replies' local engine; optional package)\n" +
            "- FFmpeg (LGPL build, unmodified ffmpeg.exe) — GNU LGPL version 3 or later; source code and build details in\n" +
            "  docs\\licenses\\FFmpeg-NOTICE.txt\n" +
            "- cloudflared (Cloudflare) — Apache 2.0 licence\n" +
            "- ngrok agent — not shipped with DMAI Pro. An owner who installs it themselves uses it under ngrok, Inc.'s own Terms of Service (https://ngrok.com/tos); DMAI Pro only starts that copy.\n" +
            "- Microsoft Edge WebView2 SDK — BSD 3-clause licence (Microsoft)\n" +
            "- qrcode-generator (Kazuhiko Arase) — MIT licence; fonts Vazirmatn, IBM Plex Sans Arabic and Inter — SIL Open Font\n" +
            "  Licence 1.1\n" +
            "AI models (from each model's official model card):\n" +
            "- Qwen3.5 0.8B, 2B, 4B (with its vision part) and 9B (Alibaba Cloud / Qwen) — Apache 2.0 licence\n" +
            "- Qwen3 Embedding 0.6B (Alibaba Cloud / Qwen) — Apache 2.0 licence\n" +
            "- Gemma 4 E2B and E4B (Google) — Apache 2.0 licence\n" +
            "- Qwen2.5 7B Instruct (Alibaba Cloud / Qwen) — Apache 2.0 licence\n" +
            "- BGE-M3 (BAAI) — MIT licence\n" +
            "- Whisper large-v3-turbo, medium and small (OpenAI) — MIT licence\n" +
            "- MOSS-TTS-Local v1.5 (OpenMOSS) — Apache 2.0 licence (the voice replies' local voice model; downloaded only on the owner's request)\n" +
            "Data: libphonenumber metadata (Google) — Apache 2.0 licence; Unicode CLDR data — Unicode licence v3;\n" +
            "notices in docs\\licenses\\THIRD_PARTY_NOTICES-data.md\n\n" +
            "8. CONTACT\n" +
            "For licence keys, renewals and support, contact your seller.\n";

        /// <summary>
        /// The one installer shared by every page: Go fills its folder and options, the worker
        /// threads run it, and the final and error pages read its Dir, Log and UpgradedFrom
        /// afterwards.
        /// </summary>
        private readonly Installer ins = new Installer();
        private readonly TextBox dir = new TextBox { Left = 28, Top = 30, Width = 478 };
        /// <summary>
        /// Wraps over two lines, hence the fixed height, which is why the next option starts lower.
        /// </summary>
        private readonly CheckBox auto = new CheckBox { Text = "Start DMAI Pro with Windows (recommended — messages are answered whenever the computer is on)", Left = 28, Top = 80, Width = 584, Height = 46, Checked = true };
        private readonly CheckBox desk = new CheckBox { Text = "Desktop shortcut", Left = 28, Top = 132, AutoSize = true, Checked = true };
        private readonly CheckBox menu = new CheckBox { Text = "Start menu shortcuts", Left = 28, Top = 160, AutoSize = true, Checked = true };
        /// <summary>
        /// Kept as a field so its checked state survives leaving and re-entering the licence page.
        /// </summary>
        private readonly CheckBox accept = new CheckBox { Text = "I accept the licence agreement", Left = 28, Top = 306, AutoSize = true };
        /// <summary>
        /// Placed by the final page, which moves it down when the upgrade paragraph is added.
        /// </summary>
        private readonly CheckBox open = new CheckBox { Text = "Open DMAI Pro now", Left = 28, Top = 220, AutoSize = true, Checked = true };
        private ProgressBar bar = new ProgressBar { Left = 28, Top = 150, Width = 584, Height = 22, Maximum = 1000 };
        private Label status = new Label { Left = 28, Top = 182, Width = 584, Height = 70 };
        /// <summary>
        /// Byte count read from the payload; stays 0 in an online, non-light run, and is used for
        /// the disk-space line on the welcome page and for Installer.Check.
        /// </summary>
        private long total;
        /// <summary>
        /// Folder of an existing install, or null; when set, the folder box is locked to it and
        /// texts switch to update wording.
        /// </summary>
        private string existing;
        /// <summary>
        /// Reason the payload cannot be used; when non-null the welcome page shows it and keeps
        /// Next disabled, so no later page can be reached.
        /// </summary>
        private string partsProblem;
        /// <summary>
        /// Current page: 0 welcome, 1 licence, 2 folder, 3 a worker thread is running, 4 final
        /// request, 5 after the final or error page is shown.
        /// </summary>
        private int step;
        /// <summary>
        /// Written by a worker thread and read afterwards on the window's thread through
        /// BeginInvoke; non-null selects the error page.
        /// </summary>
        private string error;
        /// <summary>
        /// When non-null, Next calls this instead of moving to step + 1.
        /// </summary>
        private Action finish;
        /// <summary>
        /// Ensures the check page appears once, whether it was reached from the online path or from
        /// Go(4).
        /// </summary>
        private bool checkShown;
        /// <summary>
        /// Download list from Online.Jobs, filled only after a successful online install.
        /// </summary>
        private List<Job> jobs;

        public SetupWizard()
            : base("DMAI Pro Setup")
        {
            // An online, non-light setup carries no payload to measure, so its size is left at 0
            // and the parts check is skipped.
            if (Online.Active && !Online.Light)
            {
                total = 0;
            }
            else
            {
                try
                {
                    // A readable payload that reports 0 bytes is treated the same as missing parts
                    // next to Setup.exe.
                    Payload.Read(out total);
                    if (total == 0)
                    {
                        partsProblem = "The setup files (DMAIPro.pak.001 …) were not found next to Setup.exe. Copy the whole " +
                                       "DMAIPro-Setup folder and run Setup.exe from inside it.";
                    }
                }
                catch (Exception ex)
                {
                    // Any read failure becomes the shown reason rather than stopping the window
                    // from opening.
                    partsProblem = ex.Message;
                }
            }
            existing = SystemInfo.Installed();
            // An update reuses the installed folder; a fresh install starts from the default path.
            dir.Text = existing ?? @"C:\DMAiPro";
            next.Click += delegate {
                // A pending finish action wins, so the check, download and final pages can hand
                // Next to their own next step.
                if (finish != null) { finish(); return; }
                Go(step + 1);
            };
            back.Click += delegate { Go(step - 1); };
            cancel.Click += delegate {
                // Only during a running worker does Cancel become a confirmed stop request on the
                // installer; on every other page it just closes the window.
                if (step == 3)
                {
                    if (MessageBox.Show(this, "Stop the installation?", "DMAI Pro Setup", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        ins.Cancel = true;
                    }
                }
                else
                {
                    Close();
                }
            };
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (step == 3) e.Cancel = true; }; // the worker still calls on the window
            // Only the licence page ties Next to the checkbox; on other pages its state must not
            // change the button.
            accept.CheckedChanged += delegate { if (step == 1) next.Enabled = accept.Checked; };
            Go(0);
        }

        public void NavigateTo(int s)
        {
            Go(s);
        }

        /// <summary>
        /// Builds the page for step s; the move to 3 is refused and the page kept when the folder
        /// or free space is not acceptable.
        /// </summary>
        private void Go(int s)
        {
            if (s == 3)
            {
                // Trailing backslashes are dropped so "D:\" becomes "D:" and fails the length test
                // below, while "C:\DMAiPro\" becomes "C:\DMAiPro".
                ins.Dir = dir.Text.Trim().TrimEnd('\\');
                // A usable path is rooted, at least three characters and free of invalid
                // characters; "C:" or a relative "DMAiPro" is rejected.
                if (ins.Dir.Length < 3 || !Path.IsPathRooted(ins.Dir) || ins.Dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    MessageBox.Show(this, @"Choose a full folder path, for example C:\DMAiPro", "DMAI Pro Setup");
                    return;
                }
                // A path with a space such as C:\My Apps\DMAiPro is allowed only after the user
                // answers Yes.
                if (ins.Dir.Contains(" ") && MessageBox.Show(this, "A folder path without spaces (like C:\\DMAiPro) is safest. Use this one anyway?", "DMAI Pro Setup", MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    return;
                }
                // A non-null answer is a message explaining what is missing, for example space on
                // the drive; installing then does not start.
                string need = Installer.Check(total, ins.Dir);
                if (need != null)
                {
                    MessageBox.Show(this, need, "DMAI Pro Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // Step is set only after the checks above, so a refused move leaves the folder page
            // and its buttons as they were.
            step = s;
            back.Visible = s == 1 || s == 2;
            next.Enabled = true;
            cancel.Visible = s < 4;
            string ver = SystemInfo.Version();
            if (s == 0)
            {
                // A parts problem takes priority over the Windows check; both are shown in red and
                // either one disables Next.
                string bad = partsProblem ?? (!Environment.Is64BitOperatingSystem || Environment.OSVersion.Version.Major < 10
                    ? "This computer needs 64-bit Windows 10 or 11." : null);
                // The shown disk space is the payload size plus a fixed 2147483648 bytes, so an
                // online run with total 0 shows only that margin.
                Page(existing != null ? "Update DMAI Pro" : "Welcome to DMAI Pro",
                     "Version " + ver,
                     new Control[] { SetupWindow.Para((existing != null ? "DMAI Pro is already installed in " + existing + ". This will update it to version " + ver + ". Your messages, settings and licence are kept.\r\n\r\n" : "This installs DMAI Pro — the Instagram, Telegram and WhatsApp assistant — on this computer.\r\n\r\n") +
                        (Online.Light ? "This setup carries the program, the AI engines and the tools. " +
                         "It checks this computer first, then downloads only the AI models this computer needs, " +
                         "from their official sources (shown before anything big is downloaded; an internet " +
                         "connection is needed). A broken download goes on where it stopped.\r\n\r\n" :
                         Online.Active ? "This is the online setup: it checks this computer first, then downloads only what this computer needs (shown before anything big is downloaded). A broken download goes on where it stopped.\r\n\r\n" :
                         "Everything it needs is in this folder (Setup.exe and its DMAIPro.pak parts): the AI engines " +
                         "and models, voice-message reading and the tools. Nothing is downloaded.\r\n\r\n") +
                        string.Format("Disk space needed: about {0:0.0} GB.  Administrator rights: not needed.\r\n\r\nYou can try every feature free for 7 days (the demo version). The panel opens in English; choose its language (English, Persian or Arabic) on its first page.", SystemInfo.GB(total + 2147483648L)), 0, 250),
                        new Label { Text = bad ?? "", ForeColor = Color.FromArgb(170, 30, 40), Left = 28, Top = 270, Width = 584, Height = 40 } });
                next.Text = "Next >";
                next.Enabled = bad == null;
            }
            else if (s == 1)
            {
                // Built fresh on each visit; only the accept box is reused, so its choice stays
                // when going back and forth.
                TextBox eula = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Left = 28, Top = 0, Width = 584, Height = 296, BackColor = Color.White, Font = DpiScale.CreateFont("Consolas", 9f) };
                eula.Text = Eula();
                Page("Licence agreement", "Please read it before you continue", new Control[] { eula, accept });
                next.Text = "Next >";
                // Going back from the folder page keeps Next enabled only if the licence was
                // already accepted.
                next.Enabled = accept.Checked;
            }
            else if (s == 2)
            {
                Button browse = new Button { Text = "Browse...", Left = 514, Top = 28, Width = 98, Height = 28 };
                browse.Click += delegate {
                    // Starts the dialog in the current folder if it exists, otherwise at the drive
                    // root.
                    using (FolderBrowserDialog f = new FolderBrowserDialog { SelectedPath = Directory.Exists(dir.Text) ? dir.Text : @"C:\", Description = "Choose where to install DMAI Pro" })
                    {
                        if (f.ShowDialog(this) == DialogResult.OK)
                        {
                            // A chosen folder gets a DMAiPro subfolder unless it already ends with
                            // that name, case ignored: D:\Apps becomes D:\Apps\DMAiPro, D:\DMAIPRO
                            // stays as it is.
                            dir.Text = f.SelectedPath.TrimEnd('\\').EndsWith("DMAiPro", StringComparison.OrdinalIgnoreCase) ? f.SelectedPath : Path.Combine(f.SelectedPath, "DMAiPro");
                        }
                    }
                };
                Page("Folder and options", existing != null ? "The installed folder is chosen — your data in it is kept" : "Where DMAI Pro is installed", new Control[] {
                    SetupWindow.Para("Install folder (a fixed place like C:\\DMAiPro is best — not the Desktop, Downloads or OneDrive):", 4, 24),
                    dir, browse, auto, desk, menu });
                // An update must stay in the installed folder, so the path and Browse are locked.
                dir.Enabled = existing == null;
                browse.Enabled = existing == null;
                next.Text = existing != null ? "Update" : "Install";
            }
            else if (s == 3)
            {
                Page(existing != null ? "Updating DMAI Pro" : "Installing DMAI Pro", "Every file is checked against its fingerprint",
                     new Control[] { SetupWindow.Para("Please wait — this takes a few minutes.", 110, 24), bar, status });
                // Next stays off until the worker's outcome moves the window on.
                next.Enabled = false;
                ins.Autostart = auto.Checked;
                ins.Desktop = desk.Checked;
                ins.StartMenu = menu.Checked;
                // Opening is left to the Finish button and its own checkbox.
                ins.Open = false;
                // Called from the worker thread, so the update is posted to the window; a fraction
                // of 0.42 sets the bar to 420, and values outside 0–1 are clamped to 0 or 1000.
                ins.Progress = delegate(string m, double p)
                {
                    BeginInvoke(new Action(delegate { status.Text = m; bar.Value = Math.Max(0, Math.Min(1000, (int)(p * 1000))); }));
                };
                new Thread(delegate()
                {
                    // Read once so the same path is taken both in the worker and in the handler it
                    // posts at the end.
                    bool online = Online.Active;
                    try
                    {
                        if (online)
                        {
                            // In the online path the installer is prepared and installed without
                            // the payload Run call, and downloads come later.
                            ins.WantFiles = true;
                            Online.Prepare(ins);
                            ins.Install();
                        }
                        else
                        {
                            ins.Run();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure ends the run; the message goes both to the error page and to
                        // the log.
                        error = ex.Message;
                        ins.Log.AppendLine("ERROR: " + ex.Message);
                    }
                    // The log is written whether or not the run succeeded, so the error page can
                    // point to it.
                    WriteLog(ins.Dir, ins.Log);
                    BeginInvoke(new Action(delegate {
                        // Only a clean online install goes on to the download list; an offline
                        // run, or any error, goes to the final step.
                        if (online && error == null)
                        {
                            jobs = Online.Jobs(ins);
                            OnlineCheckPage();
                        }
                        else
                        {
                            Go(4);
                        }
                    }));
                }) { IsBackground = true }.Start();
            }
            else if (s == 4)
            {
                if (error == null && !checkShown && HasCheck())
                {
                    checkShown = true;
                    CheckPage();
                    return;
                }
                if (error == null)
                {
                    if (!string.IsNullOrEmpty(ins.UpgradedFrom))
                    {
                        // The upgrade paragraph is taller (250 instead of 180), so the open
                        // checkbox moves below it.
                        open.Top = 262;
                    }
                    Page("DMAI Pro is ready", "Installed in " + ins.Dir,
                         new Control[] { SetupWindow.Para("DMAI Pro is installed" + (ins.Autostart ? " and starts with Windows" : "") +
                         ".\r\n\r\nOpen it any time with the «DMAI Pro» shortcut" + (ins.Desktop ? " on the desktop" : "") +
                         (ins.StartMenu ? " or in the Start menu" : "") + ". The guide (راهنما) is in the same place.\r\n\r\nTo remove it later: Windows Settings > Apps > DMAI Pro — your data is kept unless you choose otherwise." +
                         (string.IsNullOrEmpty(ins.UpgradedFrom) ? "" : "\r\n\r\nYour messages, customers, settings and licence were copied from the earlier version in " + ins.UpgradedFrom + ". That folder is not used any more and was not changed: you can delete it later, once you have checked that everything is here."),
                         0, string.IsNullOrEmpty(ins.UpgradedFrom) ? 180 : 250), open });
                    next.Text = "Finish";
                    back.Visible = false;
                    // Runs on Finish: opens the program if it exists, else the local panel address
                    // in the default handler; failures to start are ignored and the window still
                    // closes.
                    finish = delegate
                    {
                        if (open.Checked)
                        {
                            try
                            {
                                string exe = Path.Combine(ins.Dir, "DMAIPro.exe");
                                if (File.Exists(exe))
                                {
                                    Process.Start(exe);
                                }
                                else
                                {
                                    Process.Start("http://127.0.0.1:8001");
                                }
                            }
                            catch { }
                        }
                        Close();
                    };
                }
                else
                {
                    // Error page; the log path is built from ins.Dir, which may be empty, and
                    // WriteLog writes nothing in that case.
                    Page("Setup did not finish", "Nothing was changed in your data",
                         new Control[] { SetupWindow.Para(error + "\r\n\r\nThe details are in " + Path.Combine(ins.Dir ?? "", @"logs\setup.log") + ".", 0, 200) });
                    next.Text = "Close";
                    finish = delegate { Close(); };
                }
                cancel.Visible = false;
                next.Enabled = true;
                // Leaving step 3 lets the window close normally; the Back button that would call
                // Go(step - 1) is hidden from here on.
                step = 5;
            }
        }

        /// <summary>The check page with the list of files to download, and on OK the download window.</summary>
        private void OnlineCheckPage()
        {
            // Marked shown first so a later Go(4) does not show the check page a second time.
            checkShown = true;
            CheckPage();
            long need = 0;
            // Sum of all job sizes in bytes; an empty job list gives 0.
            foreach (Job j in jobs) need += j.Size;
            // Stays -1 when the drive cannot be read, which skips the space check below.
            long free = -1;
            try
            {
                DriveInfo d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ins.Dir)));
                free = d.AvailableFreeSpace;
            }
            catch { }
            // The first control of the body is expected to be the flow panel CheckPage just passed
            // to Page; if it is not, the download list is simply not shown.
            FlowLayoutPanel list = body.Controls.Count > 0 ? body.Controls[0] as FlowLayoutPanel : null;
            if (list != null)
            {
                list.Controls.Add(new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(556, 0),
                    Margin = new Padding(0, 8, 0, 4),
                    Font = new Font(Font, FontStyle.Bold),
                    Text = jobs.Count == 0
                        ? "Nothing more to download: this computer works without a local AI model (menus, buttons, forms, ready answers; a cloud key turns the AI on)."
                        : string.Format("To download for this computer: {0} files, {1:0.0} GB", jobs.Count, need / 1e9),
                });
                foreach (Job j in jobs)
                {
                    list.Controls.Add(new Label { AutoSize = true, Text = "   " + j.Name + "  (" + (j.Size / 1e9).ToString("0.00") + " GB)" });
                }
            }
            // Needed space is the download plus a fixed 2147483648 bytes: 3 GB of jobs needs about
            // 5.1 GB, so 4 GB free stops here.
            if (free >= 0 && free < need + 2147483648L)
            {
                MessageBox.Show(this, string.Format(
                    "Not enough free space on this drive for the download: about {0:0.0} GB is needed, {1:0.0} GB is free. Free some space and start Setup again — it goes on where it stopped.",
                    (need + 2147483648L) / 1e9, free / 1e9), "DMAI Pro Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Nothing can continue from this page; the user frees space and reruns setup.
                next.Enabled = false;
                cancel.Visible = true;
                step = 4; // nothing runs any more, so Cancel closes the window
                return;
            }
            // With no jobs Next still goes through DownloadPage, whose worker runs the finishing
            // calls without a file to fetch.
            next.Text = jobs.Count == 0 ? "Finish setup" : "Download";
            finish = delegate
            {
                // Cleared before the download page so the hook cannot start a second download;
                // Go(4) sets a new one later.
                finish = null;
                DownloadPage();
            };
        }

        /// <summary>
        /// Shows one row per job and a total bar refreshed by a half-second timer that reads the
        /// jobs' counters, while a background thread downloads, finishes the install and cleans up.
        /// </summary>
        private void DownloadPage()
        {
            ListView lv = new ListView { View = View.Details, FullRowSelect = true, Left = 28, Top = 0, Width = 584, Height = 220, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            lv.Columns.Add("File", 230);
            lv.Columns.Add("Size", 70);
            lv.Columns.Add("Done", 60);
            lv.Columns.Add("Speed", 90);
            lv.Columns.Add("State", 110);
            // Row order matches jobs, which the timer relies on when it updates items by index.
            foreach (Job j in jobs)
            {
                lv.Items.Add(new ListViewItem(new[] { j.Name, (j.Size / 1e9).ToString("0.00") + " GB", "0%", "", j.Status }));
            }
            ProgressBar all = new ProgressBar { Left = 28, Top = 232, Width = 584, Height = 20, Maximum = 1000 };
            Label line = new Label { Left = 28, Top = 258, Width = 470, Height = 40 };
            Button pause = new Button { Text = "Pause", Left = 516, Top = 258, Width = 96, Height = 30 };
            pause.Click += delegate
            {
                // Only flips the shared flag; the label below shows the paused state on the next
                // tick.
                Online.Paused = !Online.Paused;
                pause.Text = Online.Paused ? "Go on" : "Pause";
            };
            Page("Downloading", "Only what this computer needs — every file is checked against its fingerprint", new Control[] { lv, all, line, pause });
            next.Enabled = false;
            back.Visible = false;
            cancel.Visible = true;
            // Back to step 3 so closing is blocked and Cancel asks before stopping, as during
            // installing.
            step = 3;
            // Local sum of the job sizes, separate from the payload total field.
            long total = 0;
            foreach (Job j in jobs) total += j.Size;
            DateTime last = DateTime.Now;
            long lastAll = 0;
            double speedAll = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += delegate
            {
                // Elapsed time since the last tick, at least 0.1 s so a tick fired early cannot
                // divide by nearly zero.
                double dt = Math.Max(0.1, (DateTime.Now - last).TotalSeconds);
                last = DateTime.Now;
                long done = 0;
                for (int i = 0; i < jobs.Count; i++)
                {
                    Job j = jobs[i];
                    done += j.Done;
                    // Smoothed speed, 60% old and 40% new: with 50 MB done in 0.5 s and a previous
                    // speed of 0, it becomes 40 MB/s; a counter that went back counts as 0.
                    j.Speed = j.Speed * 0.6 + 0.4 * Math.Max(0, j.Done - j.LastDone) / dt;
                    j.LastDone = j.Done;
                    ListViewItem it = lv.Items[i];
                    it.SubItems[2].Text = (j.Size > 0 ? 100.0 * j.Done / j.Size : 0).ToString("0") + "%";
                    // Speed is shown only for a job in the Downloading state faster than 1000
                    // bytes a second; otherwise the cell is blank.
                    it.SubItems[3].Text = j.Status == "Downloading" && j.Speed > 1000 ? (j.Speed / 1e6).ToString("0.0") + " MB/s" : "";
                    it.SubItems[4].Text = j.Status;
                }
                // The overall rate uses a slower blend, 70% old and 30% new, which steadies the
                // time-left figure.
                speedAll = speedAll * 0.7 + 0.3 * Math.Max(0, done - lastAll) / dt;
                lastAll = done;
                // With no bytes to download the bar shows full.
                all.Value = total > 0 ? (int)Math.Min(1000, 1000.0 * done / total) : 1000;
                // Time left appears once the overall rate is above 1000 bytes a second: 2 GB left
                // at 50 MB/s gives 40 seconds, shown as 00:00:40.
                string left = speedAll > 1000 ? TimeSpan.FromSeconds((total - done) / speedAll).ToString(@"hh\:mm\:ss") : "—";
                line.Text = string.Format("{0:0.00} of {1:0.00} GB   ·   {2:0.0} MB/s   ·   time left {3}", done / 1e9, total / 1e9, speedAll / 1e6, left) + (Online.Paused ? "   (paused)" : "");
            };
            timer.Start();
            new Thread(delegate()
            {
                try
                {
                    // Downloads, then the install is finished and Online.Clean runs; a throw at
                    // any point skips the later calls and becomes the error.
                    Online.DownloadAll(ins, jobs, null);
                    ins.Finish();
                    Online.Clean(ins);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    ins.Log.AppendLine("ERROR: " + ex.Message);
                }
                WriteLog(ins.Dir, ins.Log);
                // The timer is stopped on the window's thread before moving on; checkShown is
                // already set, so Go(4) goes straight to the final or error page.
                BeginInvoke(new Action(delegate { timer.Stop(); Go(4); }));
            }) { IsBackground = true }.Start();
        }

        private bool HasCheck()
        {
            foreach (string[] c in ins.Checks)
            {
                if (c[0] == "I" || c[0] == "C")
                {
                    return true;
                }
            }
            return false;
        }

        private void CheckPage()
        {
            // Any language other than "en" lays the page out right to left, and the link text is
            // chosen between "fa" and another language.
            string lang = Installer.CheckLang();
            FlowLayoutPanel flow = new FlowLayoutPanel { Left = 28, Top = 0, Width = 584, Height = 300, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            if (lang != "en")
            {
                flow.RightToLeft = RightToLeft.Yes;
            }
            bool trouble = false;
            foreach (string[] c in ins.Checks)
            {
                // Rows marked T or F are not shown on this page.
                if (c[0] == "T" || c[0] == "F")
                {
                    continue;
                }
                string text = c[0] == "I" ? c[1] : (c.Length > 2 ? c[2] : "");
                string level = c[0] == "C" ? c[1] : "info";
                if (level == "warn" || level == "stop")
                {
                    trouble = true;
                }
                Label lb = new Label { Text = (c[0] == "C" ? (level == "info" ? "• " : "⚠ ") : "") + text, AutoSize = true, MaximumSize = new Size(556, 0), Margin = new Padding(0, 0, 0, 8) };
                if (level == "warn" || level == "stop")
                {
                    lb.ForeColor = Color.FromArgb(160, 80, 0);
                }
                if (lang != "en")
                {
                    lb.RightToLeft = RightToLeft.Yes;
                }
                flow.Controls.Add(lb);
                string link = c[0] == "C" && c.Length > 3 ? c[3] : "";
                if (link.StartsWith("https://"))
                {
                    LinkLabel ll = new LinkLabel { Text = lang == "en" ? "Open the official page" : (lang == "fa" ? "باز کردن صفحه\u200Cی رسمی" : "فتح الصفحة الرسمية"), AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
                    // Failure to open the page is ignored.
                    ll.LinkClicked += delegate { try { Process.Start(link); } catch { } };
                    if (lang != "en")
                    {
                        ll.RightToLeft = RightToLeft.Yes;
                    }
                    flow.Controls.Add(ll);
                }
            }
            Page("Your computer", trouble ? "DMAI Pro is installed — a few things would make it better" : "DMAI Pro is installed and fits this computer", new Control[] { flow });
            next.Text = "Next >";
            back.Visible = false;
            cancel.Visible = false;
            next.Enabled = true;
            // Next leads to the final page; the online path overrides this with its download step
            // right after.
            finish = delegate
            {
                finish = null;
                Go(4);
            };
        }

        /// <summary>The English licence from the payload file docs/EULA.txt; the built-in text is the fallback.</summary>
        private static string Eula()
        {
            long start;
            List<Entry> entries;
            try
            {
                entries = Payload.Read(out start);
            }
            catch
            {
                // A payload that cannot be read leaves the list empty, so the pinned text is used.
                entries = new List<Entry>();
            }
            foreach (Entry e in entries)
            {
                if (e.Path == "docs/EULA.txt")
                {
                    using (Stream s = Payload.Open())
                    {
                        byte[] data = new byte[e.Size];
                        s.Seek(e.Offset, SeekOrigin.Begin);
                        int n = 0;
                        // A stream may return fewer bytes than asked, so reading repeats until the
                        // entry's size is filled or the stream ends.
                        while (n < data.Length)
                        {
                            int k = s.Read(data, n, data.Length - n);
                            if (k <= 0)
                            {
                                break;
                            }
                            n += k;
                        }
                        // The file wraps its own lines; the box needs real paragraphs, so join the wrapped lines.
                        string raw = Encoding.UTF8.GetString(data).Replace("\r\n", "\n");
                        StringBuilder jb = new StringBuilder();
                        // True after an all-capital line, so the line right after a heading keeps
                        // its own line instead of being joined to it.
                        bool allCaps = false;
                        foreach (string part in raw.Split('\n'))
                        {
                            string l = part.TrimEnd();
                            // True when the text so far ends inside a line, meaning this line
                            // would be glued to it unless a break is added.
                            bool joined = jb.Length > 0 && jb[jb.Length - 1] != '\n';
                            // A blank line ends the paragraph and clears the heading state.
                            if (l.Length == 0)
                            {
                                jb.Append("\r\n\r\n");
                                allCaps = false;
                            }
                            else if (l.StartsWith("- ") || allCaps || l == l.ToUpperInvariant())
                            {
                                if (joined) jb.Append("\r\n");   // bullets keep their lines
                                jb.Append(l);
                                // Recomputed per line: after "3. YOUR DATA" the next line starts
                                // fresh, and the line after that is joined again if it is ordinary
                                // text.
                                allCaps = l == l.ToUpperInvariant();
                            }
                            else
                            {
                                // Ordinary lines are appended with a space, so a bullet's indented
                                // continuation "  for the period" joins the bullet as "... and for
                                // the period".
                                if (joined) jb.Append(' ');
                                jb.Append(l.TrimStart());
                            }
                        }
                        return jb.ToString();
                    }
                }
            }
            string text = Pinned.EulaText;
            // The pinned text uses bare \n breaks, which the multiline box needs as \r\n.
            return text.Length > 0 ? text.Replace("\n", "\r\n") : "DMAI Pro — licence agreement: see docs\\EULA.txt in the installed folder.";
        }

        /// <summary>
        /// Writes the whole log to logs\setup.log under the install folder, replacing any earlier
        /// file, in UTF-8 with a byte order mark; does nothing when the folder is empty, and a
        /// failure to write is ignored.
        /// </summary>
        public static void WriteLog(string dir, StringBuilder log)
        {
            try
            {
                if (string.IsNullOrEmpty(dir))
                {
                    return;
                }
                // The logs folder is created first, since the install may have failed before
                // creating it.
                Directory.CreateDirectory(Path.Combine(dir, "logs"));
                File.WriteAllText(Path.Combine(dir, "logs", "setup.log"), log.ToString(), new UTF8Encoding(true));
            }
            catch { }
        }
    }
}
