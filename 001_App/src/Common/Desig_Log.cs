namespace Common
{
    /// <summary>
    /// Texts of the self-update (AgentUpdater) and of the websocket hosts (WebSocketHostBase): log
    /// lines, registry names under HKLM\SubKeyName, and the pieces of the PowerShell commands that
    /// install an update. AgentUpdateSucceeded and AgentUpdateFailed are the AgentUpdateStatus
    /// values that WebSocketService reports to the portal, so they must stay "completed" and
    /// "failed".
    /// </summary>
    internal static class Desig_Log
    {
        // Update status kept in the settings and read by WebSocketService.ReportUpdateStatus.
        internal const string AgentUpdateSucceeded = "completed";
        internal const string AgentUpdateFailed = "failed";

        // Registry values of the update state. They sit in the agent's own key under HKLM, the one
        // SettingsStore opens, or creates, for the machine guid before the service starts.
        internal static readonly string SubKeyName = nj.ResourceStrings.aV();
        /// <summary>
        /// The registry value names are the quoted texts, not the constant names; changing a text
        /// leaves values written under the old name unread.
        /// </summary>
        internal const string AgentUpdateStatusName = "AgentVersion";
        internal const string AgentUpdateName = "AgentUpdate";
        internal const string Started = "started";
        internal const string Completed = "completed";
        internal const string MachineKeyNotFound = "The agent registry key was not found.";
        internal const string CreateSubKey = "The agent registry key could not be opened for writing.";
        internal const string ExceptionHandleRegistryValueFailure = "The agent registry value could not be read.";

        // Update download and installation.
        internal const string CompanyName = "The assembly has no company attribute.";
        internal const string PaymentUpdate = "PaymentUpdate";
        internal const string ClearUpdateFolderMethodFailed = "Clearing the update folders failed.";
        internal const string UpdateSetupLog = "Downloading the agent update for version ";
        internal const string FailedDownloadFile = "Failed to download the file ";
        /// <summary>
        /// It follows a file name: FailedDownloadFile + "a.msi" + InvalidPath reads "Failed to
        /// download the file a.msi: the path is invalid."
        /// </summary>
        internal const string InvalidPath = ": the path is invalid.";
        internal const string File = "File ";
        internal const string DownloadedFromUrl = " was downloaded for version ";
        internal const string UpdateDownloadFailed = "Downloading or installing the agent update failed: ";
        internal const string AgentUpdatedFromVersion = "The agent was updated from version ";
        internal const string ToVersion = " to version ";
        internal const string AgentVersionNotChanged = "The agent update did not change the agent version.";
        internal const string CheckAgentVersionMethodFailed = "Checking the agent version after an update failed.";
        internal const string Uri = "uri";
        internal const string UriIsNullOrWhiteSpace = "The update URI is null or white space.";
        internal const string InvalidFilePathUri = "The update URI is not a local file URI.";
        internal const string SpecifiedLocalFileNotFound = "The specified local update file was not found.";
        internal const string FailedToReadLocalFile = "Failed to read the local update file ";
        internal const string ColonError = ": ";

        // Setup package (msi): msiexec run from the update folder with the integration's properties.
        internal const string Eaglesoft = "Eaglesoft";
        internal const string Dentrix = "Dentrix";
        internal const string EaglesoftAndDentrix = "EaglesoftAndDentrix";
        internal const string DefaultValue = "default";
        /// <summary>
        /// The setup command is these pieces in order, each followed by its value: the folder, the
        /// msi file, the configuration, the version and the integration properties, closed by
        /// Silent.
        /// </summary>
        internal const string SelectedUpdatePath = "Set-Location -LiteralPath '";
        internal const string SelectedExtension = "'; ";
        /// <summary>
        /// -Wait holds PowerShell until msiexec exits, so the install is over when the script
        /// returns.
        /// </summary>
        internal const string CommandSetupName = "Start-Process -FilePath msiexec.exe -Wait -ArgumentList '/i \"";
        /// <summary>
        /// Each value sits in double quotes inside the single-quoted argument list, so a value must
        /// hold neither a single nor a double quote.
        /// </summary>
        internal const string ConfigurationName = "\" CONFIGURATION=\"";
        internal const string Version = "\" VERSION=\"";
        internal const string CognitoUsername = "\" COGNITOUSERNAME=\"";
        internal const string CognitoPassword = "\" COGNITOPASSWORD=\"";
        internal const string MerchantGroupId = "\" MERCHANTGROUPID=\"";
        internal const string MerchantId = "\" MERCHANTID=\"";
        internal const string S3Bucket = "\" S3BUCKET=\"";
        internal const string S3ObjectKey = "\" S3OBJECTKEY=\"";
        internal const string SftpUserName = "\" SFTPUSERNAME=\"";
        internal const string DConnectionString = "\" DENTRIXCONNECTIONSTRING=\"";
        /// <summary>
        /// /qn installs with no user interface; the closing quote ends the argument list that
        /// CommandSetupName opened.
        /// </summary>
        internal const string Silent = "\" /qn'";

        // Files package (zip): back up the installed files, then extract the update over them.
        internal const string Name = "DisplayIcon";
        /// <summary>
        /// The pattern is anchored and uses +, so the whole path must match and an empty one fails.
        /// "C:\Program Files (x86)\X" passes, while $, ; and quotes are refused, as they would end
        /// or expand the double-quoted $destination.
        /// </summary>
        internal const string PathRegex = @"^[A-Za-z0-9 .:\\/()_-]+$";
        internal const string RegistryPathContainsUnsafeCharacters = "The installation path in the registry holds unsafe characters.";
        internal const string FailedToGetRegistryValue = "The installation path could not be read from the registry.";
        internal const string SourceServiceName = "$serviceId = \"";
        internal const string DestinationServiceName = "\"";
        internal const string SourceContentFilePath = "$contentPath = Join-Path $env:ProgramData \"";
        internal const string SourceContentFolderName = "\"";
        internal const string SourceIdentifierFilePath = "$identifierFile = Join-Path $contentPath 'identifier'";
        internal const string SourceIdentifierFileDestination = "if (Test-Path -LiteralPath $identifierFile) { Copy-Item -LiteralPath $identifierFile -Destination $env:TEMP -Force }";
        /// <summary>
        /// With a folder name X between the pieces, this gives $backupPath = Join-Path $env:TEMP
        /// "X_backup".
        /// </summary>
        internal const string SourceBackupFilePath = "$backupPath = Join-Path $env:TEMP \"";
        internal const string SourceBackupFolderName = "_backup\"";
        internal const string SourceCopyDestinationPath = "$destination = \"";
        /// <summary>
        /// The wildcard copies the folder's contents rather than the folder itself; *&gt; $null
        /// drops every output stream, so the backup adds nothing to the script's output.
        /// </summary>
        internal const string SourceCopyRedirectSuffix = "\"; New-Item -ItemType Directory -Path $backupPath -Force *> $null; Copy-Item -Path (Join-Path $destination '*') -Destination $backupPath -Recurse -Force *> $null";
        internal const string UpdateExtractPath = "Expand-Archive -LiteralPath \"";
        /// <summary>
        /// -Force overwrites files already there, which is why the backup has to run before the
        /// extraction.
        /// </summary>
        internal const string UpdateExtractDestinationPath = "\" -DestinationPath $destination -Force";

        // PowerShell output.
        internal const string PowershellScriptOutputString = "PowerShell output: ";
        internal const string PowershellErrorInScript = "PowerShell error in the update script: {0}";
        internal const string PowershellError = "Running PowerShell failed: ";

        // Websocket hosts.
        internal const string ListeningAddress = ":";
        internal const string LoadingCertificateMethodFailed = "Loading the websocket certificate failed.";
        internal const string CertificateExpired = "The websocket certificate has expired.";
        internal const string CertificateInvalid = "No valid websocket certificate; the server listens without TLS.";
        internal const string FleckLogError = "Websocket server error: ";
        internal const string FleckLogWarning = "Websocket server warning: ";
        internal const string DisposeNoListenSocket = "Dispose called with no listen socket.";
        internal const string WebSocketStarted = "Websocket server started on port ";
        internal const string WebSocketServerCreationFailed = "Creating the websocket server failed.";
        internal const string WebsocketHandleMethodName = "Websocket connection error.";
        internal const string WebsocketMessageDataNull = "The websocket message holds no data.";
        internal const string MissingJsonCommand = "The websocket message has no command.";
        internal const string WebsocketIsNull = "The websocket connection is null.";
        internal const string RestartingWebsocket = "Restarting the websocket server.";
    }
}
