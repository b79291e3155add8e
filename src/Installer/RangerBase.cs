using System;

namespace RangerInstaller.Installer
{
    /// <summary>
    /// Addresses of the vendor's service. The environment variable RANGER_BASE_URL points the API
    /// base elsewhere, for example at a server on this machine.
    /// </summary>
    public static class RangerBase
    {
        public static readonly string BaseUrlVariable = "RANGER_BASE_URL";
        private static readonly string DefaultBaseUrl = "https://vendor.example/api";

        public static string GetUrl()
        {
            var url = Environment.GetEnvironmentVariable(BaseUrlVariable);
            return string.IsNullOrEmpty(url) ? DefaultBaseUrl : url.TrimEnd('/');
        }

        public static string GetTermsUrl(string organizationId)
        {
            return GetUrl() + "/organizations/" + organizationId + "/terms";
        }

        public static string GetOrganizationHomepageUrl(string organizationId)
        {
            return GetUrl() + "/organizations/" + organizationId + "/homepage";
        }
    }
}
