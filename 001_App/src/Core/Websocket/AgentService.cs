namespace Core.Websocket
{
    /// <summary>
    /// Values the self-update checks the update link and file against. The extensions carry no
    /// leading dot, because AgentUpdater cuts the file name after its last '.'.
    /// </summary>
    internal static class AgentService
    {
        internal const string HTTP_PROTOCOL = "http";
        internal const string HTTPS_PROTOCOL = "https";
        internal const string MSI_FILE_EXTENSION = "msi";
        internal const string ZIP_FILE_EXTENSION = "zip";
        /// <summary>
        /// The service program's file name, cut from the registered install path to leave its
        /// folder.
        /// </summary>
        internal const string DESIG_LOG_7 = "Agent.exe";
        internal const string QUOTATION_CHH = "\"";
        internal const string SINGLE_QUOTATION = "'";
    }
}
