using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Data;
using Common.JsonMessage;
using Common.Log;
using Core.Utilities;

namespace Agent
{
    /// <summary>
    /// Stands between the portal's web socket service and the card terminal. It opens one
    /// TerminalSession on the attached terminal, registers it in the OwnerTable and passes the
    /// portal's commands on to it; the session's callbacks come back here and go on to the portal.
    /// </summary>
    internal class PaymentListener
    {
        private readonly ListenerConfig config;
        private readonly OwnerTable sessions = new OwnerTable();
        private readonly SemaphoreSlim sessionLock = new SemaphoreSlim(1, 1);
        private WebSocketService webSocketService;
        private PaymentSessionBase activeSession;
        private GatewayMessages.AuthRequest authorizationRequest = new GatewayMessages.AuthRequest();
        private bool closedForWatchedProcess;

        public PaymentListener(ListenerConfig config)
        {
            this.config = config;
        }

        public void SetWebSocketService(WebSocketService service)
        {
            webSocketService = service;
        }

        public bool IsConnected()
        {
            return activeSession != null && activeSession.IsConnected();
        }

        public bool IsOnline()
        {
            return Session().IsOnline();
        }

        /// <summary>
        /// Connects a session to the attached terminal and brings it online; the portal then gets
        /// the terminal's online message. A failure is reported to the portal as an exception.
        /// </summary>
        public Task OpenSessionAsync()
        {
            return Task.Run(() =>
            {
                sessionLock.Wait();
                try
                {
                    if (IsConnected())
                    {
                        return;
                    }
                    // The terminal's serial port comes from the settings; the session names the
                    // terminal from its own unit data once connected.
                    string port = SettingsStore.GetSettings().TerminalComPort;
                    PaymentSessionBase session = new TerminalSession(this, port, port);
                    session.Connect();
                    if (!sessions.AddEntry(session))
                    {
                        session.Disconnect();
                        throw new Exception("A session is already open on terminal " + session.SerialNumber + ".");
                    }
                    activeSession = session;
                    session.GoOnline();
                    SendMessage(new Messages.TerminalOnlineMessage
                    {
                        TerminalModel = session.DisplayName,
                        Connection = session.ConnectionString,
                        Version = CoreCommon.GetAssemblyVersion()
                    });
                }
                catch (Exception ex)
                {
                    ReportError(ex, "Failed to open the terminal session.");
                }
                finally
                {
                    sessionLock.Release();
                }
            });
        }

        /// <summary>
        /// Disconnects the terminal; the session leaves the table whether or not the terminal
        /// answered.
        /// </summary>
        public void CloseSession()
        {
            PaymentSessionBase session = Session();
            try
            {
                session.Disconnect();
            }
            finally
            {
                OnTerminalDisconnected(false);
            }
        }

        public string GetDisplayName() => Session().DisplayName;

        public string GetConnectionString() => Session().ConnectionString;

        public string GetEntryMode() => Session().EntryMode;

        public string GetSerialNumber() => Session().SerialNumber;

        public void GoOnline(bool force) => Session().GoOnline(force);

        public void GoOffline() => Session().GoOffline();

        public void HardReset(bool force) => Session().HardReset(force);

        public void SetAmount(string amount, bool ignoreMissingCard) => Session().SetAmount(amount, ignoreMissingCard);

        public void DisplayMessage(string message, int seconds) => Session().DisplayMessage(message, seconds);

        public void Beep(int frequency, int duration) => Session().Beep(frequency, duration);

        public void SetSignatureRequest(bool requesting) => Session().SetSignatureRequest(requesting);

        public string CaptureSignature() => Session().PromptForSignature();

        public GatewayMessages.ConfigSnapshot BuildTransactionData() => Session().BuildTransactionData();

        public GatewayMessages.CardInformation GetCardInformation()
        {
            PaymentSessionBase session = Session();
            return session.Transaction == null ? new GatewayMessages.CardInformation() : session.BuildTransactionData().ProcessingData;
        }

        /// <summary>
        /// Keeps the portal's terms for the next authorization request; RequestAuthorization adds
        /// the card and terminal data once a card is read.
        /// </summary>
        public void SetAuthorizationRequest(string transactionType, string amount, bool allowPartialAuth, string merchantAccountCode, object customFields, object vaultInfo)
        {
            authorizationRequest = new GatewayMessages.AuthRequest
            {
                TransactionType = transactionType,
                Amount = amount,
                AllowPartialAuth = allowPartialAuth,
                MerchantAccountCode = merchantAccountCode,
                CustomFields = customFields,
                VaultInfo = vaultInfo
            };
        }

        /// <summary>
        /// Relays the portal's authorization result to the terminal: a session waiting on a swiped
        /// (MSR) authorization goes through the MSR path, every other one through the chip path.
        /// </summary>
        public GatewayMessages.ConfigResponse ProcessAuthorizationResult(GatewayMessages.ConfigResponse response)
        {
            PaymentSessionBase session = Session();
            return session.StatusText == nj.ResourceStrings.StatusAwaitingMsrAuthorization() ? session.ProcessMsrAuthorization(response) : session.ProcessChipApproval(response);
        }

        /// <summary>
        /// The watched payment program needs the terminal, so an open session gives it up.
        /// </summary>
        public void HandleProcessStarted()
        {
            if (!IsConnected())
            {
                return;
            }
            Log.WriteInfoLog("The watched payment program started; closing the terminal session.");
            closedForWatchedProcess = true;
            CloseSession();
        }

        /// <summary>
        /// Takes the terminal back when this listener gave it up for the program, or always when
        /// force is set.
        /// </summary>
        public void HandleProcessStopped(bool force)
        {
            if ((!closedForWatchedProcess && !force) || config.IsStopping)
            {
                return;
            }
            closedForWatchedProcess = false;
            Log.WriteInfoLog("The watched payment program stopped; reopening the terminal session.");
            OpenSessionAsync().Wait();
        }

        public void Stop()
        {
            if (activeSession != null)
            {
                CloseSession();
            }
        }

        public void OnTerminalDisconnected(bool notify)
        {
            PaymentSessionBase session = Interlocked.Exchange(ref activeSession, null);
            if (session == null)
            {
                return;
            }
            sessions.RemoveEntry(session);
            Log.WriteInfoLog(session.DisplayName + " disconnected.");
            if (notify)
            {
                SendMessage(new Messages.DisconnectedMessage());
            }
        }

        public void ReportError(Exception ex, string context)
        {
            Log.LogException(ex, context ?? "Terminal session error.");
            webSocketService?.BroadcastException(ex);
        }

        public void SendMessage(JsonMessage message)
        {
            webSocketService?.SendJsonMessage(message);
        }

        public void RequestSignature()
        {
            webSocketService?.BroadcastServiceStatus();
        }

        /// <summary>
        /// Sends the portal the authorization request: its own terms from SetAuthorizationRequest
        /// with the card just read and the terminal that read it.
        /// </summary>
        public void RequestAuthorization()
        {
            PaymentSessionBase session = Session();
            TextStore card = session.Transaction;
            GatewayMessages.ConfigSnapshot snapshot = session.BuildTransactionData();
            GatewayMessages.AuthRequest request = authorizationRequest;
            request.CardFirstName = card.Slot4();
            request.CardLastName = card.Slot5();
            request.CardReadType = snapshot.CardReadType;
            request.Track1 = card.Slot7();
            request.MsrKsn = card.Slot8();
            request.EmvTags = card.Slot10();
            request.MsrEntryMode = card.Slot12();
            request.EmvEntryMode = card.Slot11();
            request.ExpirationDate = card.Slot6();
            request.DeviceMake = session.Manufacturer;
            request.DeviceModel = session.DeviceName;
            request.DeviceFirmware = session.VersionApplication;
            request.DeviceSerial = session.SerialNumber;
            request.KernelVersion = session.KernelVersion;
            request.IsEmvFallback = session.PaymentMethod == nj.ResourceStrings.PaymentMethodFallback();
            request.AppHostMachineId = SettingsStore.GetSettings().AgentUuid;
            request.MsrTags = card.Slot14();
            SendMessage(request);
        }

        /// <summary>
        /// Names the card brand from the leading digits of the card number; masking after them does
        /// not matter. An unknown range gives an empty string.
        /// </summary>
        public static string GetCardBrand(string cardNumber)
        {
            string digits = new string((cardNumber ?? string.Empty).TakeWhile(char.IsDigit).ToArray());
            int two = digits.Length >= 2 ? int.Parse(digits.Substring(0, 2)) : -1;
            int four = digits.Length >= 4 ? int.Parse(digits.Substring(0, 4)) : -1;
            if (digits.StartsWith("4"))
                return "Visa";
            if ((two >= 51 && two <= 55) || (four >= 2221 && four <= 2720))
                return "Mastercard";
            if (two == 34 || two == 37)
                return "American Express";
            if (four == 6011 || two == 65 || (four >= 6440 && four <= 6499))
                return "Discover";
            if (two == 35)
                return "JCB";
            if (two == 36 || two == 38 || (four >= 3000 && four <= 3059))
                return "Diners Club";
            return string.Empty;
        }

        private PaymentSessionBase Session()
        {
            return activeSession ?? throw new Exception("No terminal session is open.");
        }
    }
}
