using System.IO;
using System.Runtime.Serialization;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer
{
    /// <summary>
    /// Description of a package, stored as JSON at the root of the package zip and so of the
    /// installed application directory.
    /// </summary>
    [DataContract]
    public class PackageInfo
    {
        public static readonly string FileNameInAppDir = "package-info.json";

        [DataMember(Name = "organizationId")]
        public string OrganizationId;
        [DataMember(Name = "productId")]
        public string ProductId;
        [DataMember(Name = "productName")]
        public string ProductName;
        [DataMember(Name = "organizationName")]
        public string OrganizationName;
        [DataMember(Name = "productVersion")]
        public string ProductVersion;
        /// <summary>
        /// Relative to the application directory.
        /// </summary>
        [DataMember(Name = "mainExePath")]
        public string MainExePath;

        public static PackageInfo ReadFromAppDir(string appDir)
        {
            using (var stream = File.OpenRead(Path.Combine(appDir, FileNameInAppDir)))
            {
                return JsonTools.ReadFromStream<PackageInfo>(stream);
            }
        }
    }
}
