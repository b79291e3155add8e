using System;
using System.IO;
using IWshRuntimeLibrary;
using Microsoft.VisualBasic;

namespace RangerInstaller.Installer.Tools
{
    public static class ShortcutTools
    {
        /// <summary>
        /// The user's Start-menu Programs folder holds a folder per product with the shortcut in
        /// it.
        /// </summary>
        public static string GetAppStartMenuShortcutPath(string productName)
        {
            var name = FileTools.SanitizeFilename(productName);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name, name + ".lnk");
        }

        public static string GetAppDesktopShortcutPath(string productName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                FileTools.SanitizeFilename(productName) + ".lnk");
        }

        /// <summary>
        /// Creates the shortcut through the Windows Script Host shell.
        /// </summary>
        public static void CreateShortcut(string shortcutPath, string description, string targetPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));
            dynamic shell = Interaction.CreateObject("WScript.Shell");
            var shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
            shortcut.Description = description;
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
            shortcut.Save();
        }
    }
}
