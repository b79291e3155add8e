using System.Linq;

namespace RangerInstaller.Installer
{
    /// <summary>
    /// Commands run in this order would match: Install, Uninstall or Update, then InstallSuccess to
    /// return results. ScheduleForReboot comes before Reboot so the software starts again
    /// afterwards.
    /// </summary>
    public enum InstallCommand
    {
        /// <summary>
        /// Perform a fresh install from the command.
        /// </summary>
        Install,
        /// <summary>
        /// Perform an uninstall from the command.
        /// </summary>
        Uninstall,

        /// <summary>
        /// Perform an update from the command.
        /// </summary>
        Update,

        /// <summary>
        /// Send back the gathered install information
        /// </summary>
        InstallSuccess,

        /// <summary>
        /// Schedule the software to run at startup.
        /// </summary>
        ScheduleForReboot,

        /// <summary>
        /// Reboot the computer.
        /// </summary>
        Reboot
    }
}
