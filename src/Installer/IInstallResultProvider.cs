namespace RangerInstaller.Installer
{
    /// <summary>
    /// Supplies the result reported once an install command has finished successfully.
    /// </summary>
    public interface IInstallResultProvider
    {
        /// <summary>
        /// Get the install result in case the install command finished with InstallStatus.Success.
        /// </summary>
        InstallResult GetSuccessInstallResult();
    }
}
