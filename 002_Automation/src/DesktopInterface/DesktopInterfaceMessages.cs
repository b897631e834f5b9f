using System.Collections.Generic;
using Common.JsonMessage;
using Newtonsoft.Json;

namespace DesktopInterface
{
    /// <summary>
    /// What the helper sends to the service on its own account: its registration, and the answer
    /// to a command forwarded from a portal connection.
    /// </summary>
    internal static class DesktopInterfaceMessages
    {
        /// <summary>
        /// The service takes this as the answer to its startup message and files the connection
        /// as the desktop helper of its session.
        /// </summary>
        [JsonObject]
        internal class RegistrationMessage : JsonMessage
        {
            [JsonProperty("command")]
            public const string CommandName = "CloseSocket";

            [JsonProperty("RelatedProcessType")]
            public const string RelatedProcessType = "DesktopInterface";
        }

        /// <summary>
        /// Id holds the request's originConnectionId, which the service routes the answer by.
        /// Data, for fetchData, maps each field name to the text read for it (null when its script
        /// failed).
        /// </summary>
        [JsonObject]
        internal class ResultMessage : JsonMessage
        {
            [JsonProperty("command")]
            public string Command { get; set; }

            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
            public Dictionary<string, string> Data { get; set; }
        }
    }
}
