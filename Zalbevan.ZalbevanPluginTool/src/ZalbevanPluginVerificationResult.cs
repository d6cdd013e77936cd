namespace Zalbevan.ZalbevanPluginTool
{
    using System;

    /// <summary>
    /// What Verify read: the metadata model and the YAML text it was made from.
    /// </summary>
    public class ZalbevanPluginVerificationResult
    {
        public ZalbevanPluginVerificationResult(ZalbevanPluginMetadata metadata, String metadataYamlString)
        {
            this.ZalbevanPluginMetadata = metadata;
            this.MetadataYamlString = metadataYamlString;
        }

        public ZalbevanPluginMetadata ZalbevanPluginMetadata
        {
            get;
        }

        public String MetadataYamlString
        {
            get;
        }
    }
}
