/*
 * Defines three JSON messages about signatures: a request that names a source, a reply that
 * carries the captured signature with terminal and connection text, and a bare signatureRequested
 * message. Each derives from JsonMessage and names its command with a constant. Its string fields
 * default to empty.
 */
namespace Agent {
    using Common.JsonMessage;
    using Newtonsoft.Json;

    internal static class SignatureMessages {
        [JsonObject]
        internal class GetSignatureMessage : JsonMessage {
            /// <summary>
            /// As in the other message classes, the command is a constant, so it is the same for
            /// every instance and is never set from incoming JSON.
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string GetSignatureCommand = "getSignature";

            private string _source = string.Empty;

            [JsonProperty(PropertyName = "source")]
            public string Source {
                get { return _source; }
                set { _source = value; }
            }
        }

        [JsonObject]
        internal class SignatureCapturedMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string SignatureCapturedCommand = "signatureCaptured";

            private string _source = string.Empty;

            [JsonProperty(PropertyName = "source")]
            public string Source {
                get { return _source; }
                set { _source = value; }
            }

            /// <summary>
            /// The signature is held as a string, so any captured data must be turned into text
            /// before it is set here.
            /// </summary>
            private string _signature = string.Empty;

            [JsonProperty(PropertyName = "signature")]
            public string Signature {
                get { return _signature; }
                set { _signature = value; }
            }

            /// <summary>
            /// TerminalMfrModel and Connection are free text, and nothing in this class checks
            /// their form or content.
            /// </summary>
            private string _terminalMfrModel = string.Empty;

            [JsonProperty(PropertyName = "terminalMfrModel")]
            public string TerminalMfrModel {
                get { return _terminalMfrModel; }
                set { _terminalMfrModel = value; }
            }

            private string _connection = string.Empty;

            [JsonProperty(PropertyName = "connection")]
            public string Connection {
                get { return _connection; }
                set { _connection = value; }
            }
        }

        /// <summary>
        /// This class adds no data of its own to JsonMessage, so its command constant alone
        /// identifies it.
        /// </summary>
        [JsonObject]
        internal class SignatureRequestedMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string SignatureRequestedCommand = "signatureRequested";
        }
    }
}
