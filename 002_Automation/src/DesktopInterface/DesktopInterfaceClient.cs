using System;
using System.Linq;
using Automation;
using Common.InterProcessCommunicationClient;
using Common.Log;
using Core.Structures;
using Newtonsoft.Json.Linq;
using Websocket.Client;
using WindowControl;

namespace DesktopInterface
{
    /// <summary>
    /// The helper's link to the service. It registers when the service greets it, plays each
    /// forwarded command in turn on the receiving thread, answers the portal connection that
    /// asked, and ends the program on shutdown.
    /// </summary>
    internal class DesktopInterfaceClient : InterProcessCommunicationClient
    {
        public DesktopInterfaceClient(string wssAddress, string wsAddress, string coreCommunicationPort)
            : base(wssAddress, wsAddress, coreCommunicationPort)
        {
        }

        protected override void ShutdownHandler()
        {
            StopListening();
        }

        /// <summary>
        /// A command that throws is answered as failed; an unknown command gets no answer.
        /// </summary>
        protected override void WebSocketMessageHandler(ResponseMessage responseMessage)
        {
            var reply = new DesktopInterfaceMessages.ResultMessage();
            try
            {
                var message = JObject.Parse(responseMessage.Text);
                reply.Command = (string) message["command"];
                reply.Id = (Guid?) message["originConnectionId"];
                switch (reply.Command)
                {
                    case InterProcessCommunicationMessages.StartupMessage.StartupCommand:
                        SendMessage(new DesktopInterfaceMessages.RegistrationMessage());
                        return;
                    case InterProcessCommunicationMessages.ShutdownMessage.ShutdownCommand:
                        ShutdownHandler();
                        return;
                    case InterfaceMessages.InterfaceScriptsMessage.InterfacePmCommand:
                        reply.Success = message.ToObject<InterfaceMessages.InterfaceScriptsMessage>().Scripts
                            .All(script => WindowAutomation.RunWindowScript(script.FormName, script.InterfaceCommand));
                        break;
                    case InterfaceMessages.FetchDataMessage.FetchDataCommand:
                        reply.Data = message.ToObject<InterfaceMessages.FetchDataMessage>().Scripts.ToDictionary(
                            field => field.FieldName,
                            field => WindowAutomation.RunWindowScriptForResult(field.FormName, field.FetchCommand));
                        reply.Success = reply.Data.Values.All(value => value != null);
                        break;
                    case WindowCommands.MinimizeWindowMessage.CommandName:
                        reply.Success = WindowAutomation.MinimizeWindowByTitle(
                            message.ToObject<WindowCommands.MinimizeWindowMessage>().WindowTitle);
                        break;
                    case WindowCommands.MaximizeWindowMessage.CommandName:
                        reply.Success = WindowAutomation.RestoreWindowByTitle(
                            message.ToObject<WindowCommands.MaximizeWindowMessage>().WindowTitle);
                        break;
                    case WindowCommands.CenterWindowMessage.CommandName:
                        reply.Success = WindowAutomation.CheckWindowByTitle(
                            message.ToObject<WindowCommands.CenterWindowMessage>().WindowTitle, true);
                        break;
                    case WindowCommands.FocusWindowMessage.CommandName:
                        var focus = message.ToObject<WindowCommands.FocusWindowMessage>();
                        reply.Success = WindowAutomation.ActivateWindowByTitle(focus.WindowTitle, true) &&
                                        (!focus.CenterWindow || WindowAutomation.CheckWindowByTitle(focus.WindowTitle, true));
                        break;
                    default:
                        Log.WriteWarningLog($"{nameof(DesktopInterfaceClient)} - unknown command: {reply.Command}");
                        return;
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, $"{nameof(DesktopInterfaceClient)} - {reply.Command}");
            }

            SendMessage(reply);
        }
    }
}
