/*
 * Defines the contract for a payment terminal session. Abstract members cover connecting,
 * switching online or offline, rebooting and resetting, setting amounts, prompting for signatures,
 * applying gateway responses and installing files. Concrete properties hold device identity and
 * per-transaction state. Identity and state can be read publicly but set only by this class or
 * subclasses. The listener, error message, retry count, signature data and last-activity time are
 * fully protected. The constructor fixes the connection string, which has no setter, and stamps
 * the last-activity time.
 */
using System;
using System.Collections.Generic;

namespace Agent
{
  internal abstract class PaymentSessionBase
  {
    private string manufacturer;
    private string deviceName;
    private string versionApplication;
    private string serialNumber;
    /// <summary>
    /// Readonly and assigned only in the constructor; TerminalSession hands it to the library when
    /// connecting and writes it into its connect and failure log lines.
    /// </summary>
    private readonly string connectionString;
    private string displayName;
    /// <summary>
    /// TerminalSession treats null here as no card data: its approval and capture handlers then
    /// report NoCardDataError instead of proceeding.
    /// </summary>
    private TextStore transaction;
    private string statusText;
    private string paymentMethod;
    private string errorMessage;
    private PaymentListener listener;
    /// <summary>
    /// In TerminalSession a forced HardReset or GoOnline keeps its force flag only once this count
    /// has reached 3; most events reset it to 0.
    /// </summary>
    private int retryCount;
    private string signatureData;
    /// <summary>
    /// Start of the 90-second window in which TerminalSession counts card-read retries.
    /// </summary>
    private DateTime lastActivity;

    public abstract string KernelVersion { get; protected set; }

    public abstract string TerminalName { get; }

    public abstract List<string> FilesToInstall { get; protected set; }

    public abstract string ScreenPackageVersion { get; protected set; }

    public abstract string EntryMode { get; }

    public abstract string ConnectionStatus { get; }

    public abstract void LoadTerminalPackages();

    public abstract bool IsConnected();

    public abstract bool IsOnline();

    public abstract void SetSignatureRequest(bool requesting);

    public abstract GatewayMessages.ConfigSnapshot BuildTransactionData();

    public abstract void Connect();

    public abstract void Disconnect();

    public abstract void RebootTerminal();

    public abstract void GoOnline(bool force = false);

    public abstract void GoOffline();

    public abstract void HardReset(bool force = false);

    public abstract void DisplayMessage(string message, int duration);

    public abstract void SetAmount(string amount, bool ignoreMissingCard = false);

    public abstract void ShowStatusMessage();

    public abstract void ReportException(Exception ex);

    /// <summary>
    /// TerminalSession returns the same response object with SignatureBase64 filled in, or null
    /// when no card data exists.
    /// </summary>
    public abstract GatewayMessages.ConfigResponse ProcessChipApproval(GatewayMessages.ConfigResponse response);

    public abstract GatewayMessages.ConfigResponse ProcessMsrAuthorization(GatewayMessages.ConfigResponse response);

    public abstract string PromptForSignature();

    public abstract void Beep(int frequency, int duration);

    internal abstract void InstallFile(string filePath);

    internal abstract void UpdateScreenPackage(string packagePath, string packageVersion);

    protected PaymentSessionBase(PaymentListener listener, string displayName, string connectionString)
    {
      // Set first, so the retry window is measured from construction until a read error opens a
      // new one.
      this.lastActivity = DateTime.UtcNow;
      this.Listener = listener;
      // Only the initial name; TerminalSession rebuilds it from manufacturer and device name on
      // connect.
      this.DisplayName = displayName;
      this.connectionString = connectionString;
    }

    public string Manufacturer
    {
      get
      {
        return this.manufacturer;
      }
      protected set
      {
        this.manufacturer = value;
      }
    }

    public string DeviceName
    {
      get
      {
        return this.deviceName;
      }
      protected set
      {
        this.deviceName = value;
      }
    }

    public string VersionApplication
    {
      get
      {
        return this.versionApplication;
      }
      protected set
      {
        this.versionApplication = value;
      }
    }

    public string SerialNumber
    {
      get
      {
        return this.serialNumber;
      }
      protected set
      {
        this.serialNumber = value;
      }
    }

    public string ConnectionString
    {
      get
      {
        return this.connectionString;
      }
    }

    public string DisplayName
    {
      get
      {
        return this.displayName;
      }
      protected set
      {
        this.displayName = value;
      }
    }

    public TextStore Transaction
    {
      get
      {
        return this.transaction;
      }
      protected set
      {
        this.transaction = value;
      }
    }

    public string StatusText
    {
      get
      {
        return this.statusText;
      }
      protected set
      {
        this.statusText = value;
      }
    }

    public string PaymentMethod
    {
      get
      {
        return this.paymentMethod;
      }
      protected set
      {
        this.paymentMethod = value;
      }
    }

    protected string ErrorMessage
    {
      get
      {
        return this.errorMessage;
      }
      set
      {
        this.errorMessage = value;
      }
    }

    protected PaymentListener Listener
    {
      get
      {
        return this.listener;
      }
      set
      {
        this.listener = value;
      }
    }

    protected DateTime LastActivity
    {
      get
      {
        return this.lastActivity;
      }
      set
      {
        this.lastActivity = value;
      }
    }

    protected int RetryCount
    {
      get
      {
        return this.retryCount;
      }
      set
      {
        this.retryCount = value;
      }
    }

    protected string SignatureData
    {
      get
      {
        return this.signatureData;
      }
      set
      {
        this.signatureData = value;
      }
    }
  }
}
