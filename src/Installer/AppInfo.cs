using RangerInstaller.Installer.Tools;
using System.IO;
using System.Runtime.Serialization;

namespace RangerInstaller.Installer
{
    /// <summary>
    /// Product details and theme colours, read from a JSON description whose keys are the
    /// DataMember names below.
    /// </summary>
    [DataContract]
    public class AppInfo
    {
        /// <summary>
        /// The JSON key names are fixed by these DataMember names; renaming a field does not change
        /// the format, but renaming a key does.
        /// </summary>
        [DataMember(Name = "organizationId")]
        public string OrganizationId;
        [DataMember(Name = "productId")]
        public string ProductId;
        [DataMember(Name = "productName")]
        public string ProductName;
        [DataMember(Name = "organizationName")]
        public string OrganizationName;
        [DataMember(Name = "mainExecutableRelativePath")]
        public string MainExecutableRelativePath;
        /// <summary>
        /// Colours are kept as strings and turned into brushes only when the theme is applied; a
        /// colour that ColorTools cannot parse gives no brush.
        /// </summary>
        [DataMember(Name = "buttonBackgroundLightMode")]
        public string ButtonBackgroundLightMode;
        [DataMember(Name = "buttonTextLightMode")]
        public string ButtonTextLightMode;
        [DataMember(Name = "secondaryButtonTextLightMode")]
        public string SecondaryButtonTextLightMode;
        [DataMember(Name = "linkLightMode")]
        public string LinkLightMode;
        [DataMember(Name = "progressLightMode")]
        public string ProgressLightMode;
        [DataMember(Name = "buttonBackgroundDarkMode")]
        public string ButtonBackgroundDarkMode;
        [DataMember(Name = "buttonTextDarkMode")]
        public string ButtonTextDarkMode;
        [DataMember(Name = "secondaryButtonTextDarkMode")]
        public string SecondaryButtonTextDarkMode;
        [DataMember(Name = "linkDarkMode")]
        public string LinkDarkMode;
        [DataMember(Name = "progressDarkMode")]
        public string ProgressDarkMode;
        /// <summary>
        /// When the key is missing from the JSON this keeps the bool default, false.
        /// </summary>
        [DataMember(Name = "showMadeWithLove")]
        public bool ShowMadeWithLove;

        public static AppInfo ReadFromStream(Stream stream)
        {
            return JsonTools.ReadFromStream<AppInfo>(stream);
        }
    }
}
