/*
 * Defines JSON messages that carry lists of per-form interface commands or field fetch requests,
 * plus messages that name a window to minimize, maximize, center or focus. The two item types,
 * InterfaceCommandMessage and FieldFetchRequest, have no command constant and appear here only as
 * elements of the Scripts lists. Every top-level message has an OriginConnectionId that stays
 * Guid.Empty until it is set.
 */
namespace Core.Structures {
    using Common.JsonMessage;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    public static class InterfaceMessages {
        [JsonObject]
        internal class InterfaceCommandMessage : JsonMessage {
            /// <summary>
            /// This field backs FormName despite its name, so its value appears under the JSON key
            /// "formName".
            /// </summary>
            private string _script = string.Empty;

            [JsonProperty(PropertyName = "formName")]
            public string FormName {
                get { return _script; }
                set { _script = value; }
            }

            /// <summary>
            /// This field backs InterfaceCommand and appears under the JSON key "interfaceCommand",
            /// not "fieldName".
            /// </summary>
            private string _fieldName = string.Empty;

            [JsonProperty(PropertyName = "interfaceCommand")]
            public string InterfaceCommand {
                get { return _fieldName; }
                set { _fieldName = value; }
            }
        }

        [JsonObject]
        internal class InterfaceScriptsMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string InterfacePmCommand = "interfacePM";

            /// <summary>
            /// The list starts empty, so items can be added to a new message straight away. A JSON
            /// null for "scripts" would replace it with null.
            /// </summary>
            private List<InterfaceCommandMessage> _scripts = new List<InterfaceCommandMessage>();

            [JsonProperty(PropertyName = "scripts")]
            public List<InterfaceCommandMessage> Scripts {
                get { return _scripts; }
                set { _scripts = value; }
            }

            /// <summary>
            /// A Guid cannot be null, so a message built without setting this property serializes
            /// Guid.Empty.
            /// </summary>
            private Guid _originConnectionId = Guid.Empty;

            [JsonProperty(PropertyName = "originConnectionId")]
            public Guid OriginConnectionId {
                get { return _originConnectionId; }
                set { _originConnectionId = value; }
            }
        }

        /// <summary>
        /// One fetch item holds a form name, a field name and a fetch command string for that
        /// field, and is used as an element of FetchDataMessage.Scripts.
        /// </summary>
        [JsonObject]
        internal class FieldFetchRequest : JsonMessage {
            /// <summary>
            /// As in InterfaceCommandMessage, the field named _script backs FormName.
            /// </summary>
            private string _script = string.Empty;

            [JsonProperty(PropertyName = "formName")]
            public string FormName {
                get { return _script; }
                set { _script = value; }
            }

            private string _fieldName = string.Empty;

            [JsonProperty(PropertyName = "fieldName")]
            public string FieldName {
                get { return _fieldName; }
                set { _fieldName = value; }
            }

            private string _fetchCommand = string.Empty;

            [JsonProperty(PropertyName = "fetchCommand")]
            public string FetchCommand {
                get { return _fetchCommand; }
                set { _fetchCommand = value; }
            }
        }

        [JsonObject]
        internal class FetchDataMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string FetchDataCommand = "fetchData";

            /// <summary>
            /// This list uses the same "scripts" JSON key as InterfaceScriptsMessage but holds a
            /// different item type, so a reader must use the command value to know which item type
            /// to expect.
            /// </summary>
            private List<FieldFetchRequest> _scripts = new List<FieldFetchRequest>();

            [JsonProperty(PropertyName = "scripts")]
            public List<FieldFetchRequest> Scripts {
                get { return _scripts; }
                set { _scripts = value; }
            }

            private Guid _originConnectionId = Guid.Empty;

            [JsonProperty(PropertyName = "originConnectionId")]
            public Guid OriginConnectionId {
                get { return _originConnectionId; }
                set { _originConnectionId = value; }
            }
        }

        /// <summary>
        /// MinimizeWindowMessage and MaximizeWindowMessage have the same shape and differ only in
        /// their command value.
        /// </summary>
        [JsonObject]
        internal class MinimizeWindowMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string MinimizeWindowCommand = "minimizeWindow";

            private string _windowTitle = string.Empty;

            [JsonProperty(PropertyName = "windowTitle")]
            public string WindowTitle {
                get { return _windowTitle; }
                set { _windowTitle = value; }
            }

            private Guid _originConnectionId = Guid.Empty;

            [JsonProperty(PropertyName = "originConnectionId")]
            public Guid OriginConnectionId {
                get { return _originConnectionId; }
                set { _originConnectionId = value; }
            }
        }

        [JsonObject]
        internal class MaximizeWindowMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string MaximizeWindowCommand = "maximizeWindow";

            private string _windowTitle = string.Empty;

            [JsonProperty(PropertyName = "windowTitle")]
            public string WindowTitle {
                get { return _windowTitle; }
                set { _windowTitle = value; }
            }

            private Guid _originConnectionId = Guid.Empty;

            [JsonProperty(PropertyName = "originConnectionId")]
            public Guid OriginConnectionId {
                get { return _originConnectionId; }
                set { _originConnectionId = value; }
            }
        }

        [JsonObject]
        internal class CenterWindowMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string CenterWindowCommand = "centerWindow";

            private string _windowTitle = string.Empty;

            [JsonProperty(PropertyName = "windowTitle")]
            public string WindowTitle {
                get { return _windowTitle; }
                set { _windowTitle = value; }
            }

            /// <summary>
            /// This flag is false when unset or missing from the JSON.
            /// </summary>
            [JsonProperty(PropertyName = "moveToPrimaryMonitor")]
            public bool MoveToPrimaryMonitor { get; set; }

            private Guid _originConnectionId = Guid.Empty;

            [JsonProperty(PropertyName = "originConnectionId")]
            public Guid OriginConnectionId {
                get { return _originConnectionId; }
                set { _originConnectionId = value; }
            }
        }

        [JsonObject]
        internal class FocusWindowMessage : JsonMessage {
            [JsonProperty(PropertyName = "command")]
            public const string FocusWindowCommand = "focusWindow";

            private string _windowTitle = string.Empty;

            [JsonProperty(PropertyName = "windowTitle")]
            public string WindowTitle {
                get { return _windowTitle; }
                set { _windowTitle = value; }
            }

            /// <summary>
            /// This is a bool flag on the focus request and is separate from the
            /// CenterWindowMessage class. It is false when unset.
            /// </summary>
            [JsonProperty(PropertyName = "centerWindow")]
            public bool CenterWindow { get; set; }

            private Guid _originConnectionId = Guid.Empty;

            [JsonProperty(PropertyName = "originConnectionId")]
            public Guid OriginConnectionId {
                get { return _originConnectionId; }
                set { _originConnectionId = value; }
            }
        }
    }
}
