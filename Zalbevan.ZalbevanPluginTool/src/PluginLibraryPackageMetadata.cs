namespace Zalbevan.ZalbevanPluginTool
{
    using System;

    /// <summary>
    /// The package metadata as read from metadata/ZalbevanPackage.yaml, whose keys are these
    /// property names in camelCase.
    /// </summary>
    public class PluginLibraryPackageMetadata
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Version { get; set; }

        public String Description { get; set; }

        public String Author { get; set; }

        public String Copyright { get; set; }

        public String License { get; set; }

        public String LicenseUrl { get; set; }

        public String HomePageUrl { get; set; }

        public String SupportPageUrl { get; set; }

        public String MoreContentUrl { get; set; }

        public String MinimumZalbevanVersion { get; set; }

        public String PluginCapabilities { get; set; }
    }
}
