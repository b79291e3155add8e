/*
 * Holds one shared constant, the installer's HTTP user-agent string.
 */
namespace RangerInstaller;

public static class InstallerInfo
{
    public static readonly string UserAgent = "RangerInstaller/1.0";
}
