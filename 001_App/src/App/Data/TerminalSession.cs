/*
 * Adapts a TerminalLibrary device to the PaymentSessionBase contract and forwards its callbacks to
 * a PaymentListener. The constructor binds every library callback to a private handler, then
 * clears state. Card events build the Transaction store: OnEmvCardRead fills it for chip reads,
 * and OnMsrCardWaitingOnAmount starts an empty one for swipes. The data-captured and
 * auth-requested handlers add more slots and ask the listener for authorization.
 * ProcessChipApproval and ProcessMsrAuthorization then apply the gateway result on the device and
 * copy SignatureData into the response. ResetState clears status, error, payment method, signature
 * and Transaction, and runs on connect, online or offline changes, resets and card insertion.
 * Reboot, online, offline and reset commands first require the connected status.
 */
using Agent;
using IngenicoLibrary;
using nj;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;

namespace App.Data
{
  internal class TerminalSession : PaymentSessionBase
  {
    /// <summary>
    /// Created once in the constructor; every device call and callback registration goes through
    /// this instance.
    /// </summary>
    private readonly TerminalLibrary terminal;
    /// <summary>
    /// Filled from the unit data on connect; the KernelVersion getter may return the contactless
    /// kernel instead.
    /// </summary>
    private string kernelVersion;
    private List<string> filesToInstall;
    private string screenPackageVersion;

    public TerminalSession(PaymentListener listener, string displayName, string connectionString)
      : base(listener, displayName, connectionString)
    {
      this.terminal = new TerminalLibrary();
      this.RegisterCallbacks();
      this.ResetState(null);
    }

    public override string KernelVersion
    {
      get
      {
        // The contactless kernel version is returned only when the application name equals
        // TerminalAppName and the entry mode equals ChipEntryMode; in every other case the value
        // stored on connect is returned.
        return this.TerminalApplicationName == ResourceStrings.TerminalAppName() && this.terminal.EntryMode == ResourceStrings.ChipEntryMode() ? this.terminal.ContactlessKernelVersion : this.kernelVersion;
      }
      protected set
      {
        this.kernelVersion = value;
      }
    }

    public override List<string> FilesToInstall
    {
      get
      {
        return this.filesToInstall;
      }
      protected set
      {
        this.filesToInstall = value;
      }
    }

    public override string ScreenPackageVersion
    {
      get
      {
        return this.screenPackageVersion;
      }
      protected set
      {
        this.screenPackageVersion = value;
      }
    }

    public override string EntryMode
    {
      get
      {
        return this.terminal.EntryMode;
      }
    }

    public override string TerminalName
    {
      get
      {
        return this.terminal.TerminalName;
      }
    }

    public override string ConnectionStatus
    {
      get
      {
        return this.terminal.GetConnectionStatus(30);
      }
    }

    private string TerminalApplicationName
    {
      get
      {
        return this.terminal.TerminalApplicationName;
      }
    }

    public override void ReportException(Exception ex)
    {
      // The error status is set before the listener is called, so it is already in place during
      // ReportError.
      this.StatusText = ResourceStrings.StatusError();
      this.Listener.ReportError(ex, null);
    }

    public override void LoadTerminalPackages()
    {
      // The two lookups are guarded separately, so a failed screen package query still lets the
      // file list load; each failure is logged and replaced by a fallback instead of propagating.
      try
      {
        this.ScreenPackageVersion = this.terminal.GetTerminalScreenPackageVersion();
      }
      catch (Exception ex)
      {
        Common.Log.Log.LogException(ex, ResourceStrings.ScreenPackageVersionError());
        this.ScreenPackageVersion = ResourceStrings.UnknownVersion();
      }

      try
      {
        this.FilesToInstall = this.terminal.GetTerminalFilesToInstallList();
      }
      catch (Exception ex)
      {
        Common.Log.Log.LogException(ex, ResourceStrings.FilesToInstallError());
        // An empty list rather than null keeps FilesToInstall non-null after a failure.
        this.FilesToInstall = new List<string>();
      }
    }

    public override bool IsConnected()
    {
      // Accepts either the connected or the online status string, whereas EnsureConnected accepts
      // only the connected one.
      string connectionStatus = this.terminal.GetConnectionStatus(3);
      return connectionStatus == ResourceStrings.ConnectionStatusConnected() || connectionStatus == ResourceStrings.ConnectionStatusOnline();
    }

    public override bool IsOnline()
    {
      return this.terminal.TerminalIsOnline;
    }

    public override void SetSignatureRequest(bool requesting)
    {
      this.terminal.RequestingSignature = requesting;
    }

    public override void Beep(int frequency, int duration)
    {
      this.terminal.Beep(frequency, duration);
    }

    /// <summary>
    /// Requires a non-null Transaction, because every card field is read from its slots. Slot1 goes
    /// to Aid, and Slot3 gives the card number and brand. Slot2 gives the label, falling back to
    /// the brand when empty, and Slot6 gives the expiration.
    /// </summary>
    public override Agent.GatewayMessages.ConfigSnapshot BuildTransactionData()
    {
      // Gateway result fields are placeholders: zero codes, pending status and empty strings. Both
      // authorized and original amount take the terminal's current Amount, and the date is local
      // time formatted with the invariant culture.
      return new Agent.GatewayMessages.ConfigSnapshot()
      {
        CardReadType = this.terminal.CardReadType,
        EntryMode = this.terminal.EntryMode,
        ProcessingData = new Agent.GatewayMessages.CardInformation()
        {
          Aid = this.Transaction.Slot1(),
          CardBrand = PaymentListener.GetCardBrand(this.Transaction.Slot3()),
          ApplicationLabel = string.IsNullOrEmpty(this.Transaction.Slot2()) ? PaymentListener.GetCardBrand(this.Transaction.Slot3()) : this.Transaction.Slot2(),
          CardExpiration = this.Transaction.Slot6(),
          CardFirstName = this.terminal.CardFirstName,
          CardLastName = this.terminal.CardLastName,
          CardNumber = Regex.Replace(this.Transaction.Slot3(), ResourceStrings.NonDigitPattern(), string.Empty),
          ProcessingEntryMode = this.PaymentMethod,
          SignatureBase64 = string.Empty
        },
        TransactionResponseData = new Agent.GatewayMessages.ConfigDetails()
        {
          GatewayResult = 0L,
          ResponseCode = 0L,
          GatewayMessage = string.Empty,
          RemainingAmount = ResourceStrings.ZeroAmount(),
          InternalMessage = ResourceStrings.PendingStatus(),
          TransactionCode = ResourceStrings.PendingStatus(),
          AuthorizationCode = string.Empty,
          NetworkMerchantId = string.Empty,
          AuthorizedAmount = this.terminal.Amount,
          ResponseDescription = string.Empty,
          OriginalAmount = this.terminal.Amount,
          CardClass = ResourceStrings.PendingStatus(),
          NetworkTerminalId = string.Empty,
          TransactionDate = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture),
          ReceiptTagData = string.Empty,
          VaultResponse = string.Empty
        }
      };
    }

    public override void Connect()
    {
      this.terminal.Connect(this.ConnectionString);
    }

    public override void Disconnect()
    {
      this.terminal.Disconnect();
    }

    public override void RebootTerminal()
    {
      // Throws before touching the device unless it reports the connected status.
      this.EnsureConnected();
      this.terminal.Reboot();
    }

    public override void GoOnline(bool force = false)
    {
      this.EnsureConnected();
      // A non-forced call restarts the retry count, and a forced one keeps its force only when
      // RetryCount has already reached 3. For example, with RetryCount 2 a forced call goes
      // through as non-forced, while with RetryCount 3 it stays forced.
      if (!force)
        this.RetryCount = 0;
      if (this.RetryCount < 3)
        force = false;
      this.terminal.Online(force);
      // State is cleared after the switch, so any transaction in progress is dropped.
      this.ResetState(null);
    }

    public override void GoOffline()
    {
      this.EnsureConnected();
      this.terminal.Offline();
      this.ResetState(null);
    }

    public override void HardReset(bool force = false)
    {
      this.EnsureConnected();
      // Same retry gate as GoOnline, applied after the device has finished waiting for card
      // removal.
      if (!force)
        this.RetryCount = 0;
      // Blocks the calling thread until the library's card-removal task completes.
      this.terminal.CardRemovalWaiter().Wait();
      // When force survives the gate, the resetting message is shown for 3 before the forced
      // reset.
      if (this.RetryCount < 3)
        force = false;
      else
        this.DisplayMessage(ResourceStrings.ResettingMessage(), 3);
      this.terminal.HardReset(force);
      // ResetState runs last, so any status a caller set before this call is cleared.
      this.ResetState(null);
    }

    public override string PromptForSignature()
    {
      return this.terminal.PromptForSignature(true);
    }

    public override void DisplayMessage(string message, int duration)
    {
      this.terminal.DisplayMessage(message, duration);
    }

    public override void SetAmount(string amount, bool ignoreMissingCard = false)
    {
      // Without a card transaction the amount is not sent and an error is reported instead;
      // ignoreMissingCard skips this check.
      if (!ignoreMissingCard && this.Transaction == null)
      {
        this.StatusText = ResourceStrings.StatusError();
        this.ErrorMessage = ResourceStrings.NoCardDataError();
        this.Listener.ReportError(new Exception(this.ErrorMessage), ResourceStrings.SetAmountContext());
      }
      else
      {
        this.terminal.SetAmount(amount, false);
        // After sending, the terminal's own Amount is checked: if it is still empty the status
        // signals a missing amount, otherwise the status is left as it was.
        if (!string.IsNullOrEmpty(this.terminal.Amount))
          return;
        this.StatusText = ResourceStrings.StatusAmountMissing();
      }
    }

    public override void ShowStatusMessage()
    {
      this.StatusText = ResourceStrings.StatusReady();
    }

    public override Agent.GatewayMessages.ConfigResponse ProcessChipApproval(Agent.GatewayMessages.ConfigResponse response)
    {
      // Without card data no device step is taken and null is returned instead of the response.
      if (this.Transaction == null)
      {
        this.StatusText = ResourceStrings.StatusError();
        this.ErrorMessage = ResourceStrings.NoCardDataError();
        this.Listener.ReportError(new Exception(this.ErrorMessage), ResourceStrings.ChipApprovalContext());
        return null;
      }
      // Slot11 holds the card type stored by OnEmvChipCardDataCaptured. A type matching neither
      // the swiped nor the chip values skips both branches and only copies SignatureData into the
      // response.
      string cardType = this.Transaction.Slot11();
      if (cardType == ResourceStrings.CardTypeSwiped() || cardType == ResourceStrings.CardTypeSwipedAlt())
      {
        // Response codes 0 and 1 both take the approval path; any other code takes the decline
        // path.
        if (response.TransactionResponseData.ResponseCode == 0L || response.TransactionResponseData.ResponseCode == 1L)
        {
          // A non-empty VaultResponse sets this flag, which goes to the terminal and also decides
          // the vault-only signature case below.
          bool isDebitCard = !string.IsNullOrEmpty(response.TransactionResponseData.VaultResponse);
          this.SignatureData = this.terminal.CaptureSignatureAndShowApproved(this.Transaction.Slot9(), isDebitCard);
          // A null signature gives plain approval. A non-empty one with Slot9 equal to
          // NoSignatureRequired gives approval without signature. A non-empty one with another
          // Slot9 and a vault response marks the response SignatureOnlyForVault. Anything else,
          // including an empty signature, is plain approval.
          if (this.SignatureData == null)
            this.StatusText = ResourceStrings.StatusApproved();
          else if (this.SignatureData.Length > 0 && this.Transaction.Slot9() == ResourceStrings.NoSignatureRequired())
            this.StatusText = ResourceStrings.StatusApprovedNoSignature();
          else if (this.SignatureData.Length > 0 && this.Transaction.Slot9() != ResourceStrings.NoSignatureRequired() & isDebitCard)
          {
            response.SignatureOnlyForVault = true;
            this.StatusText = ResourceStrings.StatusDebitApproved();
          }
          else
            this.StatusText = ResourceStrings.StatusApproved();
        }
        else
        {
          this.terminal.DeclinedMessageAndBeep();
          // Cleared so the declined response carries an empty signature.
          this.SignatureData = string.Empty;
          this.StatusText = ResourceStrings.StatusDeclined();
        }
      }
      else if (cardType == ResourceStrings.CardTypeChip() || cardType == ResourceStrings.CardTypeChipAlt())
      {
        if (response.TransactionResponseData.ResponseCode == 0L || response.TransactionResponseData.ResponseCode == 1L)
        {
          // On the chip path the approval is sent to the card with Slot10 before any signature is
          // captured.
          this.terminal.SendEmvAuthApproved(this.Transaction.Slot10());
          bool isDebitCard = !string.IsNullOrEmpty(response.TransactionResponseData.VaultResponse);
          // Only the TerminalAppName application captures the signature together with the approved
          // screen. Other applications poll for a bitmap, convert it to Base64, then show the
          // approved screen separately.
          if (this.TerminalApplicationName == ResourceStrings.TerminalAppName())
          {
            this.SignatureData = this.terminal.CaptureSignatureAndShowApproved(this.Transaction.Slot9(), isDebitCard);
          }
          else
          {
            Bitmap signatureImage = this.terminal.PollForAndCaptureSignature(false);
            // With no bitmap, SignatureData keeps its earlier value, such as one from
            // OnSignatureStringCaptured or the empty string set by ResetState.
            if (signatureImage != null)
              this.SignatureData = TerminalLibrary.BitmapToBase64String(signatureImage);
            this.terminal.ApprovedMessageAndBeep();
          }
          // Same status selection as in the swiped branch.
          if (this.SignatureData == null)
            this.StatusText = ResourceStrings.StatusApproved();
          else if (this.SignatureData.Length > 0 && this.Transaction.Slot9() == ResourceStrings.NoSignatureRequired())
            this.StatusText = ResourceStrings.StatusApprovedNoSignature();
          else if (this.SignatureData.Length > 0 && this.Transaction.Slot9() != ResourceStrings.NoSignatureRequired() & isDebitCard)
          {
            response.SignatureOnlyForVault = true;
            this.StatusText = ResourceStrings.StatusDebitApproved();
          }
          else
            this.StatusText = ResourceStrings.StatusApproved();
        }
        else
        {
          // A chip decline leaves StatusText unchanged; the decline is shown on the terminal and
          // sent to the card with Slot10.
          this.terminal.DeclinedMessageAndBeep();
          this.SignatureData = string.Empty;
          this.terminal.SendEmvAuthDeclined(this.Transaction.Slot10());
        }
      }
      // Whatever SignatureData holds, null, empty or captured, is copied unchanged into the
      // response.
      response.ProcessingData.SignatureBase64 = this.SignatureData;
      return response;
    }

    public override Agent.GatewayMessages.ConfigResponse ProcessMsrAuthorization(Agent.GatewayMessages.ConfigResponse response)
    {
      if (this.Transaction == null)
      {
        this.StatusText = ResourceStrings.StatusError();
        this.ErrorMessage = ResourceStrings.NoCardDataError();
        this.Listener.ReportError(new Exception(this.ErrorMessage), ResourceStrings.MsrApprovalContext());
        return null;
      }
      if (response.TransactionResponseData.ResponseCode == 0L || response.TransactionResponseData.ResponseCode == 1L)
      {
        // The library's MSR approval call returns the signature. A null or empty result is stored
        // as the empty string with the missing-signature status.
        this.SignatureData = this.terminal.SendMsrAuthApproved();
        if (!string.IsNullOrEmpty(this.SignatureData))
        {
          this.StatusText = ResourceStrings.StatusSignatureCaptured();
        }
        else
        {
          this.StatusText = ResourceStrings.StatusSignatureMissing();
          this.SignatureData = string.Empty;
        }
      }
      else
      {
        // A decline leaves SignatureData as it was, so the response gets whatever value the
        // session already held.
        this.terminal.SendMsrAuthDeclined();
        this.StatusText = ResourceStrings.StatusMsrDeclined();
      }
      response.ProcessingData.SignatureBase64 = this.SignatureData;
      return response;
    }

    internal override void InstallFile(string filePath)
    {
      this.terminal.InstallTerminalFile(filePath);
    }

    internal override void UpdateScreenPackage(string packagePath, string packageVersion)
    {
      this.terminal.UpdateTerminalScreenPackage(packagePath, packageVersion);
    }

    private void OnDisconnected()
    {
      // Reports the disconnection to the listener with true; session state is not reset here.
      this.Listener.OnTerminalDisconnected(true);
    }

    private void ResetState(string status = null)
    {
      // A null or empty status leaves StatusText empty. Setting Transaction to null makes the
      // card-data checks report NoCardDataError until a card event creates a new store. RetryCount
      // and LastActivity are untouched.
      this.StatusText = string.IsNullOrEmpty(status) ? string.Empty : status;
      this.ErrorMessage = string.Empty;
      this.PaymentMethod = string.Empty;
      this.SignatureData = string.Empty;
      this.Transaction = null;
    }

    private void RegisterCallbacks()
    {
      // Each library callback is bound to a handler on this instance; the constructor does this
      // before clearing state.
      this.terminal.SetProcessingExceptionCallback(new IngenicoLibrary.External.ProcessingExceptionCallback(this.OnProcessingException));
      this.terminal.SetConnectedCallback(new IngenicoLibrary.External.ConnectedCallback(this.OnConnected));
      this.terminal.SetConnectionFailedCallback(new IngenicoLibrary.External.ConnectionFailedCallback(this.OnConnectionFailed));
      this.terminal.SetDisconnectedCallback(new IngenicoLibrary.External.DisconnectedCallback(this.OnDisconnected));
      this.terminal.SetTransactionCanceledCallback(new IngenicoLibrary.External.TransactionCanceledCallback(this.OnTransactionCanceled));
      this.terminal.SetTransDeclinedByChipCallback(new IngenicoLibrary.External.TransactionDeclinedByChipCallback(this.OnTransactionDeclinedByChip));
      this.terminal.SetMsrCardWaitingOnAmountCallback(new IngenicoLibrary.External.MsrCardWaitingOnAmountCallback(this.OnMsrCardWaitingOnAmount));
      this.terminal.SetAmountRejectedCallback(new IngenicoLibrary.External.AmountRejectedCallback(this.OnAmountRejected));
      this.terminal.SetSignatureRequestedCallback(new IngenicoLibrary.External.SignatureRequestedCallback(this.OnSignatureRequested));
      this.terminal.SetSignatureStringCapturedCallback(new IngenicoLibrary.External.SignatureStringCapturedCallback(this.OnSignatureStringCaptured));
      this.terminal.SetEmvCardInsertedCallback(new IngenicoLibrary.External.EmvCardInsertedCallback(this.OnEmvCardInserted));
      this.terminal.SetEmvCardRemovedCallback(new IngenicoLibrary.External.EmvCardRemovedCallback(this.OnEmvCardRemoved));
      this.terminal.SetEmvCardReadCallback(new IngenicoLibrary.External.EmvCardReadCallback(this.OnEmvCardRead));
      this.terminal.SetEmvCardReadErrorCallback(new IngenicoLibrary.External.EmvCardReadErrorCallback(this.OnEmvCardReadError));
      this.terminal.SetEmvChipCardDataCapturedCallback(new IngenicoLibrary.External.EmvChipCardDataCapturedCallback(this.OnEmvChipCardDataCaptured));
      this.terminal.SetEmvChipCardAuthResultRequestedCallback(new IngenicoLibrary.External.EmvChipCardAuthResultRequestedCallback(this.OnEmvChipCardAuthResultRequested));
      this.terminal.SetMsrAuthRequestedCallback(new IngenicoLibrary.External.MsrAuthRequestedCallback(this.OnMsrAuthRequested));
    }

    private void OnProcessingException(Exception ex)
    {
      // Restarts the retry count, logs the exception, then reports it through ReportException,
      // which sets the error status.
      this.RetryCount = 0;
      Common.Log.Log.LogException(ex, ResourceStrings.ProcessingExceptionLog());
      this.ReportException(ex);
    }

    private void OnConnected()
    {
      this.RetryCount = 0;
      // State is cleared before the unit data is read, so a reconnect starts without card data.
      this.ResetState(null);
      IngenicoLibrary.Structures.TerminalUnitData terminalUnitData = this.terminal.TerminalUnitData;
      // The manufacturer is replaced by ManufacturerDisplayName only when it equals
      // RawManufacturerName. DisplayName is then rebuilt from manufacturer and device name,
      // replacing the constructor's name.
      this.Manufacturer = terminalUnitData.Manufacturer == ResourceStrings.RawManufacturerName() ? ResourceStrings.ManufacturerDisplayName() : terminalUnitData.Manufacturer;
      this.DeviceName = terminalUnitData.DeviceName;
      this.DisplayName = this.Manufacturer + ResourceStrings.NameSeparator() + this.DeviceName;
      this.VersionApplication = terminalUnitData.VersionApplication;
      this.SerialNumber = terminalUnitData.SerialNumber;
      this.KernelVersion = terminalUnitData.EmvDcKernelType;
      // LoadTerminalPackages handles its own failures, so the connect log line is written even
      // when package lookups fail.
      this.LoadTerminalPackages();
      Common.Log.Log.WriteInfoLog(this.DisplayName + ResourceStrings.LogSeparator() + this.ConnectionString + ResourceStrings.ConnectedLogSuffix());
    }

    private void OnConnectionFailed(string error)
    {
      Common.Log.Log.WriteErrorLog(ResourceStrings.ConnectionFailedLogPrefix() + this.DisplayName + ResourceStrings.LogSeparator() + this.ConnectionString + ResourceStrings.ConnectionFailedLogSeparator() + error);
    }

    private void OnTransactionDeclinedByChip(Dictionary<string, string> cardData, bool flag)
    {
      this.StatusText = ResourceStrings.StatusDeclinedByChip();
      // The dictionary indexer throws KeyNotFoundException if any of these keys is missing.
      string cardholderName = cardData[ResourceStrings.CardNameKey()];
      string cardAlias = cardData[ResourceStrings.CardAliasKey()];
      string rawExpiration = cardData[ResourceStrings.ExpirationKey()];
      // Swaps the two-character halves, so 2512 becomes 1225; a value shorter than four characters
      // throws.
      string expiration = rawExpiration.Substring(2, 2) + rawExpiration.Substring(0, 2);
      string cardNumber = cardData[ResourceStrings.CardNumberKey()];
      string cardType = cardData[ResourceStrings.CardTypeKey()];
      string declineReason = cardData[ResourceStrings.DeclineReasonKey()];
      string paymentMethod = string.Empty;
      // Maps the card type to a payment method and entry mode. A type matching none of them leaves
      // the payment method empty and keeps the raw type as the entry-mode fallback.
      if (cardType == ResourceStrings.CardTypeSwiped() || cardType == ResourceStrings.CardTypeSwipedAlt())
      {
        paymentMethod = ResourceStrings.PaymentMethodSwiped();
        cardType = ResourceStrings.SwipedEntryMode();
      }
      else if (cardType == ResourceStrings.CardTypeChip() || cardType == ResourceStrings.CardTypeChipAlt())
      {
        paymentMethod = ResourceStrings.PaymentMethodChip();
        cardType = ResourceStrings.ChipEntryMode();
      }
      else if (cardType == ResourceStrings.CardTypeFallback())
      {
        paymentMethod = ResourceStrings.PaymentMethodFallback();
        cardType = ResourceStrings.SwipedEntryMode();
      }
      // The message carries zero amounts, declined status codes and the chip's decline reason. Aid
      // takes the value under CardNameKey, and EntryMode prefers the terminal's own value over the
      // mapped type. Transaction is not touched.
      Agent.GatewayMessages.DeclinedTransactionMessage notCompletedMessage = new Agent.GatewayMessages.DeclinedTransactionMessage()
      {
        CardReadType = this.terminal.CardReadType,
        EntryMode = string.IsNullOrEmpty(this.terminal.EntryMode) ? cardType : this.terminal.EntryMode,
        ProcessingData = new Agent.GatewayMessages.CardInformation()
        {
          Aid = cardholderName,
          CardBrand = PaymentListener.GetCardBrand(cardNumber),
          ApplicationLabel = string.IsNullOrEmpty(cardAlias) ? PaymentListener.GetCardBrand(cardNumber) : cardAlias,
          CardExpiration = expiration,
          CardFirstName = this.terminal.CardFirstName,
          CardLastName = this.terminal.CardLastName,
          CardNumber = Regex.Replace(cardNumber, ResourceStrings.NonDigitPattern(), string.Empty),
          ProcessingEntryMode = paymentMethod,
          SignatureBase64 = string.Empty,
          ApplicationCryptogram = string.Empty
        },
        TransactionResponseData = new Agent.GatewayMessages.ConfigDetails()
        {
          GatewayResult = 0L,
          ResponseCode = 0L,
          GatewayMessage = string.Empty,
          RemainingAmount = ResourceStrings.ZeroAmount(),
          InternalMessage = ResourceStrings.DeclinedStatus(),
          TransactionCode = ResourceStrings.DeclinedStatus(),
          AuthorizationCode = string.Empty,
          NetworkMerchantId = string.Empty,
          AuthorizedAmount = ResourceStrings.ZeroAmount(),
          ResponseDescription = declineReason,
          OriginalAmount = ResourceStrings.ZeroAmount(),
          CardClass = ResourceStrings.DeclinedStatus(),
          NetworkTerminalId = string.Empty,
          TransactionDate = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture),
          ReceiptTagData = string.Empty,
          VaultResponse = string.Empty
        }
      };
      this.terminal.DeclinedMessageAndBeep();
      this.Listener.SendMessage(notCompletedMessage);
    }

    private void OnTransactionCanceled(string reason)
    {
      // The message is shown before the reset, which then waits for card removal.
      this.DisplayMessage(ResourceStrings.CanceledMessage(), 3);
      this.RetryCount = 0;
      // The canceled status is set after HardReset, which clears StatusText.
      this.HardReset(false);
      this.ResetState(ResourceStrings.StatusCanceled());
    }

    private void OnMsrCardWaitingOnAmount(string field1, string field2, string field3)
    {
      // Starts a fresh, empty Transaction, so OnMsrAuthRequested later finds a store to fill
      // instead of reporting missing card data.
      this.ResetState(null);
      this.Transaction = new TextStore();
    }

    private void OnAmountRejected()
    {
      this.HardReset(false);
      // The error carries the rejected-amount status, set after HardReset, which clears StatusText.
      this.ResetState(ResourceStrings.StatusAmountRejected());
      this.Listener.ReportError(new Exception(this.StatusText), null);
    }

    private void OnSignatureRequested()
    {
      this.StatusText = ResourceStrings.StatusSignatureRequested();
      // The terminal is flagged before the listener is asked for a signature.
      this.terminal.RequestingSignature = true;
      this.Listener.RequestSignature();
    }

    private void OnSignatureStringCaptured(string signature)
    {
      this.StatusText = ResourceStrings.StatusSignatureReceived();
      // ProcessChipApproval later copies this into the response unless a signature step there
      // replaces it.
      this.SignatureData = signature;
    }

    private void OnEmvCardInserted()
    {
      // Insertion drops any earlier transaction; Transaction stays null until OnEmvCardRead builds
      // one.
      this.terminal.ChipCardReaderStatus = ResourceStrings.ChipReaderCardInserted();
      this.ResetState(null);
      this.terminal.PrimeTerminalAmount();
    }

    private void OnEmvCardRemoved()
    {
      this.terminal.ChipCardReaderStatus = ResourceStrings.ChipReaderCardRemoved();
      // The card-removed message is shown only when a transaction exists and the status is neither
      // a decline nor a chip decline.
      if (this.StatusText == ResourceStrings.StatusDeclined() || this.StatusText == ResourceStrings.StatusDeclinedByChip() || this.Transaction == null)
        return;
      this.terminal.DisplayMessage(ResourceStrings.CardRemovedMessage(), 0);
    }

    private void OnEmvCardRead(
      string slot1,
      string slot2,
      string cardNumber,
      string expiration,
      string slot4,
      string slot5)
    {
      // The new store is assigned only after every slot is set, so Transaction is null or complete
      // at each point here.
      this.Transaction = null;
      TextStore cardData = new TextStore();
      cardData.Slot1(slot1);
      cardData.Slot2(slot2);
      cardData.Slot4(slot4);
      cardData.Slot5(slot5);
      // The card number keeps only what NonDigitPattern does not match. The expiry halves are
      // swapped as in the decline handler, so 2512 becomes 1225.
      cardData.Slot3(Regex.Replace(cardNumber, ResourceStrings.NonDigitPattern(), string.Empty));
      cardData.Slot6(expiration.Substring(2, 2) + expiration.Substring(0, 2));
      this.Transaction = cardData;
      // The form label is Slot2 unless it is blank or whitespace; otherwise the brand derived from
      // the card number is used.
      string merchantAlias = string.IsNullOrWhiteSpace(this.Transaction.Slot2()) ? PaymentListener.GetCardBrand(this.Transaction.Slot3()) : this.Transaction.Slot2();
      this.terminal.UpdateFormText(ResourceStrings.CardLabelField(), merchantAlias);
      this.terminal.PrimeTerminalAmount();
    }

    private void OnEmvCardReadError(bool retry)
    {
      // Every read error clears the transaction, whether or not a retry follows.
      this.ResetState(ResourceStrings.StatusCardReadError());
      if (retry)
      {
        // Retries are counted per window. If more than 90 seconds have passed since LastActivity,
        // the count restarts at 0 and a new window begins now. For example, three retries in one
        // window raise RetryCount to 1, 2 and 3, and only the third keeps its force in HardReset.
        if (DateTime.UtcNow > this.LastActivity.AddSeconds(90.0))
        {
          this.RetryCount = 0;
          this.LastActivity = DateTime.UtcNow;
        }
        int connectionRetries = this.RetryCount;
        this.RetryCount = connectionRetries + 1;
        this.HardReset(true);
      }
      else
        this.HardReset(false);
    }

    private bool OnEmvChipCardDataCaptured(
      string slot7,
      string slot8,
      string slot9,
      string cardType,
      string slot10,
      string field6,
      string field7,
      string field8)
    {
      // Returns false to the library when no card data exists; otherwise it stores the chip
      // details and returns true.
      if (this.Transaction == null)
      {
        this.StatusText = ResourceStrings.StatusError();
        this.ErrorMessage = ResourceStrings.NoCardDataError();
        this.Listener.ReportError(new Exception(this.ErrorMessage), ResourceStrings.ChipDataCapturedContext());
        return false;
      }
      this.RetryCount = 0;
      // An unmatched card type leaves PaymentMethod as it was.
      if (cardType == ResourceStrings.CardTypeSwiped() || cardType == ResourceStrings.CardTypeSwipedAlt())
        this.PaymentMethod = ResourceStrings.PaymentMethodSwiped();
      else if (cardType == ResourceStrings.CardTypeChip() || cardType == ResourceStrings.CardTypeChipAlt())
        this.PaymentMethod = ResourceStrings.PaymentMethodChip();
      else if (cardType == ResourceStrings.CardTypeFallback())
        this.PaymentMethod = ResourceStrings.PaymentMethodFallback();
      this.Transaction.Slot7(slot7);
      this.Transaction.Slot8(slot8);
      this.Transaction.Slot9(slot9);
      this.Transaction.Slot10(slot10);
      // Slot11 keeps the raw card type, which ProcessChipApproval uses to choose its path.
      this.Transaction.Slot11(cardType);
      return true;
    }

    private void OnEmvChipCardAuthResultRequested()
    {
      // Without card data, the reported error depends on whether the status already shows a
      // decline.
      if (this.Transaction == null)
      {
        if (this.StatusText == ResourceStrings.StatusDeclined())
        {
          this.StatusText = ResourceStrings.StatusError();
          this.ErrorMessage = ResourceStrings.TransactionDeclinedError();
          this.Listener.ReportError(new Exception(this.ErrorMessage), null);
        }
        else
        {
          this.StatusText = ResourceStrings.StatusError();
          this.ErrorMessage = ResourceStrings.NoCardDataError();
          this.Listener.ReportError(new Exception(this.ErrorMessage), ResourceStrings.ChipAuthResultContext());
        }
      }
      else if (this.StatusText == ResourceStrings.StatusDeclinedByChip())
        this.ErrorMessage = ResourceStrings.DeclinedByChipError();
      else
      {
        // Reached only with card data and no chip decline; after a chip decline, only
        // DeclinedByChipError is recorded and no authorization is requested.
        this.StatusText = ResourceStrings.StatusAwaitingChipAuthorization();
        this.Listener.RequestAuthorization();
      }
    }

    private void OnMsrAuthRequested(
      string slot7,
      string slot8,
      string field3,
      string field4,
      string cardTypeCode,
      string serviceCode,
      string field7,
      string field8,
      string cardNumber,
      string slot4,
      string slot5,
      string expiration,
      string slot13,
      string slot14)
    {
      // Without a Transaction, which only OnMsrCardWaitingOnAmount or OnEmvCardRead creates, an
      // error is reported and no authorization is requested.
      if (this.Transaction == null)
      {
        this.StatusText = ResourceStrings.StatusError();
        this.ErrorMessage = ResourceStrings.NoCardDataError();
        this.Listener.ReportError(new Exception(this.ErrorMessage), ResourceStrings.MsrAuthContext());
      }
      else
      {
        this.RetryCount = 0;
        // B, D, H and M become fallback when the service code's first character matches either
        // prefix, and credit otherwise. C and lower-case b, d and h become contactless. Other
        // codes leave PaymentMethod unchanged, and an empty service code throws in Substring.
        switch (cardTypeCode)
        {
          case "B":
          case "D":
          case "H":
          case "M":
            if (serviceCode.Substring(0, 1) == ResourceStrings.ServiceCodePrefix() || serviceCode.Substring(0, 1) == ResourceStrings.ServiceCodePrefixAlt())
            {
              this.PaymentMethod = ResourceStrings.PaymentMethodFallback();
              break;
            }
            this.PaymentMethod = ResourceStrings.PaymentMethodCredit();
            break;
          case "C":
          case "b":
          case "d":
          case "h":
            this.PaymentMethod = ResourceStrings.PaymentMethodContactless();
            break;
        }
        // These slots overwrite any values from an earlier chip read. The card type code goes to
        // Slot12, and the awaiting status is set before the listener is asked for authorization.
        this.Transaction.Slot4(slot4);
        this.Transaction.Slot5(slot5);
        this.Transaction.Slot3(Regex.Replace(cardNumber, ResourceStrings.NonDigitPattern(), string.Empty));
        this.Transaction.Slot6(expiration.Substring(2, 2) + expiration.Substring(0, 2));
        this.Transaction.Slot7(slot7);
        this.Transaction.Slot8(slot8);
        this.Transaction.Slot12(cardTypeCode);
        this.Transaction.Slot13(slot13);
        this.Transaction.Slot14(slot14);
        this.StatusText = ResourceStrings.StatusAwaitingMsrAuthorization();
        this.Listener.RequestAuthorization();
      }
    }

    private void EnsureConnected()
    {
      // Only the connected status passes; any other string, including the online one that
      // IsConnected accepts, throws.
      if (this.terminal.GetConnectionStatus(30) != ResourceStrings.ConnectionStatusConnected())
        throw new Exception(ResourceStrings.NotConnectedError());
    }
  }
}
