/*
 * Builds a read-only view of a plugin package's metadata. The constructor copies each descriptive
 * string from a PluginLibraryPackageMetadata and derives two flags from its PluginCapabilities.
 * Icons, platform support and supported devices are not filled in here, so a caller must assign
 * them after construction.
 */
namespace Zalbevan.ZalbevanPluginTool
{
    using System;

    public class ZalbevanPluginMetadata
    {
        public String Name
        {
            get;
        }

        public String DisplayName
        {
            get;
        }

        public String Version
        {
            get;
        }

        public String Description
        {
            get;
        }

        public String Author
        {
            get;
        }

        public String Copyright
        {
            get;
        }

        public String License
        {
            get;
        }

        public String LicenseUrl
        {
            get;
        }

        public String HomePageUrl
        {
            get;
        }

        public String SupportPageUrl
        {
            get;
        }

        public String MoreContentUrl
        {
            get;
        }

        /// <summary>
        /// The four icon arrays stay null until assigned, since the constructor never sets them.
        /// </summary>
        public Byte[] Icon16x16
        {
            get; set;
        }

        public Byte[] Icon32x32
        {
            get; set;
        }

        public Byte[] Icon48x48
        {
            get; set;
        }

        public Byte[] Icon256x256
        {
            get; set;
        }

        public String MinimumZalbevanVersion
        {
            get;
        }

        public Boolean IsApplicationPlugin
        {
            get;
        }

        public Boolean IsUniversalPlugin
        {
            get;
        }

        /// <summary>
        /// IsWindowsSupported and IsMacSupported stay false and SupportedDevices stays 0 unless a
        /// caller sets them.
        /// </summary>
        public Boolean IsWindowsSupported
        {
            get; set;
        }

        public Boolean IsMacSupported
        {
            get; set;
        }

        public UInt32 SupportedDevices
        {
            get; set;
        }

        /// <summary>
        /// The metadata argument must not be null, because its members are read immediately.
        /// </summary>
        public ZalbevanPluginMetadata(PluginLibraryPackageMetadata metadata)
        {
            this.Name = metadata.Name;
            this.DisplayName = metadata.DisplayName;
            this.Version = metadata.Version;
            this.Description = metadata.Description;
            this.Author = metadata.Author;
            this.Copyright = metadata.Copyright;
            this.License = metadata.License;
            this.LicenseUrl = metadata.LicenseUrl;
            this.HomePageUrl = metadata.HomePageUrl;
            this.SupportPageUrl = metadata.SupportPageUrl;
            this.MoreContentUrl = metadata.MoreContentUrl;
            this.MinimumZalbevanVersion = metadata.MinimumZalbevanVersion;
            // For example, capabilities holding "application" make this true, and capabilities
            // holding only "device" make it false.
            this.IsApplicationPlugin = metadata.PluginCapabilities.ContainsNoCase("application");
            // This is the inverse of the "device" check, so it does not depend on the application
            // flag: "application" alone gives true, and any "device" entry gives false.
            this.IsUniversalPlugin = !metadata.PluginCapabilities.ContainsNoCase("device");
        }
    }
}
