/*
 * Holds the agent's configuration as string properties and converts it to and from line-based
 * Name:"value" text. Parse builds a fresh instance by matching each line's key to an internal
 * property through reflection. ToConfigText writes every non-null property back in the same form,
 * so the two round-trip. Every setter stores its value and then raises Changed. SettingsStore.Load
 * subscribes to that event, so after loading, each assignment re-encrypts and rewrites the whole
 * config file from ToConfigText.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Agent {
  /// <summary>
  /// Setters store and notify without locking. Changed handlers run synchronously on the assigning
  /// thread, so an assignment returns only after any subscribed save has finished.
  /// </summary>
  internal class AgentSettings {
    /// <summary>
    /// Backing fields stay null until a setter or Parse assigns them. Null differs from empty:
    /// ToConfigText leaves out null properties but writes empty ones as Name:"".
    /// </summary>
    private string _coreLogName;
    private string _coreProcessName;
    private string _coreFileName;
    private string _serviceName;
    private string _serviceId;
    private string _agentUuid;
    private string _agentUpdateFolderName;
    private string _agentUpdateStatus;
    private string _previousAgentVersion;
    private string _ingenicoLibraryLogName;
    private string _desktopInterfaceProcessName;
    private string _desktopInterfaceFileName;
    private string _desktopInterfaceLogName;
    private string _gatewayUrl;
    private string _wixBundleName;
    private string _hostFileWebsocketsAddition;
    private string _wssCertLocation;
    private string _wssCertPassword;
    private string _wssAddress;
    private string _wsAddress;
    private string _coreListeningPort;
    private string _interProgramCommunicationsListeningPort;
    private string _terminalScreenPackageBaseUrl;
    private string _terminalScreenPackageTargetFileName;
    private string _terminalScreenPackageLocalDirectory;
    private string _terminalComPort;
    private string _merchantGroupId;
    private string _merchantAccountId;
    private string _merchantSftpUser;
    private string _mercureBaseUrl;
    private string _mercureSubscribeTopicBase;
    private string _mercureSubscribeToken;
    private string _mercurePublishTopicBase;
    private string _mercurePublishToken;
    private string _engagementS3TransferFolder;
    private string _cognitoTokenApiBaseUrl;
    private string _cognitoTokenApiAuthenticateEndpoint;
    private string _cognitoTokenApiValidateEndpoint;
    private string _cognitoTokenApiS3UploadEndpoint;
    private string _cognitoAccessToken;
    private string _cognitoUsername;
    private string _cognitoPassword;
    private string _eaglesoftConfig;
    private string _eaglesoftMajorVersion;
    private string _eaglesoftMinorVersion;
    private string _eaglesoftSharedFilesDirectory;
    private string _eaglesoftCsvHeaders;
    private string _eaglesoftDbAccessToken;
    private string _eaglesoftDbRhProductName;
    private string _eaglesoftS3UploadBucket;
    private string _eaglesoftS3UploadObjectKey;
    private string _eaglesoftPatientIdCustomFieldName;
    private string _eaglesoft1800To2000DbConnectorDll;
    private string _eaglesoft1800To2000DbConnectorNamespace;
    private string _eaglesoft2010ToCurrentDbConnectorDll;
    private string _eaglesoft2010ToCurrentDbConnectorNamespace;
    private string _dentrixConfig;
    private string _dentrixVersion;
    private string _dentrixConnectionString;

#pragma warning disable 0067

    /// <summary>
    /// Every property below follows this pattern: store the value, then call OnConfigChanged, even
    /// when the new value equals the old one. Property names are also the keys in the config text.
    /// Renaming one changes the key that Parse looks for and ToConfigText writes, so an existing
    /// file's line for the old name would no longer be read into it.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal string CoreLogName {
      get => _coreLogName;
      set {
        this._coreLogName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string CoreProcessName {
      get => _coreProcessName;
      set {
        this._coreProcessName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string CoreFileName {
      get => _coreFileName;
      set {
        this._coreFileName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string ServiceName {
      get => _serviceName;
      set {
        this._serviceName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string ServiceId {
      get => _serviceId;
      set {
        this._serviceId = value;
        OnConfigChanged();
      }
    }

    /// <summary>
    /// SettingsStore.Load replaces an empty or reserved value here with the machine GUID. Through
    /// this setter, that replacement saves the updated file at once.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal string AgentUuid {
      get => _agentUuid;
      set {
        this._agentUuid = value;
        OnConfigChanged();
      }
    }

    /// <summary>
    /// CoreCommon.GetInstallFolder appends this value to the Program Files (x86) folder and the
    /// assembly's company name. Path.Combine throws if it is null.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal string AgentUpdateFolderName {
      get => _agentUpdateFolderName;
      set {
        this._agentUpdateFolderName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string AgentUpdateStatus {
      get => _agentUpdateStatus;
      set {
        this._agentUpdateStatus = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string PreviousAgentVersion {
      get => _previousAgentVersion;
      set {
        this._previousAgentVersion = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string IngenicoLibraryLogName {
      get => _ingenicoLibraryLogName;
      set {
        this._ingenicoLibraryLogName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string DesktopInterfaceProcessName {
      get => _desktopInterfaceProcessName;
      set {
        this._desktopInterfaceProcessName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string DesktopInterfaceFileName {
      get => _desktopInterfaceFileName;
      set {
        this._desktopInterfaceFileName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string DesktopInterfaceLogName {
      get => _desktopInterfaceLogName;
      set {
        this._desktopInterfaceLogName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string GatewayUrl {
      get => _gatewayUrl;
      set {
        this._gatewayUrl = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string WixBundleName {
      get => _wixBundleName;
      set {
        this._wixBundleName = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string HostFileWebsocketsAddition {
      get => _hostFileWebsocketsAddition;
      set {
        this._hostFileWebsocketsAddition = value;
        OnConfigChanged();
      }
    }

    /// <summary>
    /// CertificateDownloader reads this value on each download attempt. A change made between its
    /// retries is used by the next attempt.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal string WssCertLocation {
      get => _wssCertLocation;
      set {
        this._wssCertLocation = value;
        OnConfigChanged();
      }
    }

    /// <summary>
    /// Secrets like this are plain strings in memory and are written by ToConfigText like any other
    /// value. The file's encryption is applied only by SettingsStore when it saves.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal string WssCertPassword {
      get => _wssCertPassword;
      set {
        this._wssCertPassword = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string WssAddress {
      get => _wssAddress;
      set {
        this._wssAddress = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string WsAddress {
      get => _wsAddress;
      set {
        this._wsAddress = value;
        OnConfigChanged();
      }
    }

    /// <summary>
    /// Ports are kept as strings. Nothing here checks that they are numeric or in range, so users
    /// of the value must parse it.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal string CoreListeningPort {
      get => _coreListeningPort;
      set {
        this._coreListeningPort = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string InterProgramCommunicationsListeningPort {
      get => _interProgramCommunicationsListeningPort;
      set {
        this._interProgramCommunicationsListeningPort = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string TerminalScreenPackageBaseUrl {
      get => _terminalScreenPackageBaseUrl;
      set {
        this._terminalScreenPackageBaseUrl = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string TerminalScreenPackageTargetFileName {
      get => _terminalScreenPackageTargetFileName;
      set {
        this._terminalScreenPackageTargetFileName = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string TerminalScreenPackageLocalDirectory {
      get => _terminalScreenPackageLocalDirectory;
      set {
        this._terminalScreenPackageLocalDirectory = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string TerminalComPort {
      get => _terminalComPort;
      set {
        this._terminalComPort = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string MerchantGroupId {
      get => _merchantGroupId;
      set {
        this._merchantGroupId = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string MerchantAccountId {
      get => _merchantAccountId;
      set {
        this._merchantAccountId = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string MerchantSftpUser {
      get => _merchantSftpUser;
      set {
        this._merchantSftpUser = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string MercureBaseUrl {
      get => _mercureBaseUrl;
      set {
        _mercureBaseUrl = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string MercureSubscribeTopicBase {
      get => _mercureSubscribeTopicBase;
      set {
        _mercureSubscribeTopicBase = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string MercureSubscribeToken {
      get => _mercureSubscribeToken;
      set {
        _mercureSubscribeToken = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string MercurePublishTopicBase {
      get => _mercurePublishTopicBase;
      set {
        _mercurePublishTopicBase = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string MercurePublishToken {
      get => _mercurePublishToken;
      set {
        _mercurePublishToken = value;
        OnConfigChanged();
      }
    }
    [Obfuscation(Exclude = true)]
    internal string EngagementS3TransferFolder {
      get => _engagementS3TransferFolder;
      set {
        _engagementS3TransferFolder = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string CognitoTokenApiBaseUrl {
      get => _cognitoTokenApiBaseUrl;
      set {
        this._cognitoTokenApiBaseUrl = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string CognitoTokenApiAuthenticateEndpoint {
      get => _cognitoTokenApiAuthenticateEndpoint;
      set {
        this._cognitoTokenApiAuthenticateEndpoint = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string CognitoTokenApiValidateEndpoint {
      get => _cognitoTokenApiValidateEndpoint;
      set {
        this._cognitoTokenApiValidateEndpoint = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string CognitoTokenApiS3UploadEndpoint {
      get => _cognitoTokenApiS3UploadEndpoint;
      set {
        this._cognitoTokenApiS3UploadEndpoint = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string CognitoAccessToken {
      get => _cognitoAccessToken;
      set {
        this._cognitoAccessToken = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string CognitoUsername {
      get => _cognitoUsername;
      set {
        this._cognitoUsername = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string CognitoPassword {
      get => _cognitoPassword;
      set {
        this._cognitoPassword = value;
        OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftConfig {
      get => _eaglesoftConfig;
      set {
        this._eaglesoftConfig = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftMajorVersion {
      get => _eaglesoftMajorVersion;
      set {
        this._eaglesoftMajorVersion = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftMinorVersion {
      get => _eaglesoftMinorVersion;
      set {
        this._eaglesoftMinorVersion = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftSharedFilesDirectory {
      get => _eaglesoftSharedFilesDirectory;
      set {
        this._eaglesoftSharedFilesDirectory = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftCsvHeaders {
      get => _eaglesoftCsvHeaders;
      set {
        this._eaglesoftCsvHeaders = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftDbAccessToken {
      get => _eaglesoftDbAccessToken;
      set {
        this._eaglesoftDbAccessToken = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftDbRhProductName {
      get => _eaglesoftDbRhProductName;
      set {
        this._eaglesoftDbRhProductName = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftS3UploadBucket {
      get => _eaglesoftS3UploadBucket;
      set {
        _eaglesoftS3UploadBucket = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftS3UploadObjectKey {
      get => _eaglesoftS3UploadObjectKey;
      set {
        _eaglesoftS3UploadObjectKey = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string EaglesoftPatientIdCustomFieldName {
      get => _eaglesoftPatientIdCustomFieldName;
      set {
        _eaglesoftPatientIdCustomFieldName = value;
        this.OnConfigChanged();
      }
    }

    /// <summary>
    /// Each DLL path and its namespace are separate properties. Setting both raises Changed twice,
    /// and once SettingsStore is subscribed, the file is written twice, the first time with only
    /// one of the pair updated.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal string Eaglesoft1800To2000DbConnectorDll {
      get => _eaglesoft1800To2000DbConnectorDll;
      set {
        this._eaglesoft1800To2000DbConnectorDll = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string Eaglesoft1800To2000DbConnectorNamespace {
      get => _eaglesoft1800To2000DbConnectorNamespace;
      set {
        _eaglesoft1800To2000DbConnectorNamespace = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string Eaglesoft2010ToCurrentDbConnectorDll {
      get => _eaglesoft2010ToCurrentDbConnectorDll;
      set {
        this._eaglesoft2010ToCurrentDbConnectorDll = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string Eaglesoft2010ToCurrentDbConnectorNamespace {
      get => _eaglesoft2010ToCurrentDbConnectorNamespace;
      set {
        _eaglesoft2010ToCurrentDbConnectorNamespace = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string DentrixConfig {
      get => _dentrixConfig;
      set {
        this._dentrixConfig = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string DentrixVersion {
      get => _dentrixVersion;
      set {
        this._dentrixVersion = value;
        this.OnConfigChanged();
      }
    }

    [Obfuscation(Exclude = true)]
    internal string DentrixConnectionString {
      get => _dentrixConnectionString;
      set {
        this._dentrixConnectionString = value;
        this.OnConfigChanged();
      }
    }

#pragma warning restore 0067

    /// <summary>
    /// Builds a new instance from config text, read as Key:value lines; the result is never null. A
    /// later line for the same key overwrites an earlier one. Setters fire Changed while parsing,
    /// but nothing can have subscribed to the new instance yet, so nothing is saved here. A null
    /// configText throws from Split.
    /// </summary>
    internal static AgentSettings Parse(string configText) {
      // A fresh instance means every property the text does not mention stays null.
      var agentConfig = new AgentSettings();

      // Lines must be separated by Environment.NewLine. Blank entries between separators are
      // dropped here.
      foreach (var line in configText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)) {
        // Skips whitespace-only lines, lines whose first non-blank character is '#', and lines
        // with no colon. The whitespace test also ensures Trim().First() has a character to read.
        if (string.IsNullOrWhiteSpace(line) || line.Trim().First() == '#' || !line.Contains(':')) {
          continue;
        }

        // Splits at the first colon only, so values may contain colons. For example, Key: "a:b"
        // gives key Key and value "a:b", still quoted and with its leading space.
        var pair = line.Split(new[] { ':' }, 2);
        // Matches the trimmed key by exact, case-sensitive name against internal instance
        // properties. Keys with no such property, including ones cased differently, are ignored
        // without error.
        var property = agentConfig.GetType().GetProperty(pair[0].Trim(), BindingFlags.Instance | BindingFlags.NonPublic);
        if (property != null) {
          var value = pair[1].Trim();
          // A key with nothing after the colon stores an empty string rather than leaving null, so
          // it is written back as Name:"".
          if (string.IsNullOrEmpty(value)) {
            property.SetValue(agentConfig, string.Empty, null);
            continue;
          }

          // One quote is stripped at each end, each independently and without unescaping. "abc"
          // becomes abc, "a"b" becomes a"b, and abc" becomes abc. Trim runs before stripping, so
          // spaces inside the quotes survive: " x " keeps its spaces around x.
          if (value.First() == '"') {
            value = value.Substring(1, value.Length - 1);
          }

          // A lone '"' becomes empty after the first strip, which has no trailing quote.
          if (value.EndsWith("\"")) {
            value = value.Substring(0, value.Length - 1);
          }

          property.SetValue(agentConfig, value, null);
        }
      }

      return agentConfig;
    }

    /// <summary>
    /// Writes Name:"value" and Environment.NewLine for each non-null internal property. Values are
    /// wrapped without escaping, and Parse undoes this by stripping one quote at each end. So
    /// values with inner or edge quotes, colons or edge spaces round-trip unchanged, but a value
    /// must not contain Environment.NewLine to be read back the same. Property order follows
    /// reflection and is not guaranteed; Parse does not rely on it.
    /// </summary>
    internal string ToConfigText() {
      var configText = string.Empty;
      foreach (var property in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)) {
        var value = property.GetValue(this, null);
        if (value != null) {
          // For example, a WssAddress of a:b produces the line WssAddress:"a:b".
          configText += $"{property.Name}:\"{value}\"{Environment.NewLine}";
        }
      }

      return configText;
    }

    /// <summary>
    /// Runs after the field is updated, so handlers such as SettingsStore's save see the new value.
    /// With no subscriber, the null-conditional call does nothing.
    /// </summary>
    private void OnConfigChanged() {
      Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// SettingsStore.Load attaches its save handler here. An exception thrown by a handler
    /// propagates out of the setter that raised it.
    /// </summary>
    internal event EventHandler<EventArgs> Changed;
  }
}
