/*
 * Defines the shapes of the JSON messages the agent uses. Each one is a nested class that derives
 * from Common.JsonMessage.JsonMessage and adds a constant command name. Some also add payload
 * properties that JsonProperty maps to JSON names. The classes hold no logic: every property just
 * passes through to a private backing field, so serialization and dispatch live in the base class
 * or in callers. String fields start as string.Empty and int or bool fields start at 0 or false,
 * so a message built without setting them carries empty or zero values rather than null.
 */
using System;
using Newtonsoft.Json;

namespace Agent
{
    /// <summary>
    /// A static class, so it cannot be instantiated and only groups the message types under one
    /// name.
    /// </summary>
    internal static class Messages
    {
        [JsonObject]
        internal class TerminalOnlineMessage : Common.JsonMessage.JsonMessage
        {
            /// <summary>
            /// The command value is a const field tagged with the JSON name command.
            /// AgentOnlineMessage uses the same string online, so the command alone does not tell
            /// the two apart; only their payload fields differ.
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string OnlineCommand = "online";

            /// <summary>
            /// The JSON name terminalMfrModel differs from the C# name. Renaming the property keeps
            /// the wire format, but editing PropertyName changes it.
            /// </summary>
            [JsonProperty(PropertyName = "terminalMfrModel")]
            public string TerminalModel
            {
                get
                {
                    return terminalModel;
                }
                set
                {
                    terminalModel = value;
                }
            }

            [JsonProperty(PropertyName = "version")]
            public string Version
            {
                get
                {
                    return version;
                }
                set
                {
                    version = value;
                }
            }

            [JsonProperty(PropertyName = "connection")]
            public string Connection
            {
                get
                {
                    return connection;
                }
                set
                {
                    connection = value;
                }
            }

            /// <summary>
            /// These start empty rather than null, so a message sent without setting them still
            /// holds empty strings for all three properties.
            /// </summary>
            private string terminalModel = string.Empty;

            private string version = string.Empty;

            private string connection = string.Empty;
        }

        /// <summary>
        /// This message carries nothing beyond its command value connected. DisconnectedMessage
        /// below has the same shape with disconnected.
        /// </summary>
        [JsonObject]
        internal class ConnectedMessage : Common.JsonMessage.JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string ConnectedCommand = "connected";
        }

        [JsonObject]
        internal class DisconnectedMessage : Common.JsonMessage.JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string DisconnectedCommand = "disconnected";
        }

        [JsonObject]
        internal class HardResetMessage : Common.JsonMessage.JsonMessage
        {
            /// <summary>
            /// The command value is terminalHardReset, tagged with the JSON name command like the
            /// other messages here.
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string HardResetCommand = "terminalHardReset";

            [JsonProperty(PropertyName = "delay")]
            public int Delay
            {
                get
                {
                    return delay;
                }
                set
                {
                    delay = value;
                }
            }

            [JsonProperty(PropertyName = "allowRetry")]
            public bool AllowRetry
            {
                get
                {
                    return allowRetry;
                }
                set
                {
                    allowRetry = value;
                }
            }

            /// <summary>
            /// If left unset, delay is 0 and allowRetry is false, the defaults for int and bool.
            /// </summary>
            private int delay;

            private bool allowRetry;
        }

        [JsonObject]
        internal class SetAmountMessage : Common.JsonMessage.JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string SetAmountCommand = "setAmount";

            /// <summary>
            /// The amount is held as text, not a number, so its formatting is whatever the caller
            /// puts in. It is an empty string until set.
            /// </summary>
            [JsonProperty(PropertyName = "amount")]
            public string Amount
            {
                get
                {
                    return amount;
                }
                set
                {
                    amount = value;
                }
            }

            private string amount = string.Empty;
        }

        [JsonObject]
        internal class ConnectMessage : Common.JsonMessage.JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string ConnectCommand = "connect";

            /// <summary>
            /// This uses the JSON name agentVersion, the same name AgentOnlineMessage uses for its
            /// version property.
            /// </summary>
            [JsonProperty(PropertyName = "agentVersion")]
            public string AgentVersion
            {
                get
                {
                    return agentVersion;
                }
                set
                {
                    agentVersion = value;
                }
            }

            private string agentVersion = string.Empty;
        }

        [JsonObject]
        internal class AgentOnlineMessage : Common.JsonMessage.JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string OnlineCommand = "online";

            /// <summary>
            /// Unlike TerminalOnlineMessage, this online message carries allowRetry and
            /// agentVersion instead of model, version and connection.
            /// </summary>
            [JsonProperty(PropertyName = "allowRetry")]
            public bool AllowRetry
            {
                get
                {
                    return allowRetry;
                }
                set
                {
                    allowRetry = value;
                }
            }

            [JsonProperty(PropertyName = "agentVersion")]
            public string AgentVersion
            {
                get
                {
                    return agentVersion;
                }
                set
                {
                    agentVersion = value;
                }
            }

            private string agentVersion = string.Empty;

            private bool allowRetry;
        }

        [JsonObject]
        internal class DisplayTextMessage : Common.JsonMessage.JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string DisplayCommand = "displayMessage";

            [JsonProperty(PropertyName = "message")]
            public string Message
            {
                get
                {
                    return message;
                }
                set
                {
                    message = value;
                }
            }

            /// <summary>
            /// This is sent under the JSON name seconds alongside message. If never set it stays 0.
            /// </summary>
            [JsonProperty(PropertyName = "seconds")]
            public int Seconds
            {
                get
                {
                    return seconds;
                }
                set
                {
                    seconds = value;
                }
            }

            private string message = string.Empty;

            private int seconds;
        }
    }
}
