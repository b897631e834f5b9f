/*
 * Defines four JSON message types, each derived from JsonMessage, for the window commands
 * minimize, maximize, center and focus. Every message carries a window title and an origin
 * connection identifier under fixed JSON keys. Center and focus messages each add one boolean
 * option. The classes only hold data: their setters store any value, including null, without
 * checks.
 */
using System;
using Common.JsonMessage;
using Newtonsoft.Json;
namespace WindowControl
{
    internal static class WindowCommands
    {

        /// <summary>
        /// Each class pairs a constant command name with its own JSON key, so the command a message
        /// stands for is set by its type, not per instance.
        /// </summary>
        [JsonObject]
        internal class MinimizeWindowMessage : JsonMessage
        {
            [JsonProperty("command")]
            public const string CommandName = "minimizeWindow";
            [JsonProperty("windowTitle")]
            public string WindowTitle
            {
                get { return windowTitle; }
                set { windowTitle = value; }
            }
            /// <summary>
            /// Starts as an empty string, so a message built without a title holds "" rather than
            /// null.
            /// </summary>
            private string windowTitle = string.Empty;

            [JsonProperty("originConnectionId")]
            public Guid OriginConnectionId
            {
                get { return originConnectionId; }
                set { originConnectionId = value; }
            }
            /// <summary>
            /// Stays Guid.Empty, all zeros, until a sender identity is assigned or read from JSON.
            /// </summary>
            private Guid originConnectionId = Guid.Empty;
        }

        [JsonObject]
        internal class MaximizeWindowMessage : JsonMessage
        {
            [JsonProperty("command")]
            public const string CommandName = "maximizeWindow";
            [JsonProperty("windowTitle")]
            public string WindowTitle
            {
                get { return windowTitle; }
                set { windowTitle = value; }
            }
            private string windowTitle = string.Empty;

            [JsonProperty("originConnectionId")]
            public Guid OriginConnectionId
            {
                get { return originConnectionId; }
                set { originConnectionId = value; }
            }
            private Guid originConnectionId = Guid.Empty;
        }

        [JsonObject]
        internal class CenterWindowMessage : JsonMessage
        {
            [JsonProperty("command")]
            public const string CommandName = "centerWindow";
            [JsonProperty("windowTitle")]
            public string WindowTitle
            {
                get { return windowTitle; }
                set { windowTitle = value; }
            }
            private string windowTitle = string.Empty;
            /// <summary>
            /// Newtonsoft.Json runs the field initializer before it fills properties, so a message
            /// without the moveToPrimaryMonitor key deserializes with false here.
            /// </summary>
            [JsonProperty("moveToPrimaryMonitor")]
            public bool MoveToPrimaryMonitor
            {
                get { return moveToPrimaryMonitor; }
                set { moveToPrimaryMonitor = value; }
            }
            private bool moveToPrimaryMonitor = false;

            [JsonProperty("originConnectionId")]
            public Guid OriginConnectionId
            {
                get { return originConnectionId; }
                set { originConnectionId = value; }
            }
            private Guid originConnectionId = Guid.Empty;
        }

        [JsonObject]
        internal class FocusWindowMessage : JsonMessage
        {
            [JsonProperty("command")]
            public const string CommandName = "focusWindow";
            [JsonProperty("windowTitle")]
            public string WindowTitle
            {
                get { return windowTitle; }
                set { windowTitle = value; }
            }
            private string windowTitle = string.Empty;
            /// <summary>
            /// This key has the same text as CenterWindowMessage's command name, but here it is
            /// only a boolean flag on a focus request and stays false when omitted.
            /// </summary>
            [JsonProperty("centerWindow")]
            public bool CenterWindow
            {
                get { return centerWindow; }
                set { centerWindow = value; }
            }
            private bool centerWindow = false;

            /// <summary>
            /// As in the other messages, an omitted originConnectionId leaves Guid.Empty in place
            /// after deserialization.
            /// </summary>
            [JsonProperty("originConnectionId")]
            public Guid OriginConnectionId
            {
                get { return originConnectionId; }
                set { originConnectionId = value; }
            }
            private Guid originConnectionId = Guid.Empty;
        }
    }
}
