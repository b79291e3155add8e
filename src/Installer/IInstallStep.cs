using System;

namespace RangerInstaller.Installer
{
    /// <summary>
    /// A step is set up with Init before any other member, then sized, installed, and queried for
    /// reboot.
    /// </summary>
    public interface IInstallStep
    {
        /// <summary>
        /// This method will be called before anything else, at the beginning of the install process. You can use it to initialize any logic.
        /// </summary>
        void Init();

        /// <summary>
        /// This method should return an estimate of how much "the amount of work" is done installing this step. This can be used to allow real-time progress of the install.
        /// </summary>
        double GetTotalAmountOfWork();
        /// <summary>
        /// This method should perform the install of this step.
        /// </summary>
        /// <param name="statusCallback">Used to pass back the install status.</param>
        void Install(Action<InstallStatus> statusCallback);

        /// <summary>
        /// In this method, you can tell if your install requires a reboot for it to complete.
        /// </summary>
        bool NeedReboot();
    }
}
