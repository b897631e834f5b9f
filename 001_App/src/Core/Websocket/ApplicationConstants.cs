using Agent;

namespace Core.Websocket
{
    internal static class ApplicationConstants
    {
        /// <summary>
        /// The settings values that switch an integration on; they are the Integrations flags.
        /// </summary>
        internal static class AgentService
        {
            internal const string EAGLESOFT = Integrations.EaglesoftFlags.EaglesoftTrue;
            internal const string DENTRIX = Integrations.DentrixFlags.DentrixTrue;
        }
    }
}
