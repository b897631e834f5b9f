using System;
using System.Collections.Generic;
using Common.JsonMessage;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Common
{
    public class JsonMessageTests
    {
        private class ReplyMessage : JsonMessage
        {
            [JsonProperty("command")]
            public const string Command = "reply";
        }

        [Fact]
        public void IdAndRestrictedMessageReadAsProcessSocketHandlerReadsThem()
        {
            Guid id = Guid.NewGuid();
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                JsonConvert.SerializeObject(new ReplyMessage { Id = id, RestrictedMessage = true }));

            // The key is the property name Id, as ProcessSocketHandler looks it up.
            Assert.True(data.TryGetValue(nameof(JsonMessage.Id), out var read));
            Assert.Equal(id, Guid.Parse(read.ToString()));
            Assert.True(bool.Parse(data[nameof(JsonMessage.RestrictedMessage)].ToString()));
        }

        [Fact]
        public void UnsetIdIsLeftOut()
        {
            // An unset Id is omitted entirely, while RestrictedMessage is still written as false.
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(new ReplyMessage()));

            Assert.False(data.ContainsKey(nameof(JsonMessage.Id)));
            Assert.False(bool.Parse(data[nameof(JsonMessage.RestrictedMessage)].ToString()));
        }
    }
}
