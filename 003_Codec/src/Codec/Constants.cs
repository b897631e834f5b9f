/*
 * Declares only constants and one enum, with no methods or state, in two namespaces. The first
 * namespace keeps internal identifiers: screen ids, message file names, interface and mode
 * strings, and response codes. The second exposes public strings: form element ids and values,
 * display prompts, tag identifiers, soft-reset codes, card-read result codes and connection status
 * words. Every member is a const, so its value is copied into calling code when that code is
 * compiled. Changing a value here therefore needs those callers to be rebuilt before they see it.
 */
namespace Codec
{
    /// <summary>
    /// The values are set explicitly to 0, 1 and 2. An int cast to this enum, or a stored number
    /// read back as one, keeps its meaning only while these numbers stay unchanged.
    /// </summary>
    enum ResultKind
    {
        Standby = 0,
        Running = 1,
        Stopped = 2
    }

    /// <summary>
    /// The two ids share the same first group and differ only in the last group of digits.
    /// </summary>
    static class ScreenIds
    {
        internal const string MainScreenId = "0014_0017";
        internal const string SecondScreenId = "0014_0018";
    }

    static class MessageFiles
    {
        /// <summary>
        /// These two file names differ only by the THICK part and share the same extension.
        /// </summary>
        internal const string ThickMessageKey = "MSGTHICK.K3Z";
        internal const string MessageKey = "MSG.K3Z";
    }

    /// <summary>
    /// The class has no access modifier, so it is internal, and its public const can be reached
    /// only inside this assembly.
    /// </summary>
    static class LibraryInfo
    {
        public const string LibraryName = "Contoso Ingenico Library";
    }

    static class InterfaceTypes
    {
        /// <summary>
        /// Both values are lower case, so an exact or ordinal comparison will not match an
        /// upper-case spelling.
        /// </summary>
        internal const string EmvType = "emv";
        internal const string MsrType = "msr";
    }
    static class TerminalModes
    {
        /// <summary>
        /// Unlike the interface types above, these mode words are upper case.
        /// </summary>
        public const string OfflineMode = "OFFLINE";
        public const string BootMode = "BOOT";
    }

    /// <summary>
    /// Each name only repeats its own digits and adds no meaning. The values are six-character,
    /// zero-padded strings, not numbers, and must be compared as text.
    /// </summary>
    static class ResponseCodes
    {
        internal const string ResponseCode000255 = "000255";
        internal const string ResponseCode000303 = "000303";
        internal const string ResponseCode000257 = "000257";
        internal const string ResponseCode000398 = "000398";
        internal const string ResponseCode000399 = "000399";
        internal const string ResponseCode000400 = "000400";
        internal const string ResponseCode000401 = "000401";
        internal const string ResponseCode000402 = "000402";
        internal const string ResponseCode000403 = "000403";
        internal const string ResponseCode000406 = "000406";
        internal const string ResponseCode000407 = "000407";
        internal const string ResponseCode000411 = "000411";
        internal const string ResponseCode000413 = "000413";
        internal const string ResponseCode000251 = "000251";
        internal const string ResponseCode000394 = "000394";
        internal const string ResponseCode000810 = "000810";
        internal const string ResponseCode000606 = "000606";
    }
}

namespace IngenicoLibrary.Constants
{
    public static class ApplicationNames
    {
        public const string Upp = "Unified Payment Platform";

        public const string Rba = "Retail Base";
    }

    /// <summary>
    /// These ids name form elements. FormElementValues holds the text and the show or hide flags
    /// that pair with them.
    /// </summary>
    public static class FormElementIds
    {
        public const string Line1 = "PROMPTLINE1";
        public const string AmountLabel = "AMT_LBL";
        public const string AmountValue = "AMT_VAL";
        public const string RemoveCardLabel = "RMV_CARD_LBL";
        public const string RemoveCardImage = "RMV_CARD_IMG";
        public const string LoadingImage = "LOAD_IMG";
        public const string NoRemoveCardPanel = "NO_RMV_PNL";
        public const string NoRemoveCardLabel = "NO_RMV_LBL";
        public const string CardApplicationLabel = "APP_LBL";
        public const string AuthorizingLabel = "AUTH_LBL";
    }

    public static class FormElementValues
    {
        /// <summary>
        /// This is a single space, not an empty string, so a field set with it still gets a
        /// one-character value.
        /// </summary>
        public const string Empty = " ";
        public const string AmountLabel = "TOTAL DUE";
        /// <summary>
        /// Single-letter visibility flags, kept in the same class as the display text values.
        /// </summary>
        public const string Show = "S";
        public const string Hide = "H";
        public const string NoRemoveCard = "DO NOT REMOVE CARD";
        public const string RemoveCard = "REMOVE CARD";
        public const string Approved = "APPROVED";
        public const string Declined = "DECLINED";
        public const string Authorizing = "AUTHORIZING";
        public const string Processing = "PROCESSING";
    }

    /// <summary>
    /// Tag identifiers are upper-case hex strings of two or four characters. Lookups must use this
    /// exact form, not a number or a lower-case spelling.
    /// </summary>
    public static class EmvTags
    {
        public const string Aid = "4F";
        public const string ApplicationPreferredName = "9F12";
        public const string ApplicationLabel = "50";
        public const string PrimaryAccountNumber = "5A";
        public const string ExpiryDate = "5F24";
        public const string CardholderName = "5F20";
        public const string CardholderNameExtended = "9F0B";
        public const string ClessOnlinePinCvmFlag = "101B";
        public const string DedicatedFileName = "84";
    }

    public static class DisplayMessages
    {
        public const string Wait = "PLEASE WAIT";
        public const string BadRead = "BAD READ";
        public const string ClessBrandLimitExceeded = "CONTACTLESS BRAND TRANSACTION LIMIT EXCEEDED";
        public const string ClessMaxLimitExceeded = "MAXIMUM CONTACTLESS TRANSACTION LIMIT EXCEEDED";
        public const string ApplicationNotSupported = "APPLICATION NOT SUPPORTED";
        public const string AuthFailed = "AUTHORIZATION FAILED. CARD DECLINED.";
        public const string InsertOrTapChipCard = "INSERT OR TAP CHIP CARD";
        public const string BadSwipe = "BAD SWIPE. PLEASE TRY AGAIN.";
        /// <summary>
        /// The count of three appears only in the display text. Nothing in this file enforces it.
        /// </summary>
        public const string EmvReadFail = "EXCEEDED 3 ATTEMPTS. PLEASE TRY TAP OR SWIPE";
        public const string UpdatingTerminal = "UPDATING TERMINAL . . . PLEASE WAIT";
        public const string TransactionCancelled = "TRANSACTION CANCELLED";
    }

    // https://docs.ingenico.com/ingenico-rba-ctls-module-integration-guide/ingenico-rba-ctls-3.3.1-module-integration-guide/rba-interface-details/17-command-m15#m15-soft-reset
    public static class M15SoftResetTypes
    {
        /// <summary>
        /// The codes are digit strings, and they are not consecutive: 6, 8 and 9.
        /// </summary>
        public const string StopAction = "6";
        public const string ClearLineItemDisplay = "8";
        public const string CancelTransaction = "9";
    }

    // https://docs.ingenico.com/ingenico-rba-ctls-module-integration-guide/ingenico-rba-ctls-3.3.1-module-integration-guide/rba-interface-details/10-command-p23#p23-resources
    public static class P23ResCardSources
    {
        /// <summary>
        /// Q and q name different sources, contact and contactless quick chip, so matching must be
        /// case-sensitive.
        /// </summary>
        public const string ContactlessReader = "C";
        public const string EmvContactless = "E";
        public const string ManualEntry = "H";
        public const string Msr = "M";
        public const string ContactOptimizedQuickChip = "Q";
        public const string ContactlessOptimizedQuickChip = "q";
        public const string SmartCardReadyForEmvProcessing = "S";
        public const string WicCard = "W";
        public const string CouponOrKeyCard = "c";
        public const string UnknownOrInvalidCardType = "?";
    }

    // https://docs.ingenico.com/ingenico-rba-ctls-module-integration-guide/ingenico-rba-ctls-3.3.1-module-integration-guide/rba-interface-details/10-command-p23#P23-exit-type
    public static class P23ResExitTypes
    {
        /// <summary>
        /// Each exit type is one character, either a digit or an upper-case letter. A result is
        /// matched by comparing that character as a string.
        /// </summary>
        public const string GoodRead = "0";
        public const string BadRead = "1";
        public const string Canceled = "2";
        public const string ButtonPressed = "3";
        public const string ContactlessBrandTransactionLimitExceeded = "4";
        public const string MaximumContactlessTransactionLimitExceeded = "5";
        public const string InvalidPrompt = "6";
        public const string EncryptionFailed = "7";
        public const string BadKeyCard = "8";
        public const string Invalid23XRequestFormat = "9";
        public const string ApplicationBlocked = "B";
        public const string InvalidFormNumberOrName = "F";
        public const string InterfaceForPaymentRequestedToBeSwitched = "I";
        public const string NoAidMatch = "N";
        public const string AtLeastOneSpecifiedReaderIsDisabled = "R";
        public const string CardBlocked = "X";
    }

    public static class ConfigValues
    {
        /// <summary>
        /// The amount is held as a digit string with no decimal separator.
        /// </summary>
        public const string PrimeAmount = "1200";
    }

    public static class ConnectionStatus
    {
        public const string Disconnected = "disconnected";
        public const string Connected = "connected";
        /// <summary>
        /// This value alone uses mixed case, so it must be compared with its exact spelling.
        /// </summary>
        public const string ConnectedNotReady = "connectedNotReady";
        public const string Timeout = "timeout";
        public const string Unknown = "unknown";
    }
}
