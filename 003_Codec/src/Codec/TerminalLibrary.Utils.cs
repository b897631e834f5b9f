/*
 * Wraps the payment-terminal SDK behind one method per terminal message, using the terminal
 * library object passed to the constructor. Each method follows the same pattern: lock the
 * terminal, set or add the message's parameters, call ProcessMessage (or a custom-message call),
 * release the lock in a finally block, then check the returned ERROR_ID. On failure most methods
 * throw an Exception whose text is a StringTable prefix plus the error name, though VerifyAsync
 * logs and returns false instead. Some methods then read result parameters from the SDK, and
 * session methods update shared state on the terminal object: payment data, TerminalIsOnline and
 * RequestingSignature. OpenSession and CloseSession bracket the other calls, and RefreshSession
 * only restores state when OpenSession has left the terminal marked online.
 */
using Common.Log;
using Localization;
using RBA_SDK;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Codec
{
	/// <summary>
	/// Holds no state of its own beyond the terminal reference, so all session flags live on the
	/// terminal object and are shared with anything else that uses it.
	/// </summary>
	internal class TerminalController
	{
		/// <summary>
		/// Source of the SDK instance and of the lock, release and session-state members used by
		/// every method below.
		/// </summary>
		private readonly IngenicoLibrary.TerminalLibrary terminal;

		public TerminalController(IngenicoLibrary.TerminalLibrary terminalLibrary)
		{
			this.terminal = terminalLibrary;
		}

		/// <summary>
		/// Reads RbaSdk from the terminal on each access instead of caching it, so every call uses
		/// whatever SDK instance the terminal holds at that moment.
		/// </summary>
		private RBA_API.RBASDK Sdk
		{
			get
			{
				return this.terminal.RbaSdk;
			}
		}

		/// <summary>
		/// Ends the terminal session. ERROR_CANCEL_IN_APP_SELECTION is accepted as success
		/// alongside ERROR_OK. Payment data is cleared and the online flag dropped only after
		/// success, so a failed close leaves both as they were.
		/// </summary>
		public void CloseSession()
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			// The SDK call sits in try/finally so the lock is released even if ProcessMessage
			// throws; the error check comes after the release, so a failure exception is raised
			// with the terminal already unlocked.
			try
			{
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_SESSION_END);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_CANCEL_IN_APP_SELECTION && errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText811() + errorId.ToString());
			}
			this.terminal.ClearPaymentData();
			this.terminal.TerminalIsOnline = false;
		}

		/// <summary>
		/// Starts a session and, on success, clears payment data and marks the terminal online
		/// before the application-specific follow-up step runs.
		/// </summary>
		public void OpenSession()
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				// Language and application id are both set from the same StringTable string.
				this.Sdk.SetParam(PARAMETER_ID.PARAM_LANGUAGE_ID, StringTable.CachedText148());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_APPLICATION_ID, StringTable.CachedText148());
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_SESSION_START);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText812() + errorId.ToString());
			}
			this.terminal.ClearPaymentData();
			this.terminal.TerminalIsOnline = true;
			string terminalApplicationName = this.terminal.TerminalApplicationName;
			// Dispatch on the application name: a match with CachedText84 triggers an on-demand
			// card read, a match with CachedText155 primes the amount, and any other name returns
			// with no follow-up.
			if (!(terminalApplicationName == StringTable.CachedText84()))
			{
				if (!(terminalApplicationName == StringTable.CachedText155()))
				{
					return;
				}
			}
			else
			{
				this.terminal.CardReadOnDemandRequest();
				return;
			}
			this.terminal.PrimeTerminalAmount();
		}

		/// <summary>
		/// Sends date and time to the terminal. The date parameter gets a fixed StringTable string,
		/// while time and timezoneOffset are passed through exactly as given by the caller.
		/// </summary>
		public void SetConfiguration(string time, string timezoneOffset)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_DATE, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_TIME, time);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_TIMEZONE_OFFSET, timezoneOffset);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_SEND_DATE_TIME);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText813() + errorId.ToString());
			}
		}

		/// <summary>
		/// Reads the unit report. Here the error check sits inside the try, so a failed report
		/// still releases the lock through the finally block, and the parameters are read while the
		/// lock is held.
		/// </summary>
		public IngenicoLibrary.Structures.TerminalUnitData GetUnitData()
		{
			IngenicoLibrary.Structures.TerminalUnitData terminalUnitData = new IngenicoLibrary.Structures.TerminalUnitData();
			this.terminal.LockTerminal(true);
			try
			{
				ERROR_ID errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_TERMINAL_REPORT);
				if (errorId != ERROR_ID.ERROR_OK)
				{
					throw new Exception(StringTable.CachedText814() + errorId.ToString());
				}
				terminalUnitData.Manufacturer = this.Sdk.GetParam(PARAMETER_ID.PARAM_MANUFACTURER);
				terminalUnitData.DeviceName = this.Sdk.GetParam(PARAMETER_ID.PARAM_DEVICE_NAME);
				terminalUnitData.VersionApplication = this.Sdk.GetParam(PARAMETER_ID.PARAM_VERSION_APPLICATION);
				terminalUnitData.SerialNumber = this.Sdk.GetParam(PARAMETER_ID.PARAM_SERIAL_NUMBER);
				terminalUnitData.EmvDcKernelType = this.Sdk.GetParam(PARAMETER_ID.PARAM_EMV_DC_KERNEL_TYPE);
				terminalUnitData.ClessVisaPaywaveKernelType = this.Sdk.GetParam(PARAMETER_ID.PARAM_MC_EMV_VISAPAYWAVE_TYPE);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			return terminalUnitData;
		}

		/// <summary>
		/// Re-sends the on-demand application configuration. For the CachedText84 application it
		/// first sends a fixed cashier id through SetConfigValue, which takes and releases the lock
		/// itself before this method locks again.
		/// </summary>
		public void RefreshSession(bool restoreState = true)
		{
			if (this.terminal.TerminalApplicationName == StringTable.CachedText84())
			{
				this.SetConfigValue(StringTable.CachedText97());
			}
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				// Resetting before setting clears any earlier value of the parameter so only the
				// new one is sent.
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_GET_TERMINAL_WITH_ON_DEMAND_REQUEST);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_GET_TERMINAL_WITH_ON_DEMAND_REQUEST, StringTable.CachedText87());
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_CONFIGURE_ON_DEMAND_APPLICATIONS);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText815() + errorId.ToString());
			}
			// With restoreState false, or when no open session has marked the terminal online, the
			// method stops after the configuration message and leaves payment data untouched.
			if (!restoreState || !this.terminal.TerminalIsOnline)
			{
				return;
			}
			// Payment data is cleared whenever state is restored, whatever the application name,
			// before the matching follow-up step, as OpenSession does.
			this.terminal.ClearPaymentData();
			string terminalApplicationName = this.terminal.TerminalApplicationName;
			if (terminalApplicationName == StringTable.CachedText84())
			{
				this.terminal.CardReadOnDemandRequest();
			}
			else if (terminalApplicationName == StringTable.CachedText155())
			{
				this.terminal.PrimeTerminalAmount();
			}
		}

		/// <summary>
		/// Requests a status report. The three status fields are read from the SDK after the lock
		/// has been released.
		/// </summary>
		public IngenicoLibrary.Structures.TerminalStatus GetStatus()
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_STATUS_DISPLAY_REQUEST, StringTable.CachedText689());
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_TERMINAL_STATUS_REPORT);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText816() + errorId.ToString());
			}
			return new IngenicoLibrary.Structures.TerminalStatus
			{
				CurrentDisplayText = this.Sdk.GetParam(PARAMETER_ID.PARAM_STATUS_DISPLAY_TEXT),
				CurrentFormName = this.Sdk.GetParam(PARAMETER_ID.PARAM_STATUS_FORM_NAME),
				StatusIndicator = this.Sdk.GetParam(PARAMETER_ID.PARAM_STATUS_DISPLAY_STATUS)
			};
		}

		/// <summary>
		/// Sends the cashier id; the reset first drops any earlier value held in that parameter.
		/// </summary>
		public void SetConfigValue(string cashierId)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_CASHIER_ID);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_CASHIER_ID, cashierId);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_CASHIER);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText817() + errorId.ToString());
			}
		}

		/// <summary>
		/// A null invoiceNumber is replaced by a fixed StringTable string, so the invoice message
		/// is still sent with a value.
		/// </summary>
		public void SetDefaultValue(string invoiceNumber)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_INVOICE_NUMBER);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_INVOICE_NUMBER, invoiceNumber ?? StringTable.CachedText818());
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_SEND_INVOICE);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText819() + errorId.ToString());
			}
		}

		/// <summary>
		/// Only the user-name parameter is reset first; password and encrypted password are set
		/// directly, so each call replaces their values.
		/// </summary>
		public void SetExtendedConfig(string userName, string password, string encryptedPassword)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_USER_NAME);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_USER_NAME, userName);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_PASSWORD, password);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_ENCRYPTED_PW, encryptedPassword);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_TERMINAL_UPDATE);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText820() + errorId.ToString());
			}
		}

		/// <summary>
		/// Unlike most methods, passes false to LockTerminal and ReleaseTerminal.
		/// RequestingSignature is set to true only after the pending-signature message succeeds.
		/// </summary>
		public void RequestSignature()
		{
			this.terminal.LockTerminal(false);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_SIGNATURE_INVOICE_NUMBER, StringTable.CachedText821());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_COPIES_SIGNATURE, StringTable.CachedText822());
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_LOAD_PENDING_SIGNATURE);
			}
			finally
			{
				this.terminal.ReleaseTerminal(false);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText823() + errorId.ToString());
			}
			this.terminal.RequestingSignature = true;
		}

		/// <summary>
		/// Sends a read-card message whose swipe and swipe-or-manual settings depend on the
		/// terminal's AllowEmvFallback flag. The manual-entry-when-no-ticket value is the same in
		/// both branches.
		/// </summary>
		public void ConfigureEmvFallback()
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_PROCESSING_CODE, StringTable.CachedText824());
				if (this.terminal.AllowEmvFallback)
				{
					this.Sdk.SetParam(PARAMETER_ID.PARAM_ALLOW_SWIPE, StringTable.CachedText825());
					this.Sdk.SetParam(PARAMETER_ID.PARAM_MANUAL_ENTRY_WHEN_NO_TICKET_DATA, StringTable.CachedText87());
					this.Sdk.SetParam(PARAMETER_ID.PARAM_SWIPE_MANUAL_ENTRY_ALLOWED, StringTable.CachedText826());
				}
				else
				{
					this.Sdk.SetParam(PARAMETER_ID.PARAM_ALLOW_SWIPE, StringTable.CachedText827());
					this.Sdk.SetParam(PARAMETER_ID.PARAM_MANUAL_ENTRY_WHEN_NO_TICKET_DATA, StringTable.CachedText87());
					this.Sdk.SetParam(PARAMETER_ID.PARAM_SWIPE_MANUAL_ENTRY_ALLOWED, StringTable.CachedText828());
				}
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_READ_CARD);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId == ERROR_ID.ERROR_OK)
			{
				return;
			}
			throw new Exception(StringTable.CachedText829() + errorId.ToString());
		}

		/// <summary>
		/// Loads a list of tickets. Each ticket adds one entry to each of the three ticket list
		/// parameters, so entry i of type, format and lines together describe ticket i.
		/// </summary>
		public void SetItemList(string responseMessage, List<DisplayRequest> tickets)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_PAYMENT_RESPONSE_MESSAGE, responseMessage);
				// The ticket parameters are reset first so entries left from an earlier list or
				// item are not sent ahead of this one.
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_TICKET_TYPE);
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_TICKET_FORMAT);
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_TICKET_LINES);
				// Text goes into the format list and FormName into the lines list; Kind is mapped
				// to its text through StatusTextResolver. An empty list sends the message with
				// only the response text set.
				foreach (DisplayRequest ticket in tickets)
				{
					this.Sdk.AddParam(PARAMETER_ID.PARAM_TICKET_TYPE, StatusTextResolver.ResolveStatusText(ticket.Kind));
					this.Sdk.AddParam(PARAMETER_ID.PARAM_TICKET_FORMAT, ticket.Text);
					this.Sdk.AddParam(PARAMETER_ID.PARAM_TICKET_LINES, ticket.FormName);
				}
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_LOAD_TICKET);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId == ERROR_ID.ERROR_OK)
			{
				return;
			}
			throw new Exception(StringTable.CachedText830() + errorId.ToString());
		}

		/// <summary>
		/// Builds a two-entry ticket: SetParam replaces any earlier lists with the first entry
		/// (fixed type and format, then the caller's lines), and AddParam appends a second entry
		/// with an empty format and the count as text, e.g. count 3 gives "3".
		/// </summary>
		public void AddSingleItem(string lines, int count)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_PAYMENT_RESPONSE_MESSAGE, StringTable.CachedText831());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_TICKET_TYPE, StringTable.CachedText696());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_TICKET_FORMAT, StringTable.CachedText41());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_TICKET_LINES, lines);
				this.Sdk.AddParam(PARAMETER_ID.PARAM_TICKET_TYPE, StringTable.CachedText832());
				this.Sdk.AddParam(PARAMETER_ID.PARAM_TICKET_FORMAT, string.Empty);
				this.Sdk.AddParam(PARAMETER_ID.PARAM_TICKET_LINES, count.ToString());
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_LOAD_TICKET);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId == ERROR_ID.ERROR_OK)
			{
				return;
			}
			throw new Exception(StringTable.CachedText830() + errorId.ToString());
		}

		/// <summary>
		/// Prints a ticket, optionally inside its own session. With openSession true, the session
		/// is opened first and closed on both the SDK-error path and the normal path before the
		/// action check, so a rejected action is reported with the session already closed.
		/// </summary>
		public void ExecuteOperation(string ticketType, string ticketFormat, bool openSession = false, bool exclusive = true)
		{
			if (openSession)
			{
				this.OpenSession();
			}
			this.terminal.LockTerminal(exclusive);
			ERROR_ID errorId;
			string param;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_CARD_RETRIEVAL, StringTable.CachedText87());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_PRINT_TICKET_TYPE, ticketType);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_PRINT_TICKET_FORMAT, ticketFormat);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_PRINT_TICKET);
				// The action is read inside the lock before the error check, so it is fetched even
				// when the message failed.
				param = this.Sdk.GetParam(PARAMETER_ID.PARAM_PRINT_TICKET_ACTION);
			}
			finally
			{
				this.terminal.ReleaseTerminal(exclusive);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				if (openSession)
				{
					this.CloseSession();
				}
				throw new Exception(StringTable.CachedText833() + errorId.ToString());
			}
			// An empty action is resolved from the request data: blank or whitespace-only data
			// keeps it empty, otherwise it counts as CachedText89.
			if (param == string.Empty)
			{
				if (string.IsNullOrWhiteSpace(this.Sdk.GetParam(PARAMETER_ID.PARAM_PRINT_TICKET_REQUEST_DATA)))
				{
					param = string.Empty;
				}
				else
				{
					param = StringTable.CachedText89();
				}
			}
			if (openSession)
			{
				this.CloseSession();
			}
			// Only CachedText89 and CachedText139 are accepted; any other action, including an
			// empty one, throws with the action text appended.
			if (param != StringTable.CachedText89() && param != StringTable.CachedText139())
			{
				throw new Exception(StringTable.CachedText834() + param);
			}
		}

		/// <summary>
		/// Shows a form and returns its request data. The flow matches ExecuteOperation, but the
		/// empty-action test uses IsNullOrEmpty, so whitespace-only request data counts as present
		/// here.
		/// </summary>
		public string QueryOperation(string formName, bool openSession = false, bool exclusive = true)
		{
			if (openSession)
			{
				this.OpenSession();
			}
			this.terminal.LockTerminal(exclusive);
			ERROR_ID errorId;
			string param;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_FORM_NAME, formName);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_PRINT_FORM);
				param = this.Sdk.GetParam(PARAMETER_ID.PARAM_ACTION);
			}
			finally
			{
				this.terminal.ReleaseTerminal(exclusive);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				if (openSession)
				{
					this.CloseSession();
				}
				throw new Exception(StringTable.CachedText835() + errorId.ToString());
			}
			if (param == string.Empty)
			{
				if (string.IsNullOrEmpty(this.Sdk.GetParam(PARAMETER_ID.PARAM_REQUEST_DATA)))
				{
					param = string.Empty;
				}
				else
				{
					param = StringTable.CachedText89();
				}
			}
			// A rejected action closes an owned session before throwing, because this path returns
			// before the closing call further down.
			if (param != StringTable.CachedText89() && param != StringTable.CachedText139())
			{
				if (openSession)
				{
					this.CloseSession();
				}
				throw new Exception(StringTable.CachedText836() + param);
			}
			string text = string.Empty;
			// For CachedText89 the request data is read again and returned. For CachedText139 the
			// result stays an empty string.
			if (param != StringTable.CachedText139())
			{
				text = this.Sdk.GetParam(PARAMETER_ID.PARAM_REQUEST_DATA);
			}
			if (openSession)
			{
				this.CloseSession();
			}
			return text;
		}

		/// <summary>
		/// Starts an EMV transaction. Each dictionary entry becomes a tag on that message, added
		/// with the flag true and its string value; a null dictionary sends no tags. The failure
		/// prefix CachedText833 is shared with ExecuteOperation.
		/// </summary>
		public void SetTagDictionary(string initialData, Dictionary<int, string> tags)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_DATA_TYPE_ID, StringTable.CachedText45());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_VALIDATION_TYPE, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_APDU_PROTOCOL, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_INITIAL_DATA, initialData);
				if (tags != null)
				{
					foreach (KeyValuePair<int, string> keyValuePair in tags)
					{
						this.Sdk.AddTagParam(MESSAGE_ID.MESSAGE_EMV_PERFORM_TRANSACTION, keyValuePair.Key, true, keyValuePair.Value);
					}
				}
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_EMV_PERFORM_TRANSACTION);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText833() + errorId.ToString());
			}
		}

		/// <summary>
		/// Continues the EMV transaction. The read-all-tags parameter is set to an empty string,
		/// and initial data defaults to empty.
		/// </summary>
		public void SendTagRequest(string initialData = "")
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_CONTINUE_DATA_TYPE_ID, StringTable.CachedText45());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_CONTINUE_VALIDATION_TYPE, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_CONTINUE_APDU_PROTOCOL, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_READ_ALL_TAGS, string.Empty);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_CONTINUE_INITIAL_DATA, initialData);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_EMV_CONTINUE_TRANSACTION);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText837() + errorId.ToString());
			}
		}

		/// <summary>
		/// Sends EMV tag updates: tags are cleared, then tag 138 is added with authorizationCode,
		/// then one tag per entry of tagText, parsed in one of two formats.
		/// </summary>
		public void SetTagsFromText(string authorizationCode, string tagText)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetTagParam();
				this.Sdk.SetParam(PARAMETER_ID.PARAM_UPDATE_TAGS_DATA_TYPE_ID, StringTable.CachedText45());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_UPDATE_TAGS_VALIDATION_TYPE, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_UPDATE_TAGS_APDU_PROTOCOL, StringTable.CachedText46());
				this.Sdk.AddTagParam(MESSAGE_ID.MESSAGE_EMV_UPDATE_TAGS, 138, authorizationCode);
				// When tagText contains the StringTable marker, it is split on ';' (empty pieces
				// dropped) and each piece on '='. For example "1A=0F" gives tag 0x1A = 26 with one
				// byte 0x0F. A piece with no '=' makes array3[1] throw IndexOutOfRangeException,
				// and a non-hex key throws FormatException; the finally block still releases the
				// lock. A null tagText throws at Contains.
				if (tagText.Contains(StringTable.CachedText64()))
				{
					char[] separator = new char[]
					{
						';'
					};
					string[] array = tagText.Split(separator, StringSplitOptions.RemoveEmptyEntries);
					if (array.Length != 0)
					{
						char[] separator2 = new char[]
						{
							'='
						};
						foreach (string text in array)
						{
							string[] array3 = text.Split(separator2);
							int num = Convert.ToInt32(array3[0], 16);
							byte[] data = CodeHelpers.HexToBytes(array3[1]);
							this.Sdk.AddTagParam(MESSAGE_ID.MESSAGE_EMV_UPDATE_TAGS, num, data);
						}
					}
				}
				else
				{
					// Otherwise the entries come from PairListParser, and each key and value is
					// turned into a tag number and bytes in the same hex way as the branch above.
					PairListParser pairListParser = new PairListParser();
					foreach (KeyValuePair<string, string> keyValuePair in pairListParser.ParseEntries(tagText))
					{
						int num2 = Convert.ToInt32(keyValuePair.Key, 16);
						byte[] data2 = CodeHelpers.HexToBytes(keyValuePair.Value);
						this.Sdk.AddTagParam(MESSAGE_ID.MESSAGE_EMV_UPDATE_TAGS, num2, data2);
					}
				}
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_EMV_UPDATE_TAGS);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText838() + errorId.ToString());
			}
		}

		/// <summary>
		/// Clears tag parameters and sends a single update for tag 4100 with a fixed StringTable
		/// value.
		/// </summary>
		public void ClearTag()
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetTagParam();
				this.Sdk.SetParam(PARAMETER_ID.PARAM_UPDATE_TAGS_DATA_TYPE_ID, StringTable.CachedText45());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_UPDATE_TAGS_VALIDATION_TYPE, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_UPDATE_TAGS_APDU_PROTOCOL, StringTable.CachedText46());
				this.Sdk.AddTagParam(MESSAGE_ID.MESSAGE_EMV_UPDATE_TAGS, 4100, StringTable.CachedText46());
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_EMV_UPDATE_TAGS);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText839() + errorId.ToString());
			}
		}

		/// <summary>
		/// Clears only the configure-tags list, then sends tag 132 with applicationId as a string
		/// and tag 40755 with the raw capabilities bytes.
		/// </summary>
		public void SetBinaryTags(string applicationId, byte[] capabilities)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetTagParam(MESSAGE_ID.MESSAGE_EMV_CONFIGURE_TAGS);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_CONFIGURE_TAGS_DATA_TYPE_ID, StringTable.CachedText45());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_CONFIGURE_TAGS_VALIDATION_TYPE, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_CONFIGURE_TAGS_APDU_PROTOCOL, StringTable.CachedText46());
				this.Sdk.AddTagParam(MESSAGE_ID.MESSAGE_EMV_CONFIGURE_TAGS, 132, applicationId);
				this.Sdk.AddTagParam(MESSAGE_ID.MESSAGE_EMV_CONFIGURE_TAGS, 40755, capabilities);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_EMV_CONFIGURE_TAGS);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText840() + errorId.ToString());
			}
		}

		/// <summary>
		/// Sends the transaction result with issuer authentication data. Each tag value in the
		/// dictionary is turned from hex into bytes before it is added.
		/// </summary>
		public void SetTagsWithData(string issuerAuthenticationData, Dictionary<int, string> tags)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetTagParam(MESSAGE_ID.MESSAGE_EMV_TRANSACTION_RESULT);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_RESULT_DATA_TYPE_ID, StringTable.CachedText45());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_RESULT_VALIDATION_TYPE, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_RESULT_APDU_PROTOCOL, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_ISSUER_AUTHENTICATION_DATA, issuerAuthenticationData);
				if (tags != null && tags.Any<KeyValuePair<int, string>>())
				{
					foreach (KeyValuePair<int, string> keyValuePair in tags)
					{
						this.Sdk.AddTagParam(MESSAGE_ID.MESSAGE_EMV_TRANSACTION_RESULT, keyValuePair.Key, true, CodeHelpers.HexToBytes(keyValuePair.Value));
					}
				}
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_EMV_TRANSACTION_RESULT);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText841() + errorId.ToString());
			}
			// The status is read after the lock is released. It is checked only when tags were
			// sent: anything other than CachedText45 or CachedText689 then throws. With a null or
			// empty dictionary, every status is accepted.
			string param = this.Sdk.GetParam(PARAMETER_ID.PARAM_EMV_TRANSACTION_STATUS);
			if (param != StringTable.CachedText45() && param != StringTable.CachedText689() && tags != null && tags.Any<KeyValuePair<int, string>>())
			{
				throw new Exception(StringTable.CachedText842() + param);
			}
		}

		/// <summary>
		/// Sends text-monitor settings; both integers are turned into their decimal text with
		/// ToString.
		/// </summary>
		public void SetRange(int fontSize, int color)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_MONITOR_TEXT_FONT_SIZE, fontSize.ToString());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_MONITOR_TEXT_COLOR, color.ToString());
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_SHOW_TEXT_MONITOR);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText843() + errorId.ToString());
			}
		}

		/// <summary>
		/// Splits keyIndex on '_' into a group index and a key index, e.g. "2_5" gives group "2"
		/// and key "5". Parts after the second are ignored, and a value with no '_' throws
		/// IndexOutOfRangeException inside the try, so the lock is still released.
		/// </summary>
		public void SetIndexedParam(string keyIndex, string key)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				string[] array = keyIndex.Split(new char[]
				{
					'_'
				});
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_GROUP_INDEX, array[0]);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_KEY_INDEX, array[1]);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYROLL_KEY, key);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_KEYROLL);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				// The failure message combines a heading, keyIndex, key and the formatted error id
				// on separate lines.
				throw new Exception(string.Concat(new string[]
				{
					StringTable.CachedText844(),
					Environment.NewLine,
					StringTable.CachedText845(),
					keyIndex,
					StringTable.CachedText846(),
					key,
					Environment.NewLine,
					string.Format(StringTable.CachedText847(), errorId)
				}));
			}
		}

		/// <summary>
		/// Each dictionary entry adds parallel group, key-index and key entries, with the group and
		/// key index taken from the entry's key split on '_' as in SetIndexedParam. After ERROR_OK,
		/// the request result must also equal CachedText89, or the call throws with the result
		/// text.
		/// </summary>
		public void SetIndexedParams(Dictionary<string, string> keys)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_GROUP_INDEX);
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_KEY_INDEX);
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_KEYROLL_KEY);
				foreach (KeyValuePair<string, string> keyValuePair in keys)
				{
					string[] array = keyValuePair.Key.Split(new char[]
					{
						'_'
					});
					this.Sdk.AddParam(PARAMETER_ID.PARAM_KEYPAD_PIN_GROUP_INDEX, array[0]);
					this.Sdk.AddParam(PARAMETER_ID.PARAM_KEYPAD_PIN_KEY_INDEX, array[1]);
					this.Sdk.AddParam(PARAMETER_ID.PARAM_KEYROLL_KEY, keyValuePair.Value);
				}
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_KEYROLL);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText848() + errorId.ToString());
			}
			string param = this.Sdk.GetParam(PARAMETER_ID.PARAM_REQUEST_RESULT);
			if (param != StringTable.CachedText89())
			{
				throw new Exception(StringTable.CachedText849() + param);
			}
		}

		/// <summary>
		/// Same keyroll message as SetIndexedParams but with one explicit group, index and key
		/// triple; the lists are reset first so only this triple is sent.
		/// </summary>
		public void SetIndexedTriple(string groupIndex, string keyIndex, string key)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_GROUP_INDEX);
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_KEY_INDEX);
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_KEYROLL_KEY);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_GROUP_INDEX, groupIndex);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_KEY_INDEX, keyIndex);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYROLL_KEY, key);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_KEYROLL);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText848() + errorId.ToString());
			}
			string param = this.Sdk.GetParam(PARAMETER_ID.PARAM_REQUEST_RESULT);
			if (param != StringTable.CachedText89())
			{
				throw new Exception(StringTable.CachedText849() + param);
			}
		}

		/// <summary>
		/// Each row must hold at least three strings (group, key index, key); any extra elements
		/// are ignored and a shorter row throws IndexOutOfRangeException. The result check matches
		/// SetIndexedParams.
		/// </summary>
		public void SetIndexedRows(List<string[]> rows)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_GROUP_INDEX);
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_KEYPAD_PIN_KEY_INDEX);
				this.Sdk.ResetParam(PARAMETER_ID.PARAM_KEYROLL_KEY);
				foreach (string[] array in rows)
				{
					string text = array[0];
					string text2 = array[1];
					string text3 = array[2];
					this.Sdk.AddParam(PARAMETER_ID.PARAM_KEYPAD_PIN_GROUP_INDEX, text);
					this.Sdk.AddParam(PARAMETER_ID.PARAM_KEYPAD_PIN_KEY_INDEX, text2);
					this.Sdk.AddParam(PARAMETER_ID.PARAM_KEYROLL_KEY, text3);
				}
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_KEYROLL);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText848() + errorId.ToString());
			}
			string param = this.Sdk.GetParam(PARAMETER_ID.PARAM_REQUEST_RESULT);
			if (param != StringTable.CachedText89())
			{
				throw new Exception(StringTable.CachedText849() + param);
			}
		}

		/// <summary>
		/// Checks keyIndex before sending: it must split on '_' into exactly two non-blank parts,
		/// so "1_2" passes while "1_2_3", "1_" and blank input throw ArgumentException. The check
		/// runs inside the try, so the lock is still released.
		/// </summary>
		public string QueryMutableParam(string keyIndex)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				if (string.IsNullOrWhiteSpace(keyIndex))
				{
					throw new ArgumentException(StringTable.CachedText850(), StringTable.CachedText851());
				}
				string[] array = keyIndex.Split(new char[]
				{
					'_'
				});
				if (array.Length != 2 || string.IsNullOrWhiteSpace(array[0]) || string.IsNullOrWhiteSpace(array[1]))
				{
					throw new ArgumentException(StringTable.CachedText852() + keyIndex + StringTable.CachedText853(), StringTable.CachedText851());
				}
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYCHECK_GROUP_INDEX, array[0]);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYCHECK_KEY_INDEX, array[1]);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_KEYCHECK);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(string.Format(StringTable.CachedText854(), keyIndex, errorId));
			}
			// A null hash value from the SDK is turned into an empty string.
			return (this.Sdk.GetMutableParam(PARAMETER_ID.PARAM_KEYCHECK_HASHVALUE) ?? new StringBuilder()).ToString();
		}

		/// <summary>
		/// Same key-check message without any input check; the SDK's StringBuilder is returned as
		/// is, with no null substitution.
		/// </summary>
		public StringBuilder GetMutableBuffer(string groupIndex, string keyIndex)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYCHECK_GROUP_INDEX, groupIndex);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_KEYCHECK_KEY_INDEX, keyIndex);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_KEYCHECK);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText855() + errorId.ToString());
			}
			return this.Sdk.GetMutableParam(PARAMETER_ID.PARAM_KEYCHECK_HASHVALUE);
		}

		/// <summary>
		/// The lock is held across the await and released only after the thread-pool task
		/// completes. The file content parameter gets the path itself and the file name gets its
		/// last part, e.g. "C:\\d\\pkg.bin" gives "pkg.bin". useTestMode picks between two
		/// language-selection strings.
		/// </summary>
		public async Task StartSessionAsync(string filePath, bool useTestMode = false)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_EXTENDED, StringTable.CachedText46());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_PRINTER_ID, StringTable.CachedText731());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_LANGUAGE_SELECTION, useTestMode ? StringTable.CachedText46() : StringTable.CachedText87());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_SHOW_UI, StringTable.CachedText87());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_FILE_CONTENT, filePath);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_FILE_NAME, Path.GetFileName(filePath));
				this.Sdk.SetParam(PARAMETER_ID.PARAM_RES_INDEX, StringTable.CachedText871());
				this.Sdk.SetParam(PARAMETER_ID.PARAM_RES_INDEX, StringTable.CachedText872());
				errorId = await Task.Run<ERROR_ID>(new Func<ERROR_ID>(this.ProcessWalletRequest));
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText873() + errorId.ToString());
			}
		}

		/// <summary>
		/// Sends a custom message made of a StringTable prefix plus message, running the SDK call
		/// on a thread-pool thread while the lock is held. No failure path here throws: an SDK
		/// error, a CachedText89 status or any other status is logged and returns false.
		/// </summary>
		public async Task<bool> VerifyAsync(string message)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				errorId = await Task.Run<ERROR_ID>(() => this.Sdk.SendCustomMessage(StringTable.CachedText867() + message, true));
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				Log.WriteErrorLog(string.Concat(new string[]
				{
					StringTable.CachedText868(),
					Environment.NewLine,
					StringTable.CachedText845(),
					message,
					Environment.NewLine,
					string.Format(StringTable.CachedText847(), errorId)
				}));
				return false;
			}
			string param = this.Sdk.GetParam(PARAMETER_ID.PARAM_TRANSACTION_STATUS);
			// Only the status CachedText46 counts as success. CachedText89 is logged as a warning,
			// and every other status as an error, with the status mapped through KeyTextResolver.
			if (param == StringTable.CachedText46())
			{
				return true;
			}
			if (param == StringTable.CachedText89())
			{
				Log.WriteWarningLog(string.Concat(new string[]
				{
					StringTable.CachedText869(),
					message,
					Environment.NewLine,
					StringTable.CachedText870(),
					KeyTextResolver.ResolveKeyText(param)
				}));
				return false;
			}
			Log.WriteErrorLog(string.Concat(new string[]
			{
				StringTable.CachedText868(),
				Environment.NewLine,
				StringTable.CachedText845(),
				message,
				Environment.NewLine,
				StringTable.CachedText870(),
				KeyTextResolver.ResolveKeyText(param)
			}));
			return false;
		}

		/// <summary>
		/// Sends a telemetry report for the given network, prefixed with a StringTable string. It
		/// throws on SDK error and returns true only when the telemetry result equals CachedText46.
		/// </summary>
		public bool CheckEnabled(string network)
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_USE_EXTENDED_WIFI_INFORMATION, StringTable.CachedText856() + network);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_IPTELEMETRY_REPORT);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(string.Concat(new string[]
				{
					StringTable.CachedText857(),
					Environment.NewLine,
					StringTable.CachedText845(),
					network,
					Environment.NewLine,
					string.Format(StringTable.CachedText847(), errorId)
				}));
			}
			return this.Sdk.GetParam(PARAMETER_ID.PARAM_TELEMETRY_RESULT) == StringTable.CachedText46();
		}

		/// <summary>
		/// Checked before locking: a ticket with Kind 0 and FormName longer than 500 characters is
		/// rejected, while exactly 500 passes. With Kind 0, a null FormName throws
		/// NullReferenceException.
		/// </summary>
		public void SendItem(DisplayRequest ticket)
		{
			if (ticket.Kind == 0 && ticket.FormName.Length > 500)
			{
				throw new Exception(StringTable.CachedText858());
			}
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_TYPE, StatusTextResolver.ResolveStatusText(ticket.Kind));
				this.Sdk.SetParam(PARAMETER_ID.PARAM_FORMAT, ticket.Text);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_LINES, ticket.FormName);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_PROCESS_TICKET_URL);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId == ERROR_ID.ERROR_OK)
			{
				return;
			}
			throw new Exception(StringTable.CachedText859() + errorId.ToString());
		}

		/// <summary>
		/// Sends several tickets in one message. The sequence is enumerated once into a list, and
		/// the same length rule as SendItem applies to every ticket before any lock is taken.
		/// </summary>
		public void SendItems(IEnumerable<DisplayRequest> tickets)
		{
			List<DisplayRequest> list = tickets.ToList<DisplayRequest>();
			if (list.Any((DisplayRequest ticket) => ticket.Kind == 0 && ticket.FormName.Length > 500))
			{
				throw new Exception(StringTable.CachedText858());
			}
			ERROR_ID errorId;
			// An empty sequence makes First throw InvalidOperationException. The first ticket
			// fills the type and format parameters, and it is removed so the aggregate below
			// covers only the rest.
			DisplayRequest ticket2 = list.First<DisplayRequest>();
			list.Remove(ticket2);
			string text = list.Aggregate(string.Empty, (string current, DisplayRequest intermediate) => current + string.Format(StringTable.CachedText866(), new object[]
			{
				'\u001c',
				StatusTextResolver.ResolveStatusText(intermediate.Kind),
				intermediate.Text,
				intermediate.FormName
			}));
			this.terminal.LockTerminal(true);
			try
			{
				this.Sdk.SetParam(PARAMETER_ID.PARAM_TYPE, StatusTextResolver.ResolveStatusText(ticket2.Kind));
				this.Sdk.SetParam(PARAMETER_ID.PARAM_FORMAT, ticket2.Text);
				this.Sdk.SetParam(PARAMETER_ID.PARAM_LINES, ticket2.FormName + text);
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_PROCESS_TICKET_URL);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId == ERROR_ID.ERROR_OK)
			{
				return;
			}
			throw new Exception(StringTable.CachedText859() + errorId.ToString());
		}

		/// <summary>
		/// Sends the card-validation message with no parameters set here, throwing on any result
		/// other than ERROR_OK.
		/// </summary>
		public void CancelOperation()
		{
			this.terminal.LockTerminal(true);
			ERROR_ID errorId;
			try
			{
				errorId = this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_CARD_VALIDATION);
			}
			finally
			{
				this.terminal.ReleaseTerminal(true);
			}
			if (errorId != ERROR_ID.ERROR_OK)
			{
				throw new Exception(StringTable.CachedText860() + errorId.ToString());
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread through Task.Run in StartSessionAsync, after that method
		/// has set the parameters and taken the lock.
		/// </summary>
		private ERROR_ID ProcessWalletRequest()
		{
			return this.Sdk.ProcessMessage(MESSAGE_ID.MESSAGE_VISA_ACTIVATE_WALLET_REQUEST);
		}
	}
}
