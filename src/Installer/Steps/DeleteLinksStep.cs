/*
 * Step that removes the product's Start Menu and desktop shortcuts, and also the Start Menu folder
 * that held them once it is empty. Missing shortcuts are skipped, so the step also succeeds when
 * nothing was installed.
 */
using System;
using System.IO;
using System.Linq;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class DeleteLinksStep : IInstallStep
    {
        private PackageInfo _packageInfo;

        public DeleteLinksStep(PackageInfo packageInfo)
        {
            _packageInfo = packageInfo;
        }

        public void Init() {}

        public double GetTotalAmountOfWork()
        {
            // Weight 1, relative to sibling steps.
            return 1;
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            Logger.Log("Deleting links");

            string statusMsg = LocalizedStrings.StatusDeregisteringApp;
            statusCallback(new InstallStatus(statusMsg, 0));

            string startMenuShortcutFile = ShortcutTools.GetAppStartMenuShortcutPath(_packageInfo.ProductName);
            if (File.Exists(startMenuShortcutFile))
            {
                File.Delete(startMenuShortcutFile);
            }
            // Remove shortcut directory if it incidentally became empty (only do this if it really is empty to avoid data loss).
            var startMenuShortcutDir = Path.GetDirectoryName(startMenuShortcutFile);
            // Deleting the shortcut first is what can leave the folder empty. The non-recursive
            // Delete would throw rather than remove any remaining entries.
            if (Directory.Exists(startMenuShortcutDir) && !Directory.EnumerateFileSystemEntries(startMenuShortcutDir).Any())
            {
                Directory.Delete(startMenuShortcutDir, false);
            }

            // The desktop shortcut is handled on its own, whatever happened to the Start Menu
            // folder.
            string desktopShortcutFile = ShortcutTools.GetAppDesktopShortcutPath(_packageInfo.ProductName);
            if (File.Exists(desktopShortcutFile))
            {
                File.Delete(desktopShortcutFile);
            }

            statusCallback(new InstallStatus(statusMsg, 1));
        }

        public bool NeedReboot()
        {
            return false;
        }
    }
}
