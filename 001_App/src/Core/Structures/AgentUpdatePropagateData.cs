/*
 * Holds five string values under camelCase JSON names: an agent id, a previous version, an SFTP
 * user, and an S3 bucket and object key.
 */
namespace Core.Structures {
    using Newtonsoft.Json;

    [JsonObject]
    public class AgentUpdatePropagateData {
        /// <summary>
        /// Each property is internal but marked JsonProperty, so Json.NET still reads and writes
        /// it. Each one starts as "", so a missing key leaves an empty string rather than null.
        /// </summary>
        [JsonProperty(PropertyName = "agentUuid")]
        internal string AgentUuid { get; set; } = string.Empty;

        [JsonProperty(PropertyName = "previousAgentVersion")]
        internal string PreviousAgentVersion { get; set; } = string.Empty;

        [JsonProperty(PropertyName = "merchantSftpUser")]
        internal string MerchantSftpUser { get; set; } = string.Empty;

        [JsonProperty(PropertyName = "eaglesoftS3UploadBucket")]
        internal string EaglesoftS3UploadBucket { get; set; } = string.Empty;

        [JsonProperty(PropertyName = "eaglesoftS3UploadObjectKey")]
        internal string EaglesoftS3UploadObjectKey { get; set; } = string.Empty;
    }
}
