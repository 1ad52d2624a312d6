using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DMAIProSetup
{
    internal static class Program
    {
        // True when only Uninstall.exe and the folder itself are left, so the folder can go too.
        static bool IsEmptyButUninstaller(string dir)
        {
            // Any error while listing, such as a missing folder or denied access, counts as not
            // empty, so the folder is only removed when it could be fully read.
            try
            {
                foreach (string entry in Directory.GetFileSystemEntries(dir))
                    if (!string.Equals(Path.GetFileName(entry), "Uninstall.exe", StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
            catch { return false; }
        }

        [STAThread]
        static int Main(string[] args)
        {
            bool silent = false, uninstall = false, deldata = false;
            string from = null;
            // With no earlier install found and no /D= option, the default folder is used.
            Installer inst = new Installer { Dir = SystemInfo.Installed() ?? @"C:\DMAiPro" }; // updates the folder already used
            foreach (string a in args)
            {
                if (a == "/S" || a == "/s") silent = true;
                else if (a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) inst.Dir = a.Substring(3).Trim('"').TrimEnd('\\');
                else if (a == "/noautostart") inst.Autostart = false;
                else if (a == "/nodesktop") inst.Desktop = false;
                else if (a == "/nostartmenu") inst.StartMenu = false;
                else if (a == "/noopen") inst.Open = false;
                else if (a == "/allowdowngrade") Installer.AllowDowngrade = true;
                else if (a == "/uninstall") uninstall = true;
                else if (a == "/deldata") deldata = true;
                else if (a.StartsWith("/from=", StringComparison.OrdinalIgnoreCase)) from = a.Substring(6).Trim('"');
                else if (a.StartsWith("/snapshot=", StringComparison.OrdinalIgnoreCase))
                {
                    // The snapshot option renders three wizard pages and one uninstall page into
                    // the given folder, then exits without installing anything.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    SetupWizard w = new SetupWizard();
                    w.Snapshot(a.Substring(10).Trim('"'), 3, w.NavigateTo);
                    UninstallWindow u = new UninstallWindow(@"C:\DMAiPro");
                    u.Snapshot(Path.Combine(a.Substring(10).Trim('"'), "uninstall"), 1, delegate { });
                    return 0;
                }
            }

            // A copy named Uninstall.exe counts as the uninstaller too.
            if (string.Equals(Path.GetFileName(SystemInfo.Self), "Uninstall.exe", StringComparison.OrdinalIgnoreCase)) uninstall = true;

            if (uninstall)
            {
                // The TEMP copy gets /from=, so it knows the real install folder even though it
                // runs from somewhere else.
                string dir = from ?? Path.GetDirectoryName(SystemInfo.Self);
                if (from == null)
                {
                    // Started from the install folder: run a copy in TEMP, so this folder can be deleted.
                    string temp = Path.Combine(Path.GetTempPath(), "DMAIPro-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Copy(SystemInfo.Self, temp);
                    // The options passed on carry silent mode and data deletion over to the copy.
                    Process p = Process.Start(new ProcessStartInfo(temp, "/uninstall /from=\"" + dir + "\"" + (silent ? " /S" : "") + (deldata ? " /deldata" : "")) { UseShellExecute = false });
                    // In silent mode the caller waits for the copy, so its exit code is what the
                    // caller receives.
                    if (silent) { p.WaitForExit(); return p.ExitCode; }
                    return 0; // the copy has its own window
                }
                int rc = 0;
                if (silent)
                {
                    // Silent mode has no confirmation box, so /deldata alone is enough to save the
                    // backup and delete the data.
                    if (deldata) Uninstaller.SaveNewestBackup(dir); // the newest backup goes somewhere safe before anything is deleted
                    Uninstaller u = new Uninstaller { Dir = dir, DeleteData = deldata };
                    try { u.Run(); } catch { rc = 1; }
                }
                else
                {
                    Application.EnableVisualStyles();
                    UninstallWindow w = new UninstallWindow(dir);
                    Application.Run(w);
                    if (!w.Removed) rc = 1; // cancelled, or the removal failed
                }
                string other = Path.Combine(dir, "Uninstall.exe");
                // The ping of about three seconds gives this process time to exit and release its
                // own exe before del runs. The folder is removed as a whole only when data
                // deletion was asked for or nothing but Uninstall.exe is left, so kept data is
                // never swept away with it. In windowed mode deldata is only the command-line
                // flag; the window's checkbox does not change it. Uninstall.exe and the folder go
                // only when the program was removed (rc 0); after a cancel or a failure they stay,
                // so the uninstaller can be run again. The TEMP copy goes either way.
                string cmd = "/c ping -n 4 127.0.0.1 >nul & del /f /q \"" + SystemInfo.Self + "\"" + (rc == 0 ? " & del /f /q \"" + other + "\"" + (deldata || IsEmptyButUninstaller(dir) ? " & rmdir /s /q \"" + dir + "\"" : "") : "");
                // The working directory is TEMP, so cmd does not hold the install folder open
                // while it tries to remove it.
                try { Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() }); } catch { }
                return rc;
            }

            if (silent)
            {
                int rc = 0;
                try { inst.Run(); }
                catch (Exception e)
                {
                    // Whatever was written to the log still goes into logs\setup.log, so a failed silent install can be told why.
                    inst.Log.AppendLine("ERROR: " + e.Message);
                    rc = 1;
                }
                // The log is written on success and on failure alike.
                SetupWizard.WriteLog(inst.Dir, inst.Log);
                return rc;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupWizard());
            return 0;
        }
    }
}
