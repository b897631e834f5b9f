/*
 * Defines the JSON message shapes for startup, upgrade and user-event traffic, each deriving from
 * JsonMessage, with Newtonsoft property names setting the wire keys. The nested classes are plain
 * data holders, and the upgrade message adds DataAnnotations rules that constrain its fields only
 * when DataAnnotations validation is run on it.
 */
using System.ComponentModel.DataAnnotations;
using Common.JsonMessage;
using Newtonsoft.Json;

namespace Core.Structures
{
    public static class StartupMessages
    {
        [JsonObject]
        internal class SessionStartupMessage : JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string StartupCommand = "startup";

            [JsonProperty(PropertyName = "session_id")]
            public string SessionId { get; set; } = string.Empty;
        }

        [JsonObject]
        internal class AgentStartupMessage : JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string StartupCommand = "startup";

            [JsonProperty(PropertyName = "version")]
            public string Version { get; set; } = string.Empty;

            [JsonProperty(PropertyName = "agentIdentifier")]
            public string AgentIdentifier { get; set; } = string.Empty;
        }

        [JsonObject]
        internal class UpgradeMessage : JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string UpgradeCommand = "upgrade";

            [JsonProperty(PropertyName = "installerName")]
            [Required]
            [RegularExpression(@"^(RHPMBSetup|RHWindowsAgentSetup)_[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+(_UAT)?\.(msi|exe)$")]
            public string InstallerName { get; set; } = string.Empty;

            [JsonProperty(PropertyName = "updateVersion")]
            [Required]
            [RegularExpression(@"^[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+$")]
            public string UpdateVersion { get; set; } = string.Empty;

            [JsonProperty(PropertyName = "downloadUrl")]
            [Required]
            [RegularExpression(@"^(?:https?|file):\/\/.*")]
            public string DownloadUrl { get; set; } = string.Empty;
        }

        /// <summary>
        /// Carries no command key of its own; in this file it appears as the nested data payload of
        /// UserEventMessage.
        /// </summary>
        [JsonObject]
        internal class OperationResult : JsonMessage
        {
            [JsonProperty(PropertyName = "status")]
            public string Status { get; set; } = string.Empty;

            [JsonProperty(PropertyName = "error")]
            public string Error { get; set; } = string.Empty;

            [JsonProperty(PropertyName = "description")]
            public string Description { get; set; } = string.Empty;
        }
        
        [JsonObject]
        internal class UserEventMessage : JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string UserEventCommand = "userEvent";

            [JsonProperty(PropertyName = "type")]
            public string EventType { get; set; } = string.Empty;

            /// <summary>
            /// Defaults to null, unlike the string properties, which default to empty.
            /// </summary>
            [JsonProperty(PropertyName = "data")]
            public OperationResult Data { get; set; } = null;
        }
    }
}
