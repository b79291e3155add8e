using Microsoft.Win32;

namespace RangerInstaller.Installer.Tools
{
    public static class RegistryTools
    {
        public static bool KeyExists(RegistryKey baseKey, string keyPath)
        {
            using (var key = baseKey.OpenSubKey(keyPath))
            {
                return key != null;
            }
        }
    }
}
