/*
 * Defines a startup message and a shutdown message, which carry nothing beyond JsonMessage except
 * their constant command names.
 */
namespace Core.Structures {
    using Common.JsonMessage;
    using Newtonsoft.Json;

    public static class InterProcessCommunicationMessages {
        [JsonObject]
        internal class StartupMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string StartupCommand = "startup";
        }

        [JsonObject]
        internal class ShutdownMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string ShutdownCommand = "shutdown";
        }
    }
}
