namespace Common.JsonMessage
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// Base of every message sent over the agent's websockets. Id names the connection a reply is
    /// routed to and is left out of the JSON while unset; RestrictedMessage marks a message only
    /// the terminal management side may take.
    /// </summary>
    [JsonObject]
    public class JsonMessage
    {
        [JsonProperty(PropertyName = nameof(Id), NullValueHandling = NullValueHandling.Ignore)]
        public Guid? Id { get; set; }

        [JsonProperty(PropertyName = nameof(RestrictedMessage))]
        public bool RestrictedMessage { get; set; }
    }
}
