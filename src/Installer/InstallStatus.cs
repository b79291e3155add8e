namespace RangerInstaller.Installer
{
    /// <summary>
    /// Progress of a running step: a message for the user and a progress from 0 to 1, or -1 when
    /// the progress is unknown.
    /// </summary>
    public class InstallStatus
    {
        public string LocalizedMessage { get; }
        public double Progress { get; }

        public InstallStatus(string localizedMessage, double progress)
        {
            LocalizedMessage = localizedMessage;
            Progress = progress;
        }
    }
}
