using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RangerInstaller.Installer.Tools
{
    public static class SystemTools
    {
        private static readonly string RunOnceKeyPath = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

        /// <summary>
        /// The architecture of the operating system as the vendor's server names it: x86, x64 or
        /// arm64.
        /// </summary>
        public static string GetOsArch()
        {
            return RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.Arm64 => "arm64",
                _ => "x86"
            };
        }

        public static void InitiateSystemReboot()
        {
            using (var process = Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0")
                   { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Runs the command line once at the next logon of the current user.
        /// </summary>
        public static void RegisterStartOnceAtReboot(string name, string commandLine)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunOnceKeyPath))
            {
                key.SetValue(name, commandLine);
            }
        }
    }
}
