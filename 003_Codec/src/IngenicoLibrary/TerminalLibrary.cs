/*
 * Drives a payment terminal through an RBA SDK instance over a serial port. It connects to and
 * configures the terminal, shows prompts and amounts, captures signatures, installs files and
 * reports card and EMV events. Commands go out through a TerminalController and replies are read
 * through a TerminalParameterReader; both are given this instance. SDK pin pad messages arrive in
 * OnPinPadMessage, which dispatches to handler methods that update the shared PaymentData and
 * invoke the callbacks registered through the Set*Callback methods. Connect must succeed before
 * other calls, and the callbacks must be registered first, because most are invoked without a null
 * check. Three semaphores serialize connecting, locking the terminal and writing to the display.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Codec;
using Common.Log;
using IngenicoLibrary.External;
using IngenicoLibrary.Structures;
using Localization;
using RBA_SDK;

namespace IngenicoLibrary
{
    /// <summary>
    /// Owns one SDK instance for its lifetime and releases it in Dispose. Card and transaction
    /// state lives in one PaymentData object shared by the public properties and the message
    /// handlers.
    /// </summary>
    public class TerminalLibrary : IDisposable
    {
        #region Constants

        /// <summary>
        /// Passed as interface_id and AutoDetect in the communication settings that Connect builds.
        /// </summary>
        private const uint SerialInterfaceId = 1;
        private const uint AutoDetectEnabled = 1;

        /// <summary>
        /// Results from RbaSdk.Connect that Connect turns into specific exceptions; any other
        /// non-zero result becomes a generic exception that includes the code.
        /// </summary>
        private const ERROR_ID NoError = 0;
        private const ERROR_ID OpenPortError = (ERROR_ID)(-50);
        private const ERROR_ID UnpluggedOrDisabledError = (ERROR_ID)(-104);

        /// <summary>
        /// SDK connection states that GetConnectionStatus maps to fixed strings. Connect compares
        /// those strings, so a change to the mapping changes when Connect disconnects first.
        /// </summary>
        private const CONNECTION_STATUS NotConnectedState = (CONNECTION_STATUS)0;
        private const CONNECTION_STATUS ConnectedState = (CONNECTION_STATUS)1;
        private const CONNECTION_STATUS ConnectingState = (CONNECTION_STATUS)2;

        /// <summary>
        /// Parameter ids read with RbaSdk.GetParam: the kernel version fallback in
        /// ContactlessKernelVersion and the two card values in ReadCardStatus.
        /// </summary>
        private const PARAMETER_ID ContactlessKernelParameter = (PARAMETER_ID)28;
        private const PARAMETER_ID CardStatusParameter = (PARAMETER_ID)74;
        private const PARAMETER_ID CardPresenceParameter = (PARAMETER_ID)77;

        /// <summary>
        /// Message ids handled by OnPinPadMessage. An id not listed here is ignored there.
        /// </summary>
        private const MESSAGE_ID CardStatusMessage = (MESSAGE_ID)9;
        private const MESSAGE_ID AmountStatusMessage = (MESSAGE_ID)10;
        private const MESSAGE_ID MsrCardReadMessage = (MESSAGE_ID)19;
        private const MESSAGE_ID SignatureMessage = (MESSAGE_ID)20;
        private const MESSAGE_ID CardReadMessage = (MESSAGE_ID)23;
        private const MESSAGE_ID AuthorizationMessage = (MESSAGE_ID)50;
        private const MESSAGE_ID TerminalStatusMessage = (MESSAGE_ID)62;
        private const MESSAGE_ID EmvAuthRequestMessage = (MESSAGE_ID)113;
        private const MESSAGE_ID EmvCardReadMessage = (MESSAGE_ID)114;
        private const MESSAGE_ID EmvChipCardDataMessage = (MESSAGE_ID)115;
        private const MESSAGE_ID EmvTransactionResultMessage = (MESSAGE_ID)117;
        private const MESSAGE_ID EmvTagResponseMessage = (MESSAGE_ID)119;

        #endregion

        #region Instance Fields

        /// <summary>
        /// Sends commands, displays and configuration to the terminal. It is built with this
        /// instance, so it can reach the SDK through RbaSdk.
        /// </summary>
        private readonly TerminalController _rbaUserMethods;
        /// <summary>
        /// Reads message payloads and parameters back from the terminal for the handler methods.
        /// </summary>
        private readonly TerminalParameterReader _rbaFunctionHelper;
        /// <summary>
        /// Per-transaction card data shared by the properties and the handlers. ClearPaymentData
        /// resets it in place, and the CurrentPaymentData setter replaces it but carries IsOnline
        /// over.
        /// </summary>
        private PaymentData _paymentData;
        /// <summary>
        /// Refreshed from the terminal on every read of TerminalUnitData; nothing else reads this
        /// field.
        /// </summary>
        private TerminalUnitData _terminalUnitData;

        /// <summary>
        /// Disconnect sets both to null. While they are null or empty, TerminalName and
        /// TerminalApplicationName query the terminal again on each read.
        /// </summary>
        private string _terminalName;
        private string _terminalApplicationName;


        /// <summary>
        /// Host callbacks. Each Set*Callback replaces the stored delegate, except the card-removed
        /// callback, which combines registrations.
        /// </summary>
        private ProcessingExceptionCallback _processingExceptionCallback;
        private ConnectedCallback _connectedCallback;
        private ConnectionFailedCallback _connectionFailedCallback;
        private DisconnectedCallback _disconnectedCallback;
        private SignatureRequestedCallback _signatureRequestedCallback;
        private SignatureStringCapturedCallback _signatureStringCapturedCallback;
        private MsrCardWaitingOnAmountCallback _msrCardWaitingOnAmountCallback;
        private AmountRejectedCallback _amountRejectedCallback;
        private EmvCardInsertedCallback _emvCardInsertedCallback;
        private EmvCardRemovedCallback _emvCardRemovedCallback;
        private EmvCardReadErrorCallback _emvCardReadErrorCallback;
        private EmvCardReadCallback _emvCardReadCallback;
        private EmvChipCardDataCapturedCallback _emvChipCardDataCapturedCallback;
        private EmvChipCardAuthResultRequestedCallback _emvChipCardAuthResultRequestedCallback;
        private MsrAuthRequestedCallback _msrAuthRequestedCallback;
        private TransactionCanceledCallback _transactionCanceledCallback;
        private TransactionDeclinedByChipCallback _transactionDeclinedByChipCallback;

        private readonly RBA_API.RBASDK _rbaSdk;
        /// <summary>
        /// Backing field for AllowEmvFallback. Online and HardReset set it, and the MSR and
        /// card-read handlers read it to decide whether a swiped chip card must be refused.
        /// </summary>
        private bool _allowEmvFallback;

        /// <summary>
        /// Backing field for FallbackAllowed. HardReset reads it to decide whether to show a
        /// message, then resets it to false.
        /// </summary>
        private bool _chipCardFallbackPoll;

        // Only allow one thread to call the Connect method at a time
        private readonly SemaphoreSlim _connectSemaphore = new SemaphoreSlim(1, 1);

        // Only allow one thread to lock the terminal at a time.
        private readonly SemaphoreSlim _terminalLockSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Serializes screen writes from DisplayMessage, ApprovedMessageAndBeep and
        /// DeclinedMessageAndBeep. SemaphoreSlim is not reentrant, so none of these may call
        /// another one while it holds the semaphore.
        /// </summary>
        private readonly SemaphoreSlim _displayMessageSemaphore = new SemaphoreSlim(initialCount: 1, maxCount: 1);

        /// <summary>
        /// Set by HandleEmvTransactionResult for two specific reasons and passed to the MSR
        /// authorization callback. Every transaction result clears it before it is evaluated.
        /// </summary>
        private string _tipAmount = string.Empty;
        /// <summary>
        /// The last out value from ReadEmvTransactionData writes straight into this field. A card
        /// status message resets it to its initial value, and HandleEmvTransactionResult checks it
        /// for non-chip declines.
        /// </summary>
        private string _precedingEmvCommand = StringTable.CachedText0();

        #endregion

        #region Properties

        public RBA_API.RBASDK RbaSdk => _rbaSdk;

        /// <summary>
        /// Returns the cached name if there is one; otherwise each read is a round trip to the
        /// terminal. Connect uses a non-empty result as its test that the link works.
        /// </summary>
        public string TerminalName
        {
            get
            {
                if (!string.IsNullOrEmpty(_terminalName))
                {
                    return _terminalName;
                }

                return GetTerminalVariable(StringTable.CachedText1());
            }
            private set => _terminalName = value;
        }

        public string TerminalApplicationName
        {
            get
            {
                if (!string.IsNullOrEmpty(_terminalApplicationName))
                {
                    return _terminalApplicationName;
                }

                return GetTerminalVariable(StringTable.CachedText2());
            }
            private set => _terminalApplicationName = value;
        }

        /// <summary>
        /// The public getter exposes the value that Online or HardReset last received.
        /// </summary>
        public bool AllowEmvFallback
        {
            get => _allowEmvFallback;
            private set => _allowEmvFallback = value;
        }

        /// <summary>
        /// Not cached: every read queries the terminal.
        /// </summary>
        public string Amount => GetTerminalVariable(StringTable.CachedText3());

        public string EntryMode
        {
            get => _paymentData.EntryMode;
            private set => _paymentData.EntryMode = value;
        }

        /// <summary>
        /// CardName holds the last name, then '/', then the first name. For "LAST/FIRST" this
        /// returns "FIRST"; a name without '/' gives an empty string.
        /// </summary>
        public string CardFirstName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_paymentData.CardName))
                {
                    var exp = _paymentData.CardName.Split('/');
                    return exp?.Length > 1 ? exp[1] : string.Empty;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the part before the first '/'. For "LAST/FIRST" that is "LAST"; a name without
        /// '/' is returned whole.
        /// </summary>
        public string CardLastName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_paymentData.CardName))
                {
                    return _paymentData.CardName.Split('/')[0];
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Only the setter is public. The value is read by ContactlessKernelVersion, so it must be
        /// set before that property is read.
        /// </summary>
        public string ApplicationId
        {
            private get => _paymentData.ApplicationId;
            set => _paymentData.ApplicationId = value;
        }

        public string CardReadType
        {
            get => _paymentData.CardReadType;
            private set => _paymentData.CardReadType = value;
        }

        /// <summary>
        /// Setting true clears RequestingSignature, which ends the wait loop in
        /// PollForAndCaptureSignature. Setting false leaves RequestingSignature unchanged.
        /// </summary>
        public bool SignatureReadyForProcessing
        {
            private get => _paymentData.SignatureReadyForProcessing;
            set
            {
                // When we receive the signature string from the signature service, do not allow further signature string requests.
                _paymentData.SignatureReadyForProcessing = value;
                if (value)
                {
                    _paymentData.RequestingSignature = false;
                }
            }
        }

        /// <summary>
        /// Set from outside; read by IsCardRemoved and by the Class3 branch of HandleCardStatus,
        /// which compare it with fixed status strings.
        /// </summary>
        public string ChipCardReaderStatus
        {
            private get => _paymentData.ChipCardReaderStatus;
            set => _paymentData.ChipCardReaderStatus = value;
        }

        /// <summary>
        /// Setting true clears SignatureReadyForProcessing, so a stale signature cannot be
        /// rendered. PollForAndCaptureSignature waits while this is true.
        /// </summary>
        public bool RequestingSignature
        {
            private get => _paymentData.RequestingSignature;
            set
            {
                // When we request a signature, we no longer need to process data from the signature service
                _paymentData.RequestingSignature = value;
                if (value)
                {
                    _paymentData.SignatureReadyForProcessing = false;
                }
            }
        }

        /// <summary>
        /// Kept in PaymentData, and the CurrentPaymentData setter carries it over when a card read
        /// replaces that object.
        /// </summary>
        public bool TerminalIsOnline
        {
            get => _paymentData.IsOnline;
            set => _paymentData.IsOnline = value;
        }

        /// <summary>
        /// Tests ApplicationId against fixed substrings in order, and the first match wins. One
        /// branch reads TerminalUnitData, which fetches unit data from the terminal. If none match,
        /// the SDK contactless kernel parameter is returned. ApplicationId must not be null,
        /// because Contains is called on it.
        /// </summary>
        public string ContactlessKernelVersion
        {
            get
            {
                var kernelVersion = string.Empty;

                if (ApplicationId.Contains(StringTable.CachedText4()) ||
                    ApplicationId.Contains(StringTable.CachedText5()))
                {
                    kernelVersion = TerminalUnitData.ClessVisaPaywaveKernelType;
                }
                else if (ApplicationId.Contains(StringTable.CachedText6()))
                {
                    kernelVersion = StringTable.CachedText7();
                }
                else if (ApplicationId.Contains(StringTable.CachedText8()))
                {
                    kernelVersion = StringTable.CachedText9();
                }
                else if (ApplicationId.Contains(StringTable.CachedText10()) ||
                         ApplicationId.Contains(StringTable.CachedText11()))
                {
                    kernelVersion = StringTable.CachedText12();
                }
                else if (ApplicationId.Contains(StringTable.CachedText13()))
                {
                    kernelVersion = StringTable.CachedText14();
                }
                else if (ApplicationId.Contains(StringTable.CachedText15()))
                {
                    kernelVersion = StringTable.CachedText16();
                }
                else
                {
                    kernelVersion = RbaSdk.GetParam(ContactlessKernelParameter);
                }

                return kernelVersion;
            }
        }

        /// <summary>
        /// Each read fetches unit data from the terminal again and overwrites the cached field, so
        /// callers should hold the result instead of reading the property repeatedly.
        /// </summary>
        public TerminalUnitData TerminalUnitData
        {
            get
            {
                _terminalUnitData = _rbaUserMethods.GetUnitData();
                return _terminalUnitData;
            }
        }

        #endregion

        #region Property Methods

        /// <summary>
        /// HardReset shows its fallback message only when this is true and the caller disallows
        /// fallback, and then always resets it to false.
        /// </summary>
        internal bool FallbackAllowed
        {
            get => _chipCardFallbackPoll;
            set => _chipCardFallbackPoll = value;
        }

        /// <summary>
        /// The &amp;&amp; binds tighter than ||, so the third test means "card source is non-empty
        /// and differs from a fixed value". If none of the three tests hold, the card presence
        /// parameter is read from the SDK and Class2 counts as removed. CheckForCardRemoval polls
        /// this every 500 ms.
        /// </summary>
        private bool IsCardRemoved
        {
            get
            {
                if (ChipCardReaderStatus == StringTable.CachedText17() ||
                    ChipCardReaderStatus == StringTable.CachedText18() ||
                    SourceOfCard != StringTable.CachedText19() && !string.IsNullOrEmpty(SourceOfCard))
                {
                    return true;
                }

                ReadCardStatus(out _, out var cardClass);
                return cardClass == CodeHelpers.ClassKind.Class2;
            }
        }

        private string SourceOfCard => _paymentData.CardSource;

        private string AccountNumber
        {
            get => _paymentData.AccountNumber;
            set => _paymentData.AccountNumber = value;
        }

        /// <summary>
        /// A null value is ignored, so a failed read keeps the previous payment data. A non-null
        /// value replaces the object, and the online flag is copied across so it survives a new
        /// card read.
        /// </summary>
        private PaymentData CurrentPaymentData
        {
            get => _paymentData;
            set
            {
                if (value == null)
                {
                    return;
                }

                var wasOnline = _paymentData.IsOnline;
                _paymentData = value;
                _paymentData.IsOnline = wasOnline;
            }
        }

        private bool InvalidPaymentData => _paymentData.InvalidPaymentData;

        #endregion

        #region Constructor

        /// <summary>
        /// CreateRbaSdk wires the pin pad and disconnect handlers to this instance, so SDK messages
        /// reach OnPinPadMessage once a connection exists.
        /// </summary>
        public TerminalLibrary()
        {
            _rbaSdk = CreateRbaSdk();
            _rbaUserMethods = new TerminalController(this);
            _rbaFunctionHelper = new TerminalParameterReader(this);
            _paymentData = new PaymentData();
        }

        #endregion

        #region Destructor

        /// <summary>
        /// Dispose calls GC.SuppressFinalize, so this finalizer only runs for instances that were
        /// never disposed.
        /// </summary>
        ~TerminalLibrary()
        {
            Dispose();
        }

        #endregion

        #region Static Methods

        public static string BitmapToBase64String(Bitmap signature)
        {
            return CodeHelpers.BitmapToBase64(signature);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Get the connection status. This method will try to wait 30 seconds for a response before timing out.
        /// </summary>
        /// <returns>The connection status.</returns>
        public string GetConnectionStatus(int timeout = 30)
        {
            // Runs the SDK status query on a thread-pool task and waits at most timeout seconds.
            // On timeout it returns a distinct string while the task keeps running. An unknown
            // state and an exception both give the same fallback string. With timeout = 5, a hung
            // SDK call returns the timeout string after about 5 s.
            try
            {
                var connectionTask = Task.Run(() => GetConnectionStatusDelegate());
                if (connectionTask.Wait(TimeSpan.FromSeconds(timeout)))
                {
                    switch (connectionTask.Result)
                    {
                        case NotConnectedState:
                            return StringTable.CachedText21();
                        case ConnectedState:
                            return StringTable.CachedText22();
                        case ConnectingState:
                            return StringTable.CachedText23();
                        default:
                            return StringTable.CachedText24();
                    }
                }

                return StringTable.CachedText20();
            }
            catch (Exception exception)
            {
                Log.LogException(exception, StringTable.CachedText25());
                return StringTable.CachedText24();
            }
        }

        /// <summary>
        /// Disposes the SDK instance and suppresses the finalizer. The null-conditional call
        /// tolerates a null RbaSdk.
        /// </summary>
        public void Dispose()
        {
            RbaSdk?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The optional 50 ms pause comes before blocking. The semaphore allows one holder, is not
        /// reentrant, and must be paired with ReleaseTerminal: a second Lock on the same thread
        /// blocks forever.
        /// </summary>
        public void LockTerminal(bool wait = true)
        {
            if (wait)
            {
                Thread.Sleep(50);
            }

            _terminalLockSemaphore.Wait();
        }

        /// <summary>
        /// Releases before pausing, so a waiting thread can proceed during this caller's 50 ms
        /// sleep. Releasing without a matching LockTerminal throws SemaphoreFullException, because
        /// the maximum count is 1.
        /// </summary>
        public void ReleaseTerminal(bool wait = true)
        {
            // Release the terminal lock semaphore
            _terminalLockSemaphore.Release();

            if (wait)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Get a value by key from the terminal.
        /// </summary>
        public string GetTerminalVariable(string variable, bool wait = true)
        {
            // The false argument and the wait flag are passed through unchanged to QueryOperation.
            return _rbaUserMethods.QueryOperation(variable, false, wait);
        }

        /// <summary>
        /// Make noise using the device's piezo.
        /// </summary>
        public void Beep(int tone, int time)
        {
            // After sending the tone, blocks the caller for a time chosen by the time code: 0
            // gives 150 ms, 1 or 3 give 500 ms, 2 gives 1000 ms, and any other value returns at
            // once.
            _rbaUserMethods.SetRange(tone, time);
            switch (time)
            {
                case 0:
                    Thread.Sleep(150);
                    break;
                case 1:
                case 3:
                    Thread.Sleep(500);
                    break;
                case 2:
                    Thread.Sleep(1000);
                    break;
            }

        }

        /// <summary>
        /// Resets the card data in place and blanks the two display fields that SetAmount writes.
        /// </summary>
        public void ClearPaymentData()
        {
            _paymentData.ClearData();
            ClearTwoLineDisplay();
        }

        /// <summary>
        /// A connection to the RBA server must be established before the terminal lib can be used. This must be done for each connection to the server, which is usually per terminal.
        /// </summary>
        public void Connect(string comPort)
        {
            // The first three characters of comPort must equal a fixed prefix. Shorter strings are
            // rejected before Substring could throw.
            try
            {
                if (comPort.Length < 3 || comPort.Substring(0, 3) != StringTable.CachedText26())
                {
                    throw new Exception(StringTable.CachedText27());
                }

                // Serial interface with auto-detect on; the timeouts below are in milliseconds: 30
                // s to send or receive and 10 s to connect.
                var communicationSettingsObject = new SETTINGS_COMMUNICATION
                {
                    interface_id = SerialInterfaceId,
                    rs232_config = new SETTINGS_RS232
                    {
                        ComPort = comPort,
                        AutoDetect = AutoDetectEnabled
                    }
                };

                var commTimeouts = new SETTINGS_COMM_TIMEOUTS
                {
                    ReceiveTimeout = 30000,
                    SendTimeout = 30000,
                    ConnectTimeout = 10000
                };

                // Only allow one connect at a time
                _connectSemaphore.Wait();
                // Only the disconnect and the SDK connect run under _connectSemaphore. The
                // readiness checks after it run unguarded.
                ERROR_ID result;
                try
                {
                    // Each GetConnectionStatus call may wait up to 30 s. An existing or pending
                    // connection is dropped before reconnecting.
                    if (GetConnectionStatus() == StringTable.CachedText22() ||
                        GetConnectionStatus() == StringTable.CachedText23())
                    {
                        RbaSdk.Disconnect();
                    }

                    RbaSdk.SetCommTimeouts(commTimeouts);
                    result = RbaSdk.Connect(communicationSettingsObject);
                }
                finally
                {
                    // The semaphore is released before InitializeTerminalOnConnect runs. Its
                    // failure path calls Disconnect, which takes the same semaphore, so the order
                    // avoids a deadlock.
                    _connectSemaphore.Release();
                }

                if (result == UnpluggedOrDisabledError)
                { // error -104
                    throw new Exception(StringTable.CachedText32());
                }

                if (result == OpenPortError)
                { // error -50
                    throw new Exception(StringTable.CachedText33());
                }

                // On success, tries up to 10 times, 3 s apart, until the active form differs from
                // a fixed name and the status reads connected. If all attempts fail, the loop
                // simply ends and the name checks below decide the outcome.
                if (result == NoError)
                {
                    const int lineConnectionAttempts = 10;
                    for (var i = 0; i < lineConnectionAttempts; ++i)
                    {
                        try
                        {
                            if (GetActiveFormName() != StringTable.CachedText28() &&
                                GetConnectionStatus() == StringTable.CachedText22())
                            {
                                break;
                            }

                            throw new Exception(StringTable.CachedText29());
                        }
                        catch
                        {
                            // Any exception, including one from GetActiveFormName, only costs a 3
                            // s wait before the next attempt.
                            Thread.Sleep(3000);
                        }
                    }

                    // Testing the connection after connect by trying to read the terminal name
                    if (string.IsNullOrEmpty(TerminalName))
                    {
                        // Fail: attempt to read the terminal name then throw if none was read
                        throw new Exception(StringTable.CachedText30());
                    }

                    // Like TerminalName, this query runs only if nothing is cached.
                    if (string.IsNullOrEmpty(TerminalApplicationName))
                    {
                        // Fail: attempt to read the terminal application name then throw if none was read
                        throw new Exception(StringTable.CachedText31());
                    }

                    // We've successfully connected and received terminal data back.
                    InitializeTerminalOnConnect();
                }
                else
                {
                    throw new Exception(StringTable.CachedText34() + result);
                }
            }
            catch (Exception exception)
            {
                // Every failure is rethrown as a new Exception whose text is a fixed prefix plus
                // the inner message. Failures inside InitializeTerminalOnConnect are caught there
                // and reported through _connectionFailedCallback, unless Disconnect throws as
                // well.
                throw new Exception(StringTable.CachedText35() + exception.Message);
            }
        }

        /// <summary>
        /// Waits for any Connect in progress. A non-zero SDK result is rethrown with a fixed
        /// prefix, and in that case neither the callback nor the name reset below runs.
        /// </summary>
        public void Disconnect()
        {
            _connectSemaphore.Wait();

            try
            {
                var result = RbaSdk.Disconnect();
                if (result != NoError)
                {
                    throw new Exception(StringTable.CachedText36() + result);
                }
            }
            catch (Exception exception)
            {
                throw new Exception(StringTable.CachedText37() + exception.Message);
            }
            finally
            {
                _connectSemaphore.Release();
            }

            // Reached only after a successful disconnect. The callback must be registered, because
            // it is invoked without a null check.
            _disconnectedCallback();

            // Clearing the cached names makes the next read of TerminalName and
            // TerminalApplicationName query the terminal.
            TerminalName = null;
            TerminalApplicationName = null;
        }

        /// <summary>
        /// Returns the signature image
        /// </summary>
        public Bitmap PollForAndCaptureSignature(bool standalone = false)
        {
            // The wait is entered when a signature was requested or the card read type matches a
            // fixed value. In non-standalone mode the host is told first. The loop polls every 500
            // ms with no timeout; only setting RequestingSignature false, or
            // SignatureReadyForProcessing true, ends it.
            if (RequestingSignature || CardReadType == StringTable.CachedText38())
            {
                // We are in either StandAlone or the signature is being asked for via this lib.
                if (!standalone)
                {
                    _signatureRequestedCallback();
                }

                // Wait until the signature is finished before continuing
                while (RequestingSignature)
                {
                    Thread.Sleep(500);
                }
            }

            // Only continue if we have received the signature string, means it has been collected
            if (!SignatureReadyForProcessing)
            {
                return null;
            }

            // Rendering happens only after the ready flag is seen. SignatureRenderer gets this
            // instance to read the captured data.
            var signatureProcessing = new SignatureRenderer(this);
            return signatureProcessing.Render();
        }

        /// <summary>
        /// Forces the device to go to offline mode.
        /// </summary>
        public void Offline()
        {
            // The null check on _rbaUserMethods only matters during construction, because the
            // constructor assigns it and it is readonly.
            if (_rbaUserMethods == null)
            {
                throw new Exception(StringTable.CachedText39());
            }

            _rbaUserMethods.CloseSession();
        }

        /// <summary>
        /// Forces the device to go to an online, ready-for-card-entry state.
        /// </summary>
        public void Online(bool allowEmvFallback = false)
        {
            // The fallback setting must be stored before the session opens, so card messages that
            // arrive afterward see it.
            AllowEmvFallback = allowEmvFallback;
            _rbaUserMethods.OpenSession();
        }

        /// <summary>
        /// The method will wait for card removal first.
        /// Forces the device to do a hard reset.
        /// </summary>
        public void HardReset(bool allowEmvFallback = false)
        {
            // Blocks the calling thread until CheckForCardRemoval sees the card gone, with no
            // timeout. The fallback message is shown for 3 s only when this call refuses fallback
            // while FallbackAllowed is set. The flag is then cleared, the idle prompts are sent,
            // and the session is refreshed.
            AllowEmvFallback = allowEmvFallback;
            CardRemovalWaiter().Wait();

            if (!allowEmvFallback && FallbackAllowed)
            {
                DisplayMessage(StringTable.CachedText40(), 3);
            }

            FallbackAllowed = false;
            LoadIdleScreenWithHostCommunicationPending();
            _rbaUserMethods.RefreshSession(true);
        }

        public void SoftReset(string softResetType)
        {
            _rbaUserMethods.SetConfigValue(softResetType);
        }

        public string PromptForSignature(bool standalone = false)
        {
            // The steps run in order: wait for card removal, check that this terminal and
            // configuration take signatures, request one, block in PollForAndCaptureSignature,
            // then Base64-encode the bitmap. It returns null if the terminal is unsupported or
            // nothing was captured.
            CardRemovalWaiter().Wait();

            if (!CheckTerminalSigLcdOrtTerminalForLogos())
            {
                return null;
            }

            _rbaUserMethods.RequestSignature();

            // Poll for signature sits in this library and waits until the signature comes in from the callback
            var bitmap = PollForAndCaptureSignature(standalone);

            if (bitmap == null)
            {
                return null;
            }

            return BitmapToBase64String(bitmap);
        }

        public void DisplayMessage(string promptText, int seconds = 0)
        {
            // The semaphore is held through the optional sleep, so other display writers wait up
            // to seconds. The finally also releases on the early return for seconds <= 0.
            _displayMessageSemaphore.Wait();

            try
            {
                var fields = new List<DisplayRequest>
                {
                    new DisplayRequest(StringTable.CachedText41(), ResultKind.Standby, promptText)
                };

                _rbaUserMethods.SetItemList(StringTable.CachedText42(), fields);

                if (seconds <= 0)
                {
                    return;
                }

                Thread.Sleep(seconds * 1000);
            }
            finally
            {
                _displayMessageSemaphore.Release();
            }
        }

        public void UpdateFormText(string element, string promptText)
        {
            // Sends a single element update. It does not take _displayMessageSemaphore.
            _rbaUserMethods.SendItem(new DisplayRequest(element, ResultKind.Standby, promptText));
        }

        public void CardReadOnDemandRequest()
        {
            _rbaUserMethods.SetDefaultValue(StringTable.CachedText43());
            _rbaUserMethods.ConfigureEmvFallback();
        }

        /// <summary>
        /// Update or prime the screen to show the preset payment amount when a new transaction begins
        /// </summary>
        public void SetAmount(string amount, bool isPrimingTerminal = false)
        {
            // Normalization: a fixed string is removed, leading '0's are trimmed, then every
            // non-digit is dropped. The trim runs before the non-digits are dropped, so "0.05"
            // becomes ".05" and then "05", keeping its zero. "0" trims to empty and the method
            // returns without sending anything.
            amount = amount.Replace(StringTable.CachedText44(), string.Empty);
            amount = amount.TrimStart('0');
            var normalizedAmount = amount.ToCharArray().Where(c => int.TryParse(c.ToString(), out _)).Aggregate(string.Empty, (current, c) => current + c);
            if (string.IsNullOrEmpty(normalizedAmount))
            {
                return;
            }

            _rbaUserMethods.SetDefaultValue(normalizedAmount);

            // When priming, only the default value is set, and the display is left as it is.
            if (isPrimingTerminal)
            {
                return;
            }

            // Amounts of one or two digits get a fixed prefix before the last two digits are split
            // off as the fraction.
            switch (normalizedAmount.Length)
            {
                case 1:
                    normalizedAmount = StringTable.CachedText45() + normalizedAmount;
                    break;
                case 2:
                    normalizedAmount = StringTable.CachedText46() + normalizedAmount;
                    break;
            }

            // For "1250", this is the fixed leading string, "12", the fixed separator, then "50".
            var displayedAmount = StringTable.CachedText44() + normalizedAmount.Substring(0, normalizedAmount.Length - 2) + StringTable.CachedText47() + normalizedAmount.Substring(normalizedAmount.Length - 2);

            var fields = new List<DisplayRequest>
            {
                new DisplayRequest(StringTable.CachedText48(), ResultKind.Standby, StringTable.CachedText49()),
                new DisplayRequest(StringTable.CachedText50(), ResultKind.Standby, displayedAmount)
            };

            _rbaUserMethods.SendItems(fields);
        }

        /// <summary>
        /// Update or prime the screen to show the preset payment amount when a new transaction begins
        /// </summary>
        public void PrimeTerminalAmount()
        {
            // Priming through SetAmount returns right after the default value is set, so nothing
            // is displayed.
            SetAmount(StringTable.CachedText43(), true);
        }

        public void InitiateEmvTransaction(string suspendStepList, Dictionary<int, string> emvTags)
        {
            // Passes the suspend step list and tag map straight to the controller; no local state
            // changes.
            _rbaUserMethods.SetTagDictionary(suspendStepList, emvTags);
        }

        public string SendMsrAuthApproved()
        {
            // In CheckAuthorizationResultMessage, the approval value leads to the result that
            // skips the declined screen. The signature is taken before the approved screen and
            // beep. PromptForSignature checks signature support again.
            var signature = string.Empty;

            // Check the authorization result message to display & beep accordingly
            CheckAuthorizationResultMessage(StringTable.CachedText51());

            if (CheckTerminalSigLcdOrtTerminalForLogos())
            {
                signature = PromptForSignature();
            }

            ApprovedMessageAndBeep();
            return signature;
        }

        public void SendMsrAuthDeclined()
        {
            // Any value that does not produce the approval result makes
            // CheckAuthorizationResultMessage show the declined message and beep.
            CheckAuthorizationResultMessage(StringTable.CachedText52());
        }

        public void SendEmvAuthApproved(string gatewayEmvTags)
        {
            // Approved and declined differ only in the fixed command passed with the gateway tags.
            SetAuthenticationDataCommand(StringTable.CachedText45(), gatewayEmvTags);
        }

        public void SendEmvAuthDeclined(string gatewayEmvTags)
        {
            SetAuthenticationDataCommand(StringTable.CachedText53(), gatewayEmvTags);
        }

        public string CaptureSignatureAndShowApproved(string verificationMethod, bool isVaultResponseData)
        {
            // A signature is taken only if the terminal supports it and either the verification
            // method equals a fixed value or vault data applies. The approved screen and beep
            // always follow, and the result is empty when no signature was taken.
            var signature = string.Empty;
            if (CheckTerminalSigLcdOrtTerminalForLogos() && (verificationMethod == StringTable.CachedText54() || isVaultResponseData))
            {
                signature = PromptForSignature();
            }

            ApprovedMessageAndBeep();
            return signature;
        }

        public void ApprovedMessageAndBeep()
        {
            // The semaphore is held for the beep's 1000 ms wait, which blocks DisplayMessage calls
            // on other threads for that time.
            _displayMessageSemaphore.Wait();
            try
            {
                _rbaUserMethods.AddSingleItem(StringTable.CachedText55(), 0);
                Beep(1, 2);
            }
            finally
            {
                _displayMessageSemaphore.Release();
            }
        }

        public void DeclinedMessageAndBeep()
        {
            // Time code 3 makes Beep block for 500 ms while the semaphore is held.
            _displayMessageSemaphore.Wait();
            try
            {
                _rbaUserMethods.AddSingleItem(StringTable.CachedText56(), 0);
                Beep(3, 3);
            }
            finally
            {
                _displayMessageSemaphore.Release();
            }
        }

        public void Reboot()
        {
            _rbaUserMethods.CancelOperation();
        }

        public List<string> GetTerminalFilesToInstallList()
        {
            // The stored list is ';'-separated. Blank gives an empty list, and a value without ';'
            // gives one item. Split keeps empty entries, so "a;;b" gives "a", "", "b".
            var terminalFilesToInstallListString = _rbaUserMethods.QueryMutableParam(StringTable.CachedText57());
            if (string.IsNullOrWhiteSpace(terminalFilesToInstallListString))
            {
                return new List<string>();
            }

            return !terminalFilesToInstallListString.Contains(';')
                ? new List<string> { terminalFilesToInstallListString }
                : terminalFilesToInstallListString.Split(';').ToList();
        }

        public string GetTerminalScreenPackageVersion()
        {
            // Returns the stored string only if it parses as a System.Version, such as "1.2.3".
            // Otherwise it logs and returns a fixed fallback.
            var terminalScreenSetsVersionString = _rbaUserMethods.QueryMutableParam(StringTable.CachedText58());
            if (!string.IsNullOrWhiteSpace(terminalScreenSetsVersionString) && Version.TryParse(terminalScreenSetsVersionString, out _))
            {
                Log.WriteInfoLog(StringTable.CachedText59() + terminalScreenSetsVersionString);
                return terminalScreenSetsVersionString;
            }

            Log.WriteInfoLog(StringTable.CachedText60());
            return StringTable.CachedText61();
        }

        /// <summary>
        /// Updates a rba terminal with the file to be installed, updates the 'terminal files to install list'.
        /// </summary>
        public void InstallTerminalFile(string fileName)
        {
            // Only names on the pending list are installed. The name is removed and the list
            // written back before the install is checked, so a failed install is not retried from
            // the list.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            // The 'terminal files to install list'.
            var terminalFilesToInstallList = GetTerminalFilesToInstallList();

            if (!terminalFilesToInstallList.Contains(fileName))
            {
                Log.WriteWarningLog(StringTable.CachedText62() + fileName + StringTable.CachedText63());
                return;
            }

            terminalFilesToInstallList.Remove(fileName);
            _rbaUserMethods.SetIndexedParam(StringTable.CachedText57(), string.Join(StringTable.CachedText64(), terminalFilesToInstallList));
            // If the controller does not report the file as enabled, a warning is logged, with an
            // extra suffix when the extension matches a fixed value, and nothing is installed.
            if (!_rbaUserMethods.CheckEnabled(fileName))
            {
                var fileType = string.Empty;
                if (Path.GetExtension(fileName).ToUpper() == StringTable.CachedText65())
                {
                    fileType += StringTable.CachedText66();
                }

                Log.WriteWarningLog(StringTable.CachedText62() + fileName + StringTable.CachedText67() + fileType);
                return;
            }

            // Blocks on the asynchronous verification; the result only chooses between an info log
            // and an error log.
            if (_rbaUserMethods.VerifyAsync(fileName).GetAwaiter().GetResult())
            {
                Log.WriteInfoLog(StringTable.CachedText62() + fileName + StringTable.CachedText68());
            }
            else
            {
                Log.WriteErrorLog(StringTable.CachedText62() + fileName + StringTable.CachedText69());
            }
        }

        /// <summary>
        /// Installs the screens update package to the terminal.
        /// </summary>
        public void UpdateTerminalScreenPackage(string updatePackageDirectoryPath, string versionNumber)
        {
            // Uploads every file in the directory one at a time, showing a message before each.
            // The parameters are written only after all uploads finish, so an exception partway
            // through leaves the pending list and version unchanged.
            var files = Directory.GetFiles(updatePackageDirectoryPath);
            foreach (var filePath in files)
            {
                DisplayMessage(StringTable.CachedText70());
                _rbaUserMethods.StartSessionAsync(filePath, false).Wait();
            }

            // Records every uploaded file name as pending, for InstallTerminalFile, together with
            // the new version that GetTerminalScreenPackageVersion reports.
            _rbaUserMethods.SetIndexedParams(
                new Dictionary<string, string>
                {
                    { StringTable.CachedText57(), string.Join(StringTable.CachedText64(), files.Select(Path.GetFileName)) },
                    { StringTable.CachedText58(), versionNumber }
                });
        }

        #endregion

        #region Callbacks

        public void SetProcessingExceptionCallback(ProcessingExceptionCallback processingExceptionCallbackMethod)
        {
            _processingExceptionCallback = processingExceptionCallbackMethod;
        }

        public void SetConnectedCallback(ConnectedCallback connectedCallbackMethod)
        {
            _connectedCallback = connectedCallbackMethod;
        }

        public void SetConnectionFailedCallback(ConnectionFailedCallback connectionFailedCallbackMethod)
        {
            _connectionFailedCallback = connectionFailedCallbackMethod;
        }

        public void SetDisconnectedCallback(DisconnectedCallback disconnectedCallbackMethod)
        {
            _disconnectedCallback = disconnectedCallbackMethod;
        }

        public void SetSignatureRequestedCallback(SignatureRequestedCallback signatureRequestedCallbackMethod)
        {
            _signatureRequestedCallback = signatureRequestedCallbackMethod;
        }

        public void SetSignatureStringCapturedCallback(SignatureStringCapturedCallback signatureStringCapturedCallbackMethod)
        {
            _signatureStringCapturedCallback = signatureStringCapturedCallbackMethod;
        }

        public void SetMsrCardWaitingOnAmountCallback(MsrCardWaitingOnAmountCallback msrCardWaitingOnAmountCallbackMethod)
        {
            _msrCardWaitingOnAmountCallback = msrCardWaitingOnAmountCallbackMethod;
        }

        public void SetAmountRejectedCallback(AmountRejectedCallback amountRejectedCallbackMethod)
        {
            _amountRejectedCallback = amountRejectedCallbackMethod;
        }

        public void SetEmvCardInsertedCallback(EmvCardInsertedCallback emvCardInsertedCallbackMethod)
        {
            _emvCardInsertedCallback = emvCardInsertedCallbackMethod;
        }

        public void SetEmvCardRemovedCallback(EmvCardRemovedCallback emvCardRemovedCallbackMethod)
        {
            // Uses += unlike the other setters, so every registration is added and all of them run
            // when the card is removed.
            _emvCardRemovedCallback += emvCardRemovedCallbackMethod;
        }

        public void SetEmvCardReadCallback(EmvCardReadCallback emvCardReadCallbackMethod)
        {
            _emvCardReadCallback = emvCardReadCallbackMethod;
        }

        public void SetEmvCardReadErrorCallback(EmvCardReadErrorCallback emvCardReadErrorCallbackMethod)
        {
            _emvCardReadErrorCallback = emvCardReadErrorCallbackMethod;
        }

        public void SetEmvChipCardDataCapturedCallback(EmvChipCardDataCapturedCallback emvChipCardDataCapturedCallbackMethod)
        {
            _emvChipCardDataCapturedCallback = emvChipCardDataCapturedCallbackMethod;
        }

        public void SetEmvChipCardAuthResultRequestedCallback(EmvChipCardAuthResultRequestedCallback emvChipCardAuthResultRequestedCallbackMethod)
        {
            _emvChipCardAuthResultRequestedCallback = emvChipCardAuthResultRequestedCallbackMethod;
        }

        public void SetMsrAuthRequestedCallback(MsrAuthRequestedCallback msrAuthRequestedCallbackMethod)
        {
            _msrAuthRequestedCallback = msrAuthRequestedCallbackMethod;
        }

        public void SetTransactionCanceledCallback(TransactionCanceledCallback transactionCanceledCallbackMethod)
        {
            _transactionCanceledCallback = transactionCanceledCallbackMethod;
        }

        public void SetTransDeclinedByChipCallback(TransactionDeclinedByChipCallback transactionDeclinedByChipCallbackMethod)
        {
            _transactionDeclinedByChipCallback = transactionDeclinedByChipCallbackMethod;
        }

        /// <summary>
        /// The returned task polls IsCardRemoved every 500 ms without a timeout. Callers that Wait
        /// on it block until the card is gone.
        /// </summary>
        public Task CardRemovalWaiter()
        {
            // Wait for the card to be removed than execute whatever is being requested.
            return Task.Run(new Action(CheckForCardRemoval));
        }

        #endregion

        #region Screen Prompts

        /// <summary>
        /// Sends seven element updates in one batch. This variant and the alternate differ only in
        /// the fourth and fifth elements.
        /// </summary>
        internal void ShowCardReadPrompts()
        {
            var fields = new List<DisplayRequest>
            {
                new DisplayRequest(StringTable.CachedText71(), ResultKind.Stopped, StringTable.CachedText19()),
                new DisplayRequest(StringTable.CachedText72(), ResultKind.Standby, StringTable.CachedText73()),
                new DisplayRequest(StringTable.CachedText74(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText76(), ResultKind.Stopped, StringTable.CachedText19()),
                new DisplayRequest(StringTable.CachedText77(), ResultKind.Standby, StringTable.CachedText78()),
                new DisplayRequest(StringTable.CachedText79(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText81(), ResultKind.Standby, StringTable.CachedText75())
            };

            _rbaUserMethods.SendItems(fields);
        }

        internal void ShowCardReadPromptsAlternate()
        {
            var fields = new List<DisplayRequest>
            {
                new DisplayRequest(StringTable.CachedText71(), ResultKind.Stopped, StringTable.CachedText19()),
                new DisplayRequest(StringTable.CachedText72(), ResultKind.Standby, StringTable.CachedText73()),
                new DisplayRequest(StringTable.CachedText74(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText76(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText77(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText79(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText81(), ResultKind.Standby, StringTable.CachedText75())
            };

            _rbaUserMethods.SendItems(fields);
        }

        /// <summary>
        /// Unlike the other prompt sets, this is sent through SetItemList under a fixed form name
        /// and carries a leading message element.
        /// </summary>
        internal void ShowRebootPrompts()
        {
            var fields = new List<DisplayRequest>
            {
                new DisplayRequest(StringTable.CachedText41(), ResultKind.Standby, StringTable.CachedText82()),
                new DisplayRequest(StringTable.CachedText71(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText72(), ResultKind.Standby, StringTable.CachedText73()),
                new DisplayRequest(StringTable.CachedText74(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText76(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText77(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText79(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText81(), ResultKind.Standby, StringTable.CachedText75())
            };

            _rbaUserMethods.SetItemList(StringTable.CachedText83(), fields);
        }

        /// <summary>
        /// Used by HardReset to return the screen to its idle layout before the session is
        /// refreshed.
        /// </summary>
        private void LoadIdleScreenWithHostCommunicationPending()
        {
            var fields = new List<DisplayRequest>
            {
                new DisplayRequest(StringTable.CachedText71(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText72(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText74(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText76(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText77(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText79(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText81(), ResultKind.Standby, StringTable.CachedText75())
            };

            _rbaUserMethods.SendItems(fields);
        }

        /// <summary>
        /// Shown by HandleEmvTransactionResult for non-chip results before the status is examined.
        /// </summary>
        private void ShowTransactionEndPrompts()
        {
            var fields = new List<DisplayRequest>
            {
                new DisplayRequest(StringTable.CachedText79(), ResultKind.Stopped, StringTable.CachedText19()),
                new DisplayRequest(StringTable.CachedText81(), ResultKind.Standby, StringTable.CachedText122()),
                new DisplayRequest(StringTable.CachedText71(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText72(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText74(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText76(), ResultKind.Stopped, StringTable.CachedText80()),
                new DisplayRequest(StringTable.CachedText77(), ResultKind.Standby, StringTable.CachedText75())
            };

            _rbaUserMethods.SendItems(fields);
        }

        /// <summary>
        /// Blanks the same two elements that SetAmount fills with the amount.
        /// </summary>
        private void ClearTwoLineDisplay()
        {
            var fields = new List<DisplayRequest>
            {
                new DisplayRequest(StringTable.CachedText48(), ResultKind.Standby, StringTable.CachedText75()),
                new DisplayRequest(StringTable.CachedText50(), ResultKind.Standby, StringTable.CachedText75())
            };

            _rbaUserMethods.SendItems(fields);
        }

        #endregion

        #region Private Methods

        private void SetTerminalVariable(string variable, string value, bool wait = true)
        {
            // The counterpart of GetTerminalVariable. SynchronizeTerminalClock is its only caller
            // here.
            _rbaUserMethods.ExecuteOperation(variable, value, false, wait);
        }

        private void SetAuthenticationDataCommand(string command, string gatewayEmvTags)
        {
            _rbaUserMethods.SetTagsFromText(command, gatewayEmvTags);
        }

        private void InitializeTerminalOnConnect()
        {
            // Closes the session so the configuration writes below happen while the terminal is
            // offline. It closes it again afterward and only then reports the connection.
            try
            {
                _rbaUserMethods.CloseSession();
                // One application name gets a single batched write of rows and a clock sync. Any
                // other name gets individual writes and the two flag clears, each of which
                // re-reads the configuration buffer.
                if (TerminalApplicationName == StringTable.CachedText84())
                {
                    var rows = new List<string[]>
                    {
                        new[] { StringTable.CachedText85(), StringTable.CachedText86(), StringTable.CachedText87() },
                        new[] { StringTable.CachedText85(), StringTable.CachedText88(), StringTable.CachedText89() },
                        new[] { StringTable.CachedText85(), StringTable.CachedText90(), StringTable.CachedText91() },
                        new[] { StringTable.CachedText85(), StringTable.CachedText92(), StringTable.CachedText89() },
                        new[] { StringTable.CachedText85(), StringTable.CachedText93(), StringTable.CachedText94() },
                        new[] { StringTable.CachedText95(), StringTable.CachedText96(), StringTable.CachedText97() },
                        new[] { StringTable.CachedText95(), StringTable.CachedText95(), StringTable.CachedText98() },
                        new[] { StringTable.CachedText95(), StringTable.CachedText99(), StringTable.CachedText46() },
                        new[] { StringTable.CachedText100(), StringTable.CachedText86(), StringTable.CachedText87() },
                        new[] { StringTable.CachedText101(), StringTable.CachedText90(), StringTable.CachedText87() },
                        new[] { StringTable.CachedText102(), StringTable.CachedText96(), StringTable.CachedText87() },
                        new[] { StringTable.CachedText102(), StringTable.CachedText86(), StringTable.CachedText87() },
                        new[] { StringTable.CachedText102(), StringTable.CachedText88(), StringTable.CachedText46() },
                        new[] { StringTable.CachedText102(), StringTable.CachedText103(), StringTable.CachedText87() },
                        new[] { StringTable.CachedText102(), StringTable.CachedText100(), StringTable.CachedText46() },
                        new[] { StringTable.CachedText102(), StringTable.CachedText104(), StringTable.CachedText87() }
                    };

                    var configuration = _rbaUserMethods.GetMutableBuffer(StringTable.CachedText105(), StringTable.CachedText89());
                    // The buffer must be at least 24 characters long. Positions 19 and 23 are
                    // cleared, and the whole buffer is added as one row of the batch.
                    configuration[19] = '0';
                    configuration[23] = '0';
                    rows.Add(new[] { StringTable.CachedText106(), StringTable.CachedText86(), configuration.ToString() });

                    SynchronizeTerminalClock();
                    _rbaUserMethods.SetIndexedRows(rows);
                }
                else
                {
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText102(), StringTable.CachedText96(), StringTable.CachedText87());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText102(), StringTable.CachedText86(), StringTable.CachedText87());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText102(), StringTable.CachedText88(), StringTable.CachedText46());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText102(), StringTable.CachedText107(), StringTable.CachedText46());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText102(), StringTable.CachedText100(), StringTable.CachedText46());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText101(), StringTable.CachedText90(), StringTable.CachedText87());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText100(), StringTable.CachedText86(), StringTable.CachedText87());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText100(), StringTable.CachedText107(), StringTable.CachedText46());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText95(), StringTable.CachedText96(), StringTable.CachedText97());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText95(), StringTable.CachedText106(), StringTable.CachedText46());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText95(), StringTable.CachedText104(), StringTable.CachedText75());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText95(), StringTable.CachedText101(), StringTable.CachedText75());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText95(), StringTable.CachedText90(), StringTable.CachedText46());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText85(), StringTable.CachedText86(), StringTable.CachedText87());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText85(), StringTable.CachedText88(), StringTable.CachedText89());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText85(), StringTable.CachedText90(), StringTable.CachedText91());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText108(), StringTable.CachedText86(), StringTable.CachedText87());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText108(), StringTable.CachedText108(), StringTable.CachedText46());
                    _rbaUserMethods.SetIndexedTriple(StringTable.CachedText88(), StringTable.CachedText109(), StringTable.CachedText110());
                    ClearConfigurationFlag19();
                    ClearConfigurationFlag23();
                }

                _rbaUserMethods.CloseSession();
                // On any exception, the failure callback gets the message and Disconnect runs. If
                // Disconnect throws, that exception reaches Connect's catch.
                _connectedCallback();
            }
            catch (Exception exception)
            {
                _connectionFailedCallback(exception.Message);
                Disconnect();
            }
        }

        /// <summary>
        /// Registered as the SDK's disconnect handler in CreateRbaSdk.
        /// </summary>
        private void OnDisconnected()
        {
            _disconnectedCallback();
        }

        private RBA_API.RBASDK CreateRbaSdk()
        {
            try
            {
                // Wires the SDK's pin pad and disconnect notifications to this instance. A
                // construction failure is rethrown with only its message kept.
                return new RBA_API.RBASDK(StringTable.CachedText111())
                {
                    pinpadHandler = new PinPadMessageHandler(OnPinPadMessage),
                    disconnectHandler = new DisconnectHandler(OnDisconnected)
                };
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
        }

        /// <summary>
        /// A read-modify-write of one character. Run one after the other, the two clear methods
        /// each re-read the buffer, so the second keeps the first one's change.
        /// </summary>
        private void ClearConfigurationFlag19()
        {
            var configuration = _rbaUserMethods.GetMutableBuffer(StringTable.CachedText105(), StringTable.CachedText89());
            configuration[19] = '0';
            _rbaUserMethods.SetIndexedTriple(StringTable.CachedText105(), StringTable.CachedText89(), configuration.ToString());
        }

        private void ClearConfigurationFlag23()
        {
            var configuration = _rbaUserMethods.GetMutableBuffer(StringTable.CachedText105(), StringTable.CachedText89());
            configuration[23] = '0';
            _rbaUserMethods.SetIndexedTriple(StringTable.CachedText105(), StringTable.CachedText89(), configuration.ToString());
        }

        /// <summary>
        /// Returns true only when the terminal name is one of five fixed values and character 25 of
        /// the configuration buffer equals a fixed string. A null buffer gives false. Reading
        /// TerminalName may query the terminal.
        /// </summary>
        private bool CheckTerminalSigLcdOrtTerminalForLogos()
        {
            var terminalName = TerminalName;
            if (terminalName != StringTable.CachedText112() &&
                terminalName != StringTable.CachedText113() &&
                terminalName != StringTable.CachedText114() &&
                terminalName != StringTable.CachedText115() &&
                terminalName != StringTable.CachedText116())
            {
                return false;
            }

            var configuration = _rbaUserMethods.GetMutableBuffer(StringTable.CachedText105(), StringTable.CachedText89());
            if (configuration == null)
            {
                return false;
            }

            return string.Compare(configuration[25].ToString(), StringTable.CachedText87(), StringComparison.Ordinal) == 0;
        }

        private void SynchronizeTerminalClock()
        {
            // Clearing TimeZoneInfo's cached data makes DateTime.Now use the current local time
            // zone settings before the date and time are formatted.
            TimeZoneInfo.ClearCachedData();
            var now = DateTime.Now;
            var dateValue = now.ToString(StringTable.CachedText117());
            var timeValue = now.ToString(StringTable.CachedText118());
            // Date and time are written separately, each waiting for completion, then logged with
            // the terminal name.
            SetTerminalVariable(StringTable.CachedText119(), dateValue, true);
            SetTerminalVariable(StringTable.CachedText120(), timeValue, true);
            Log.WriteInfoLog(TerminalName + StringTable.CachedText121() + timeValue + StringTable.CachedText75() + dateValue);
        }

        private void CheckAuthorizationResultMessage(string message)
        {
            string result;
            // Maps the message to a result string. Only the result assigned for the approval
            // message skips the declined screen and beep.
            if (message == StringTable.CachedText51())
            {
                result = StringTable.CachedText125();
            }
            else if (message == StringTable.CachedText123())
            {
                result = StringTable.CachedText126();
            }
            else
            {
                result = StringTable.CachedText127();
            }

            if (result != StringTable.CachedText125())
            {
                DeclinedMessageAndBeep();
            }
        }

        private void ReadCardStatus(out CodeHelpers.TierKind cardStatus, out CodeHelpers.ClassKind cardPresence)
        {
            // Two SDK parameter reads, converted through CodeHelpers. IsCardRemoved uses only the
            // presence value.
            cardStatus = CodeHelpers.ToTier(RbaSdk.GetParam(CardStatusParameter));
            cardPresence = CodeHelpers.ToClass(RbaSdk.GetParam(CardPresenceParameter));
        }

        private void HandleCardStatus()
        {
            try
            {
                ReadCardStatus(out var cardStatus, out var cardPresence);
                // Only the Level2 and Level6 statuses are examined. Class1 reports insertion and
                // Class2 removal. Class3 uses the reader status and does nothing if it matches
                // neither value. Any other status or presence falls through to HardReset, which
                // blocks this message dispatch until the card is removed.
                switch (cardStatus)
                {
                    case CodeHelpers.TierKind.Level2:
                    case CodeHelpers.TierKind.Level6:
                        if (cardPresence == CodeHelpers.ClassKind.Class1)
                        {
                            _emvCardInsertedCallback();
                            return;
                        }

                        if (cardPresence == CodeHelpers.ClassKind.Class2)
                        {
                            _emvCardRemovedCallback();
                            return;
                        }

                        if (cardPresence == CodeHelpers.ClassKind.Class3)
                        {
                            var readerStatus = ChipCardReaderStatus;
                            if (readerStatus == StringTable.CachedText128())
                            {
                                _emvCardRemovedCallback();
                            }
                            else if (readerStatus == StringTable.CachedText17())
                            {
                                _emvCardInsertedCallback();
                            }

                            return;
                        }

                        break;
                }

                HardReset(false);
            }
            catch (Exception exception)
            {
                // Handler exceptions go to the host callback instead of back into the SDK's
                // message call.
                _processingExceptionCallback(exception);
            }
        }

        private void HandleAmountStatus()
        {
            try
            {
                // One fixed value reports a cancel with an empty message, another reports a
                // rejected amount, and any other value primes the amount again.
                _rbaFunctionHelper.ReadTerminalId(out var amountStatus);
                if (amountStatus == StringTable.CachedText46())
                {
                    _transactionCanceledCallback(string.Empty);
                }
                else if (amountStatus == StringTable.CachedText87())
                {
                    _amountRejectedCallback();
                }
                else
                {
                    PrimeTerminalAmount();
                }
            }
            catch (Exception exception)
            {
                _processingExceptionCallback(exception);
            }
        }

        private void HandleMsrCardWaitingOnAmount()
        {
            try
            {
                // Read type and entry mode are set before the credentials are read, so even a
                // failed read leaves them marking a swipe.
                CardReadType = StringTable.CachedText129();
                EntryMode = StringTable.CachedText130();

                string cardCategory;
                string cardDetail;
                string cardSource;
                try
                {
                    _rbaFunctionHelper.CheckTerminalCredentials(out cardCategory, out cardDetail, out cardSource);
                }
                catch (Exception exception)
                {
                    Log.LogException(exception, StringTable.CachedText131());
                    HardReset(false);
                    return;
                }

                var readType = StringTable.CachedText132();
                var isNonChipCard = false;
                // A category matching any of three fixed values marks the card as non-chip.
                if (cardCategory == StringTable.CachedText133() ||
                    cardCategory == StringTable.CachedText134() ||
                    cardCategory == StringTable.CachedText135())
                {
                    Log.WriteInfoLog(StringTable.CachedText136());
                    isNonChipCard = true;
                }

                // For a chip card when fallback is off, the first character of a terminal variable
                // decides the case. If it matches one of two values, the read type is swapped and
                // sent to the terminal without calling the host. An empty variable makes Substring
                // throw, and the outer catch reports it.
                if (!isNonChipCard && !AllowEmvFallback)
                {
                    Log.WriteInfoLog(StringTable.CachedText137());
                    var chipFlag = GetTerminalVariable(StringTable.CachedText138()).Substring(0, 1);
                    if (chipFlag == StringTable.CachedText89() || chipFlag == StringTable.CachedText139())
                    {
                        readType = StringTable.CachedText140();
                        Log.WriteInfoLog(StringTable.CachedText141());
                        _rbaUserMethods.SetExtendedConfig(readType, cardDetail, cardSource);
                        return;
                    }
                }
                else
                {
                    Log.WriteInfoLog(StringTable.CachedText142());
                }

                // The host is notified before the terminal receives the extended configuration.
                _msrCardWaitingOnAmountCallback(readType, cardDetail, cardSource);
                _rbaUserMethods.SetExtendedConfig(readType, cardDetail, cardSource);
            }
            catch (Exception exception)
            {
                _processingExceptionCallback(exception);
            }
        }

        private void HandleSignatureCaptured()
        {
            try
            {
                // Returns quietly until the reader reports the signature complete.
                _rbaFunctionHelper.ProcessSignatureStatus(out var signatureReady);
                if (!signatureReady)
                {
                    return;
                }

                // The bitmap is rendered even when no capture callback is set. Only a non-empty
                // Base64 string reaches the callback.
                var bitmap = new SignatureRenderer(this).Render();
                if (_signatureStringCapturedCallback == null)
                {
                    return;
                }

                var signature = BitmapToBase64String(bitmap);
                if (signature.Length > 0)
                {
                    _signatureStringCapturedCallback(signature);
                }
            }
            catch (Exception exception)
            {
                _processingExceptionCallback(exception);
            }
        }

        private void HandleCardRead()
        {
            try
            {
                // The setter ignores null, so the later null checks test the previous data if the
                // read returns null.
                CurrentPaymentData = _rbaFunctionHelper.ReadPaymentData();
                // The MSR path runs only for valid data under one application name with a
                // non-empty account number. Chip or contactless read types and sources return
                // early, because those reads are handled through the EMV messages.
                if (!InvalidPaymentData &&
                    TerminalApplicationName == StringTable.CachedText84() &&
                    CurrentPaymentData != null &&
                    AccountNumber != string.Empty)
                {
                    if (CardReadType == StringTable.CachedText38() ||
                        CardReadType == StringTable.CachedText17() ||
                        SourceOfCard == StringTable.CachedText143() ||
                        SourceOfCard == StringTable.CachedText17())
                    {
                        return;
                    }

                    try
                    {
                        // For a swiped card from any source but one, with fallback off, a chip
                        // flag in the first character of a variable makes the terminal beep, show
                        // a message for 3 s and hard reset. The host is not asked for
                        // authorization.
                        if (_paymentData.CardSource != StringTable.CachedText144())
                        {
                            if (!AllowEmvFallback)
                            {
                                var chipFlag = GetTerminalVariable(StringTable.CachedText145()).Substring(0, 1);
                                if (chipFlag == StringTable.CachedText89() || chipFlag == StringTable.CachedText139())
                                {
                                    Log.WriteInfoLog(StringTable.CachedText146());
                                    Beep(3, 3);
                                    DisplayMessage(StringTable.CachedText147(), 3);
                                    HardReset(false);
                                    return;
                                }
                            }
                            else
                            {
                                Log.WriteInfoLog(StringTable.CachedText142());
                            }
                        }

                        // Marks the entry mode, tells the host, then requests authorization with
                        // the swiped data.
                        EntryMode = StringTable.CachedText130();
                        _msrCardWaitingOnAmountCallback(StringTable.CachedText132(), StringTable.CachedText148(), _paymentData.CardSource);
                        RequestMsrAuthorization();
                    }
                    catch
                    {
                        // Any failure in this block, including Substring on an empty variable,
                        // shows a message for 3 s and hard resets. The current fallback setting is
                        // kept.
                        Log.WriteWarningLog(StringTable.CachedText149());
                        DisplayMessage(StringTable.CachedText150(), 3);
                        HardReset(AllowEmvFallback);
                    }

                    return;
                }

                // Invalid data from a swipe-type read hard resets the terminal so the card can be
                // presented again.
                if (CurrentPaymentData != null && InvalidPaymentData && _paymentData.CardReadType == StringTable.CachedText129())
                {
                    Log.WriteWarningLog(StringTable.CachedText151());
                    HardReset(AllowEmvFallback);
                }
            }
            catch (Exception exception)
            {
                Log.LogException(exception, StringTable.CachedText152());
                _processingExceptionCallback(exception);
            }
        }

        private void HandleEmvAuthRequest()
        {
            try
            {
                // Continues only when both the state and the step equal fixed values. Any other
                // combination is ignored.
                _rbaFunctionHelper.ReadLockedParams(out var step, out var state);
                if (state != StringTable.CachedText87())
                {
                    return;
                }

                if (step != StringTable.CachedText153())
                {
                    return;
                }

                var tags = new Dictionary<int, string>();
                // An empty tag dictionary is sent with a fixed command before the host is asked
                // for the authorization result.
                _rbaUserMethods.SetTagsWithData(StringTable.CachedText154(), tags);
                _emvChipCardAuthResultRequestedCallback();
            }
            catch (Exception exception)
            {
                _processingExceptionCallback(exception);
            }
        }

        private void HandleEmvCardRead()
        {
            try
            {
                // Marked as a chip read before anything else, so IsCardRemoved and HandleCardRead
                // see the EMV read type.
                CardReadType = StringTable.CachedText38();
                _rbaFunctionHelper.ReadApplicationInfo(out var applicationId, out var second, out var third, out var fourth, out var fifth, out var sixth, out var isContactless);
                if (TerminalApplicationName == StringTable.CachedText155())
                {
                    Log.WriteInfoLog(isContactless ? StringTable.CachedText157() : StringTable.CachedText156());
                }

                var mappedCode = CodeHelpers.MapCode(applicationId);
                // A contact read requests a fixed tag and runs the auth-request check inline,
                // before the host hears about the card read. A contactless read only sets its
                // entry mode.
                if (isContactless)
                {
                    EntryMode = StringTable.CachedText158();
                }
                else
                {
                    EntryMode = StringTable.CachedText130();
                    _rbaUserMethods.SendTagRequest(StringTable.CachedText153());
                    HandleEmvAuthRequest();
                }

                _emvCardReadCallback(applicationId, second, third, fourth, fifth, sixth);
                // The application id is mapped through CodeHelpers.MapCode before it is sent as
                // configuration. Under one application name the amount is then primed again.
                _rbaUserMethods.SetConfiguration(mappedCode, StringTable.CachedText159());
                if (TerminalApplicationName != StringTable.CachedText155())
                {
                    return;
                }

                PrimeTerminalAmount();
            }
            catch (Exception exception)
            {
                Log.LogException(exception, StringTable.CachedText160());
                _processingExceptionCallback(exception);
            }
        }

        private void HandleEmvChipCardData()
        {
            try
            {
                // The last out argument writes straight into _precedingEmvCommand, which
                // HandleEmvTransactionResult checks later for non-chip declines.
                _rbaFunctionHelper.ReadEmvTransactionData(
                    out var first,
                    out var second,
                    out _,
                    out var fourth,
                    out _,
                    out var sixth,
                    out var seventh,
                    out var eighth,
                    out var ninth,
                    out var tenth,
                    out var onlineRequested,
                    out _precedingEmvCommand);

                if (!onlineRequested)
                {
                    _rbaUserMethods.ClearTag();
                }

                // If no callback is registered, captured is null and GetValueOrDefault gives
                // false. The host is asked for an authorization result only when the callback
                // returns true and the card requested online processing.
                var captured = _emvChipCardDataCapturedCallback?.Invoke(sixth, seventh, eighth, fourth, ninth, tenth, first, second);
                if (captured.GetValueOrDefault() && onlineRequested)
                {
                    _emvChipCardAuthResultRequestedCallback();
                }
            }
            catch (Exception exception)
            {
                _processingExceptionCallback(exception);
            }
        }

        /// <summary>
        /// Runs on a thread-pool task started by OnPinPadMessage, so it can overlap with handlers
        /// for later messages.
        /// </summary>
        private void HandleEmvTransactionResult()
        {
            try
            {
                _rbaFunctionHelper.ReadCardDataDictionary(
                    out var transactionStatus,
                    out var reason,
                    out _,
                    out var message,
                    out var isChipTransaction,
                    out var chipResult,
                    out var tags);

                // The tip value is cleared for every result and set again only for the two
                // fallback reasons below.
                _tipAmount = string.Empty;
                if (!isChipTransaction)
                {
                    ShowTransactionEndPrompts();
                }

                if (transactionStatus == StringTable.CachedText161())
                {
                    return;
                }

                // For this status, a fixed reason means a cancel. Otherwise a decline is reported
                // with the chip flag, unless the preceding command (non-chip) or the chip result
                // (chip) equals a fixed value, in which case nothing is reported.
                if (transactionStatus == StringTable.CachedText162())
                {
                    if (reason == StringTable.CachedText164())
                    {
                        _transactionCanceledCallback(message);
                        return;
                    }

                    if (!isChipTransaction)
                    {
                        if (_precedingEmvCommand == StringTable.CachedText180())
                        {
                            return;
                        }

                        DeclinedMessageAndBeep();
                        _transactionDeclinedByChipCallback(tags, false);
                    }
                    else
                    {
                        if (chipResult == StringTable.CachedText180())
                        {
                            return;
                        }

                        DeclinedMessageAndBeep();
                        _transactionDeclinedByChipCallback(tags, true);
                    }

                    return;
                }

                // Any status other than the three fixed ones is ignored.
                if (transactionStatus != StringTable.CachedText163())
                {
                    return;
                }

                var canceledReasons = new[]
                {
                    StringTable.CachedText165(),
                    StringTable.CachedText166(),
                    StringTable.CachedText167(),
                    StringTable.CachedText168(),
                    StringTable.CachedText169(),
                    StringTable.CachedText170(),
                    StringTable.CachedText164(),
                    StringTable.CachedText172(),
                    StringTable.CachedText173(),
                    StringTable.CachedText174(),
                    StringTable.CachedText176()
                };

                // Any of the eleven listed reasons reports a cancel with the terminal's message.
                if (canceledReasons.Contains(reason))
                {
                    _transactionCanceledCallback(message);
                    return;
                }

                // The two fallback reasons set the entry mode and a reason-specific tip value, and
                // pass true to the read-error callback. Every other reason passes false.
                if (reason == StringTable.CachedText171() || reason == StringTable.CachedText175())
                {
                    EntryMode = StringTable.CachedText177();
                    if (reason == StringTable.CachedText175())
                    {
                        _tipAmount = StringTable.CachedText178();
                    }
                    else
                    {
                        _tipAmount = StringTable.CachedText179();
                    }

                    _emvCardReadErrorCallback(true);
                    return;
                }

                _emvCardReadErrorCallback(false);
            }
            catch (Exception exception)
            {
                Log.LogException(exception, StringTable.CachedText181());
                _processingExceptionCallback(exception);
            }
        }

        private void HandleEmvTagResponse()
        {
            try
            {
                // Keeps bytes 0 and 2 of the response data and puts a fixed value between them, so
                // the data must have at least three bytes.
                _rbaFunctionHelper.ReadCryptoResponse(out _, out var tagName, out _, out var data);
                var tagData = new byte[] { data[0], 184, data[2] };
                _rbaUserMethods.SetBinaryTags(tagName, tagData);
            }
            catch (Exception exception)
            {
                _processingExceptionCallback(exception);
            }
        }

        private void RequestMsrAuthorization()
        {
            // Initialized empty outside the try so the catch can report whatever was read before a
            // failure.
            var deviceInfo = string.Empty;
            var encryptedBlock = string.Empty;
            var keyIdentifier = string.Empty;
            var track1 = string.Empty;
            var track2 = string.Empty;
            var track3 = string.Empty;
            var cardAccountNumber = string.Empty;
            var cardName = string.Empty;
            var cardExp = string.Empty;
            var serviceCode = string.Empty;
            var cardSource = string.Empty;

            try
            {
                string terminalSerialNumber;
                string additionalTags;
                string accountNumber;

                if (TerminalApplicationName == StringTable.CachedText84())
                {
                    terminalSerialNumber = _paymentData.TerminalSerialNumber;
                    encryptedBlock = string.Empty;
                    // Takes the text between the first '=' and the next newline, so "K=abc\nX"
                    // gives "abc". The first track 3 field replaces this value below.
                    keyIdentifier = GetTerminalVariable(StringTable.CachedText182()).Split('=')[1].Split('\n')[0];
                    track1 = _paymentData.Track1;
                    track2 = _paymentData.Track2;
                    track3 = _paymentData.Track3;
                    cardAccountNumber = _paymentData.AccountNumber;
                    cardName = _paymentData.CardName;
                    cardExp = _paymentData.CardExp;
                    serviceCode = _paymentData.ServiceCode;
                    cardSource = _paymentData.CardSource;

                    additionalTags = string.Empty;
                    // The hex tag string length is halved to get its byte count. For "9F1E04", the
                    // count is 3, formatted with a fixed format and placed between a fixed prefix
                    // and the value. An empty value adds nothing.
                    var tagValue = GetTerminalVariable(StringTable.CachedText183()).Trim();
                    var tagLength = tagValue.Length / 2;
                    if (tagLength > 0)
                    {
                        additionalTags = StringTable.CachedText184() + tagLength.ToString(StringTable.CachedText185()) + tagValue;
                    }

                    var segments = track3.Split(new[] { '\u0001' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!segments.Any())
                    {
                        throw new Exception(StringTable.CachedText186());
                    }

                    var parts = segments[0].Split(':');
                    keyIdentifier = parts[0];
                    var encryptionType = parts[1];
                    if (encryptionType == StringTable.CachedText87() ||
                        encryptionType == StringTable.CachedText89() ||
                        encryptionType == StringTable.CachedText187() ||
                        encryptionType == StringTable.CachedText110())
                    {
                        encryptedBlock = parts[3];
                    }
                }
                else
                {
                    _rbaFunctionHelper.ReadTerminalVariables(
                        out terminalSerialNumber,
                        out deviceInfo,
                        out encryptedBlock,
                        out keyIdentifier,
                        out track1,
                        out track2,
                        out track3,
                        out cardAccountNumber,
                        out cardName,
                        out cardExp,
                        out serviceCode,
                        out cardSource,
                        out additionalTags);
                }

                var firstName = string.Empty;
                var lastName = string.Empty;
                var expiration = string.Empty;

                // Track 1 is used first, then track 2, then the stored fields. A track that is
                // present but fails to parse throws instead of falling back to the next source.
                if (track1.Length > 0)
                {
                    if (!CodeHelpers.TryParseSegments(track1, out accountNumber, out firstName, out lastName, out expiration))
                    {
                        throw new Exception(StringTable.CachedText188());
                    }
                }
                else if (track2.Length > 0)
                {
                    if (!CodeHelpers.TryParseKeyValue(track2, out accountNumber, out expiration))
                    {
                        throw new Exception(StringTable.CachedText189());
                    }

                    // Track 2 carries no name, so the name comes from CardName, and only when it
                    // splits into exactly two parts.
                    var names = cardName.Split('/');
                    if (names.Length == 2)
                    {
                        lastName = names[0];
                        firstName = names[1];
                    }
                }
                else
                {
                    accountNumber = cardAccountNumber;
                    // Keeps the first four characters, so "2512" or longer gives "2512". Shorter
                    // values leave the expiration empty, which fails the check below.
                    if (cardExp.Length > 3)
                    {
                        expiration = cardExp.Substring(0, 2) + cardExp.Substring(2, 2);
                    }

                    var names = cardName.Split('/');
                    if (names.Length == 2)
                    {
                        lastName = names[0];
                        firstName = names[1];
                    }
                }

                // Both account number and expiration are required before the host is called.
                if (accountNumber.Length <= 0 || expiration.Length <= 0)
                {
                    throw new Exception(StringTable.CachedText190());
                }

                // Only under this application name is the parsed account number written back to
                // the payment data.
                if (TerminalApplicationName == StringTable.CachedText155())
                {
                    AccountNumber = accountNumber;
                }

                _msrAuthRequestedCallback(encryptedBlock, keyIdentifier, track1, track2, cardSource, serviceCode, terminalSerialNumber, deviceInfo, accountNumber, firstName, lastName, expiration, _tipAmount, additionalTags);
            }
            catch (Exception exception)
            {
                // The reported exception carries the failure message plus the encrypted block, key
                // id and card source gathered so far.
                var processingException = new Exception(StringTable.CachedText191() + exception.Message +
                                                        StringTable.CachedText192() + encryptedBlock +
                                                        StringTable.CachedText193() + keyIdentifier +
                                                        StringTable.CachedText201() + cardSource);
                _processingExceptionCallback(processingException);
            }
        }

        private string GetActiveFormName()
        {
            // Connect compares this form name against a fixed value when deciding whether the
            // connection is ready.
            return _rbaUserMethods.GetStatus().CurrentFormName;
        }

        private void OnPinPadMessage(MESSAGE_ID messageId)
        {
            // Every handler runs synchronously on the calling thread except the transaction
            // result, which goes to the thread pool. The preceding EMV command is reset only after
            // a card status message has been handled.
            switch (messageId)
            {
                case CardStatusMessage:
                    HandleCardStatus();
                    _precedingEmvCommand = StringTable.CachedText0();
                    return;
                case AmountStatusMessage:
                    HandleAmountStatus();
                    return;
                case MsrCardReadMessage:
                    HandleMsrCardWaitingOnAmount();
                    return;
                case SignatureMessage:
                    HandleSignatureCaptured();
                    return;
                case CardReadMessage:
                    HandleCardRead();
                    return;
                case AuthorizationMessage:
                    RequestMsrAuthorization();
                    return;
                case TerminalStatusMessage:
                    _rbaFunctionHelper.LogTerminalStatus();
                    return;
                case EmvAuthRequestMessage:
                    HandleEmvAuthRequest();
                    return;
                case EmvCardReadMessage:
                    HandleEmvCardRead();
                    return;
                case EmvChipCardDataMessage:
                    HandleEmvChipCardData();
                    return;
                case EmvTransactionResultMessage:
                    Task.Run(new Action(HandleEmvTransactionResult));
                    return;
                case EmvTagResponseMessage:
                    HandleEmvTagResponse();
                    return;
            }
        }

        private CONNECTION_STATUS GetConnectionStatusDelegate()
        {
            return RbaSdk.GetConnectionStatus();
        }

        /// <summary>
        /// Busy-waits in 500 ms steps with no limit. Each step may read SDK parameters through
        /// IsCardRemoved.
        /// </summary>
        private void CheckForCardRemoval()
        {
            while (!IsCardRemoved)
            {
                Thread.Sleep(500);
            }
        }

        #endregion
    }
}
