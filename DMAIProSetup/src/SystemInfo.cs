using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace DMAIProSetup
{
    internal static class SystemInfo
    {
        /// <summary>The uninstall entry Windows lists under Settings > Apps; it also tells where DMAI Pro is.</summary>
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DMAIPro";

        public static string Self
        {
            get { return Assembly.GetEntryAssembly().Location; }
        }

        /// <summary>The folder of the installed copy, or null when none is installed or its folder is gone.</summary>
        public static string Installed()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    string dir = k == null ? null : k.GetValue("InstallLocation") as string;
                    return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? dir : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The version this setup installs: Setup.exe's own.</summary>
        public static string Version()
        {
            Version v = Assembly.GetEntryAssembly().GetName().Version;
            return v.Major + "." + v.Minor + "." + v.Build;
        }

        public static double GB(long bytes)
        {
            return bytes / 1e9;
        }
    }
}
