using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DMAIProSetup
{
    /// <summary>Stops DMAI Pro and removes the program, its shortcuts, «start with Windows» and its Apps entry; the
    /// data folder goes too only with DeleteData. Uninstall.exe is left for Program to delete once it has exited.</summary>
    internal class Uninstaller
    {
        public string Dir;
        public bool DeleteData;

        public void Run()
        {
            string stop = Path.Combine(Dir, "scripts", "stop.ps1");
            if (File.Exists(stop))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
                        "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + stop + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Dir }).WaitForExit(60000);
                }
                catch { }
            }
            foreach (string p in Directory.GetFileSystemEntries(Dir))
            {
                string n = Path.GetFileName(p);
                if (string.Equals(n, "Uninstall.exe", StringComparison.OrdinalIgnoreCase) || (!DeleteData && string.Equals(n, "data", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                if (Directory.Exists(p))
                {
                    Directory.Delete(p, true);
                }
                else
                {
                    File.Delete(p);
                }
            }
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Installer.RunKey))
            {
                run.DeleteValue("DMAI Pro", false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(SystemInfo.UninstallKey, false);
            foreach (string lnk in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DMAI Pro.lnk"),
                                           Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DMAI Pro") })
            {
                if (Path.IsPathRooted(lnk) && Directory.Exists(lnk))
                {
                    Directory.Delete(lnk, true);
                }
                else if (Path.IsPathRooted(lnk) && File.Exists(lnk))
                {
                    File.Delete(lnk);
                }
            }
        }

        /// <summary>Copies the newest file of data\backups to Documents\DMAI Pro backups and returns that folder; null
        /// when there is no backup.</summary>
        public static string SaveNewestBackup(string dir)
        {
            string from = Path.Combine(dir, "data", "backups");
            if (!Directory.Exists(from))
            {
                return null;
            }
            FileInfo newest = null;
            foreach (FileInfo f in new DirectoryInfo(from).GetFiles("*", SearchOption.AllDirectories))
            {
                if (newest == null || f.LastWriteTimeUtc > newest.LastWriteTimeUtc)
                {
                    newest = f;
                }
            }
            if (newest == null)
            {
                return null;
            }
            string to = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DMAI Pro backups");
            Directory.CreateDirectory(to);
            File.Copy(newest.FullName, Path.Combine(to, newest.Name), true);
            return to;
        }
    }
}
