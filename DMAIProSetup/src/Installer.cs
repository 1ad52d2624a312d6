/*
 * Installs the program from a payload of files into Dir in two stages that Run calls in order:
 * Install writes the files, and Finish registers and links them. Install refuses a downgrade
 * unless AllowDowngrade is set and checks free space. It then verifies the pinned file's SHA-256
 * before anything is written, carries the data folder over from another install location, and
 * streams each entry to disk, reporting Progress and polling Cancel. Finish copies the running
 * setup as Uninstall.exe, writes per-user registry values and makes shortcuts. Callers read Log,
 * Checks and UpgradedFrom afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DMAIProSetup
{
    /// <summary>Puts DMAI Pro into Dir: the payload's files (pinned ones checked first), then the uninstaller, the
    /// Apps entry, the shortcuts and «start with Windows», as the options ask.</summary>
    internal class Installer
    {
        /// <summary>
        /// Per-user Run key; Finish writes the "DMAI Pro" value here or removes it.
        /// </summary>
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Static, so it holds for every Installer; when true, Install goes ahead even if
        /// version.txt names a newer version.
        /// </summary>
        public static bool AllowDowngrade;

        /// <summary>
        /// Target folder, which must be set before Run; Install, Finish and Shortcut all build
        /// paths from it.
        /// </summary>
        public string Dir;
        public bool Autostart = true;
        public bool Desktop = true;
        public bool StartMenu = true;
        public bool Open = true;
        /// <summary>
        /// Volatile, so a write from another thread is seen by the copy loop, which checks it only
        /// between entries; files already written stay in place.
        /// </summary>
        public volatile bool Cancel;
        /// <summary>
        /// When true, Install adds one "F" row to Checks per non-empty line of the model index.
        /// </summary>
        public bool WantFiles;
        /// <summary>
        /// Set only when the data folder was copied over from another install location; otherwise
        /// it stays null.
        /// </summary>
        public string UpgradedFrom;
        /// <summary>
        /// Receives a label and a fraction from 0 to 1; the empty default delegate means calls need
        /// no null check.
        /// </summary>
        public Action<string, double> Progress = delegate { };
        public StringBuilder Log = new StringBuilder();
        /// <summary>Rows for the check page: {"I", text}, {"C", level, text, link}, {"T", …} and {"F", path} (a file
        /// this computer should download).</summary>
        public List<string[]> Checks = new List<string[]>();

        /// <summary>
        /// Because Install runs first, an exception from it means Finish never runs and nothing is
        /// registered.
        /// </summary>
        public void Run()
        {
            Install();
            Finish();
        }

        public void Install()
        {
            Log.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  DMAI Pro " + SystemInfo.Version() + " into " + Dir);
            string have = null;
            // A missing or unreadable version.txt leaves have null, which counts as no earlier
            // install.
            try { have = File.ReadAllText(Path.Combine(Dir, "version.txt")).Trim(); } catch { }
            Version hv;
            // Only a parseable version blocks: installed 2.1.0 against this setup's 2.0.5 throws,
            // while an equal or older installed version goes ahead.
            if (have != null && System.Version.TryParse(have, out hv) && hv > System.Version.Parse(SystemInfo.Version()) && !AllowDowngrade)
            {
                throw new InvalidOperationException("A newer DMAI Pro (" + have + ") is installed in " + Dir + ". This setup (" + SystemInfo.Version() +
                    ") does not replace it; run Setup.exe /allowdowngrade to install the older version anyway.");
            }
            long total;
            // Total is used both for the free-space check and as the progress denominator.
            List<Entry> entries = Payload.Read(out total);
            if (entries.Count == 0)
            {
                throw new FileNotFoundException("The setup files (DMAIPro.pak.001 …) were not found next to Setup.exe.");
            }
            // The space check runs before the payload is opened, so a full disk fails before
            // anything changes.
            string need = Check(total, Dir);
            if (need != null)
            {
                throw new IOException(need);
            }
            using (Stream s = Payload.Open())
            {
                // The pinned files are checked before anything is written, so a changed one leaves the folder as it was.
                foreach (Entry e in entries)
                {
                    // Sha256 moves the stream position; this does no harm because the copy loop
                    // seeks to each entry's Offset itself.
                    if (e.Path == Pinned.NodeFile && Sha256(s, e) != Pinned.NodeSha256)
                    {
                        throw new InvalidDataException(e.Path + " in the setup files is not the genuine one (its fingerprint differs). Nothing was installed.");
                    }
                }
                string old = SystemInfo.Installed();
                // Paths are compared as full paths with trailing separators trimmed and case
                // ignored, so C:\DMAI\ and c:\dmai count as the same folder. Data is copied only
                // when Dir has no data folder yet, so existing data there is never overwritten.
                if (old != null && !string.Equals(Path.GetFullPath(old).TrimEnd('\\', '/'), Path.GetFullPath(Dir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(Path.Combine(old, "data")) && !Directory.Exists(Path.Combine(Dir, "data")))
                {
                    CopyFolder(Path.Combine(old, "data"), Path.Combine(Dir, "data"));
                    UpgradedFrom = old;
                    Log.AppendLine("data copied from " + old);
                }
                long done = 0;
                foreach (Entry e in entries)
                {
                    if (Cancel)
                    {
                        throw new OperationCanceledException("Setup was stopped.");
                    }
                    // The fraction is reported before each entry; for example, 300 MB done of 1200
                    // MB gives 0.25, and a total of 0 reports 1 rather than dividing by zero.
                    Progress(e.Path, total > 0 ? (double)done / total : 1);
                    // Payload paths use '/', which is turned into the local separator.
                    string to = Path.Combine(Dir, e.Path.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    s.Seek(e.Offset, SeekOrigin.Begin);
                    byte[] buf = new byte[81920];
                    using (FileStream f = File.Create(to))
                    {
                        for (long left = e.Size; left > 0; )
                        {
                            // Each read is capped at the bytes left in this entry, so the copy
                            // never runs on into the next entry's data.
                            int n = s.Read(buf, 0, (int)Math.Min(buf.Length, left));
                            if (n <= 0)
                            {
                                throw new EndOfStreamException("The setup files end inside " + e.Path + ".");
                            }
                            f.Write(buf, 0, n);
                            left -= n;
                        }
                    }
                    done += e.Size;
                    Log.AppendLine("  " + e.Path + "  " + e.Size);
                }
            }
            // version.txt is written only after every entry is in place; the next setup's
            // downgrade check reads it.
            File.WriteAllText(Path.Combine(Dir, "version.txt"), SystemInfo.Version());
            if (WantFiles)
            {
                foreach (string line in Pinned.ModelIndex.Split('\n'))
                {
                    if (line.Length > 0)
                    {
                        // Index lines are tab-separated, and only the first field, the path, goes
                        // into the row.
                        Checks.Add(new[] { "F", line.Split('\t')[0] });
                    }
                }
            }
            Progress("Files installed", 1);
            Log.AppendLine(entries.Count + " files installed");
        }

        /// <summary>The uninstaller, the Apps entry, «start with Windows», the shortcuts; then DMAI Pro is opened when
        /// asked.</summary>
        public void Finish()
        {
            string exe = Path.Combine(Dir, "DMAIPro.exe");
            string uninstall = Path.Combine(Dir, "Uninstall.exe");
            // The running setup executable itself becomes the uninstaller; overwrite is on so a
            // reinstall replaces it.
            File.Copy(SystemInfo.Self, uninstall, true);
            // Writing under HKEY_CURRENT_USER makes the Apps entry per user.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SystemInfo.UninstallKey))
            {
                k.SetValue("DisplayName", "DMAI Pro");
                k.SetValue("DisplayVersion", SystemInfo.Version());
                k.SetValue("InstallLocation", Dir);
                k.SetValue("DisplayIcon", exe);
                // The path is quoted so folders with spaces work; the quiet variant adds /S.
                k.SetValue("UninstallString", "\"" + uninstall + "\"");
                k.SetValue("QuietUninstallString", "\"" + uninstall + "\" /S");
            }
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (Autostart)
                {
                    // At sign-in DMAI Pro is started with --tray.
                    run.SetValue("DMAI Pro", "\"" + exe + "\" --tray");
                }
                else
                {
                    // Passing false means no exception is thrown when the value is absent.
                    run.DeleteValue("DMAI Pro", false);
                }
            }
            if (Desktop)
            {
                Shortcut(Environment.SpecialFolder.DesktopDirectory, "DMAI Pro.lnk", exe);
            }
            if (StartMenu)
            {
                Shortcut(Environment.SpecialFolder.Programs, @"DMAI Pro\DMAI Pro.lnk", exe);
            }
            Log.AppendLine("finished" + (Autostart ? ", starts with Windows" : ""));
            // Opening DMAI Pro only happens when the exe exists; a failed start is logged, not
            // thrown, so setup still counts as finished.
            if (Open && File.Exists(exe))
            {
                try { Process.Start(exe); } catch (Exception e) { Log.AppendLine("not opened: " + e.Message); }
            }
        }

        /// <summary>A .lnk through the Windows shell's COM object; where there is none, the step is only logged.</summary>
        private void Shortcut(Environment.SpecialFolder where, string name, string target)
        {
            string folder = Environment.GetFolderPath(where);
            Type shell = null;
            // GetTypeFromProgID gives null when the ProgID is not registered; any exception is
            // swallowed to the same effect.
            try { shell = Type.GetTypeFromProgID("WScript.Shell"); } catch { }
            if (string.IsNullOrEmpty(folder) || shell == null)
            {
                Log.AppendLine("shortcut skipped (no Windows shell here): " + name);
                return;
            }
            try
            {
                string path = Path.Combine(folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                object sh = Activator.CreateInstance(shell);
                // Late-bound calls through reflection: CreateShortcut returns the shortcut object,
                // its properties are set, and Save writes the .lnk file.
                object lnk = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { path });
                lnk.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { target });
                lnk.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Dir });
                lnk.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            }
            catch (Exception e)
            {
                // A failed shortcut is only logged, so the rest of Finish still runs.
                Log.AppendLine("shortcut not made: " + name + ": " + e.Message);
            }
        }

        /// <summary>Why dir cannot take total bytes (and 2 GB to work in), or null when it can.</summary>
        public static string Check(long total, string dir)
        {
            try
            {
                string full = Path.GetFullPath(dir);
                // An existing file at that path is caught here, before the drive lookup.
                if (File.Exists(full))
                {
                    return full + " is a file, not a folder. Choose another folder.";
                }
                DriveInfo d = new DriveInfo(Path.GetPathRoot(full));
                // A 2 GiB margin is added, so a 3 GiB payload needs 5 GiB free.
                long need = total + 2147483648L;
                if (d.AvailableFreeSpace < need)
                {
                    return string.Format("Not enough free space on {0}: about {1:0.0} GB is needed, {2:0.0} GB is free.", d.Name, SystemInfo.GB(need), SystemInfo.GB(d.AvailableFreeSpace));
                }
                return null;
            }
            catch (Exception e)
            {
                // Any exception, such as bad path characters or a drive that is not ready, is
                // returned as a message; Install then throws it as an IOException.
                return "The folder " + dir + " cannot be used: " + e.Message;
            }
        }

        /// <summary>The language of the check page's texts: fa, ar or en after the Windows language.</summary>
        public static string CheckLang()
        {
            string l = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Every other language, including an unknown one, falls back to en.
            return l == "fa" || l == "ar" ? l : "en";
        }

        /// <summary>
        /// Hashes e.Size bytes starting at e.Offset and returns lowercase hex without dashes, the
        /// form compared with Pinned.NodeSha256.
        /// </summary>
        public static string Sha256(Stream s, Entry e)
        {
            s.Seek(e.Offset, SeekOrigin.Begin);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buf = new byte[81920];
                for (long left = e.Size; left > 0; )
                {
                    int n = s.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0)
                    {
                        break;
                    }
                    sha.TransformBlock(buf, 0, n, null, 0);
                    left -= n;
                }
                // A zero-length final block completes the hash so that sha.Hash can be read.
                sha.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Recursive copy that overwrites same-named files; the target folder is created even when
        /// the source is empty.
        /// </summary>
        public static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            }
            foreach (string d in Directory.GetDirectories(from))
            {
                CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
            }
        }
    }
}
