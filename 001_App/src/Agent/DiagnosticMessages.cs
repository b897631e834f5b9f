/*
 * Defines three JSON message types: a log, an error and an exception message. Each derives from
 * JsonMessage, fixes its command name with a constant and holds only strings. A caller fills in
 * the properties and serializes the object with Newtonsoft.Json under the lowercase names given in
 * the JsonProperty attributes.
 */
namespace Agent {
    using Common.JsonMessage;
    using Newtonsoft.Json;

    internal static class DiagnosticMessages {
        [JsonObject]
        internal class LogMessage : JsonMessage {
            /// <summary>
            /// The command name is a constant marked as a JSON property, so every LogMessage
            /// carries the same value and deserializing cannot overwrite it.
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string LogCommand = "log";

            /// <summary>
            /// Backing fields start as empty strings, so a property left unset comes out as ""
            /// rather than null, though each setter still accepts and stores null.
            /// </summary>
            private string _triggeringCommand = string.Empty;

            /// <summary>
            /// Names the command that led to this log entry; ErrorMessage uses the same JSON key.
            /// </summary>
            [JsonProperty(PropertyName = "triggeringCommand")]
            public string TriggeringCommand {
                get { return _triggeringCommand; }
                set { _triggeringCommand = value; }
            }

            /// <summary>
            /// _pmlfStatus backs Status, so its value appears under the JSON key "status".
            /// </summary>
            private string _pmlfStatus = string.Empty;

            [JsonProperty(PropertyName = "status")]
            public string Status {
                get { return _pmlfStatus; }
                set { _pmlfStatus = value; }
            }

            private string _description = string.Empty;

            [JsonProperty(PropertyName = "description")]
            public string Description {
                get { return _description; }
                set { _description = value; }
            }
        }

        [JsonObject]
        internal class ErrorMessage : JsonMessage {
            /// <summary>
            /// This constant follows the same pattern as LogCommand, and its value is the only
            /// thing that tells an error message apart from a log message.
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string ErrorCommand = "error";

            private string _triggeringCommand = string.Empty;

            [JsonProperty(PropertyName = "triggeringCommand")]
            public string TriggeringCommand {
                get { return _triggeringCommand; }
                set { _triggeringCommand = value; }
            }

            private string _error = string.Empty;

            [JsonProperty(PropertyName = "error")]
            public string Error {
                get { return _error; }
                set { _error = value; }
            }

            private string _description = string.Empty;

            [JsonProperty(PropertyName = "description")]
            public string Description {
                get { return _description; }
                set { _description = value; }
            }
        }

        /// <summary>
        /// The exception arrives here as three strings, so the caller must turn the message, inner
        /// exception and stack trace into text first. No exception object is kept.
        /// </summary>
        internal class ExceptionMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string ExceptionCommand = "exception";

            private string _message = string.Empty;

            [JsonProperty(PropertyName = "message")]
            public string Message {
                get { return _message; }
                set { _message = value; }
            }

            private string _innerException = string.Empty;

            [JsonProperty(PropertyName = "innerException")]
            public string InnerException {
                get { return _innerException; }
                set { _innerException = value; }
            }

            private string _stackTrace = string.Empty;

            [JsonProperty(PropertyName = "stackTrace")]
            public string StackTrace {
                get { return _stackTrace; }
                set { _stackTrace = value; }
            }
        }
    }
}
