/*
 * Defines the JSON message shapes the agent exchanges for card transactions. Each one is a plain
 * property bag derived from JsonMessage, with Newtonsoft.Json attributes naming its wire keys.
 * Request types such as AuthRequest, TransactionRequest and ConfigUpdateRequest pair a constant
 * command value with card, device, amount and merchant fields. The reply-side types
 * ConfigResponse, DeclinedTransactionMessage and ConfigSnapshot nest a CardInformation block under
 * processingData and a ConfigDetails block under transactionResponseData, while ConfigRequest
 * holds the same result fields flat. Every getter and setter passes its backing field straight
 * through, so the attribute key names and the field defaults are the only behaviour these types
 * have.
 */
using System;
using System.Linq;
using Common.JsonMessage;
using Newtonsoft.Json;

namespace Agent
{
    /// <summary>
    /// Static container that only groups the message types and declares no members of its own, so
    /// code elsewhere names each message as GatewayMessages.AuthRequest and so on; the internal
    /// modifier keeps every nested type inside this assembly.
    /// </summary>
    static class GatewayMessages
    {
        #region PP7.3 Generic Messages
        /// <summary>
        /// Flat request that puts cardholder, card-read, device and merchant data into one object
        /// under the authRequested command. String members start as string.Empty, so a message
        /// built in code with some fields unset serializes those fields as empty strings rather
        /// than nulls. The two object members, CustomFields and VaultInfo, start null instead.
        /// </summary>
        [JsonObject]
        internal class AuthRequest : JsonMessage
        {
            /// <summary>
            /// Putting [JsonProperty] on a const ties this fixed value to the "command" key.
            /// Because it is a compile-time constant, no instance can change it, and it is the same
            /// for every AuthRequest.
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string AuthRequestCommand = "authRequested";
            /// <summary>
            /// A string default of empty only holds until something assigns the property; a JSON
            /// null arriving for the key, or a caller assigning null, can still leave it null, so
            /// readers should not assume non-null.
            /// </summary>
            private string cardFirstName = string.Empty;
            /// <summary>
            /// Cardholder First Name
            /// </summary>
            [JsonProperty(PropertyName = "cardFirstName")]
            public string CardFirstName
            {
                get { return cardFirstName; }
                set { cardFirstName = value; }
            }
            private string cardLastName = string.Empty;
            /// <summary>
            /// Cardholder Last Name
            /// </summary>
            [JsonProperty(PropertyName = "cardLastName")]
            public string CardLastName
            {
                get { return cardLastName; }
                set { cardLastName = value; }
            }
            /// <summary>
            /// Typed as object, so whatever structure is assigned, such as a dictionary or a nested
            /// object, is written as nested JSON under customFields. ConfigRequest and
            /// ConfigDetails declare the same key as a string, so there the value has to travel as
            /// one JSON string instead.
            /// </summary>
            private object customFields;
            /// <summary>
            /// Custom fields
            /// </summary>
            [JsonProperty(PropertyName = "customFields")]
            public object CustomFields
            {
                get { return customFields; }
                set { customFields = value; }
            }
            /// <summary>
            /// Also object-typed and null until set. Its shape is left entirely to the caller, and
            /// nothing in this class checks what is assigned.
            /// </summary>
            private object vaultInfo;
            /// <summary>
            /// Determines how the device should apply transaction to a vault.
            /// </summary>
            [JsonProperty(PropertyName = "vaultInfo")]
            public object VaultInfo
            {
                get { return vaultInfo; }
                set { vaultInfo = value; }
            }
            /// <summary>
            /// Carried as free text; no member here maps it to a fixed set of values, so any
            /// spelling the caller uses is sent unchanged.
            /// </summary>
            private string cardReadType = string.Empty;
            /// <summary>
            /// Card Read Type
            /// </summary>
            [JsonProperty(PropertyName = "cardReadType")]
            public string CardReadType
            {
                get { return cardReadType; }
                set { cardReadType = value; }
            }
            private string transactionType = string.Empty;
            /// <summary>
            /// Transaction Type
            /// </summary>
            [JsonProperty(PropertyName = "transactionType")]
            public string TransactionType
            {
                get { return transactionType; }
                set { transactionType = value; }
            }
            /// <summary>
            /// Amount is kept as text, not a number. Whatever the caller assigns, for example
            /// "12.50", is written verbatim, and nothing here parses, rounds or range-checks it.
            /// </summary>
            private string amount = string.Empty;
            /// <summary>
            /// The Transaction Amount
            /// </summary>
            [JsonProperty(PropertyName = "amount")]
            public string Amount
            {
                get { return amount; }
                set { amount = value; }
            }
            /// <summary>
            /// Track data is stored exactly as given; this class does no trimming, masking or
            /// length check before it is serialized.
            /// </summary>
            private string track1 = string.Empty;
            /// <summary>
            /// Track 1 contents
            /// </summary>
            [JsonProperty(PropertyName = "track1")]
            public string Track1
            {
                get { return track1; }
                set { track1 = value; }
            }
            private string msrKsn = string.Empty;
            /// <summary>
            /// MSR Key Serial Number
            /// </summary>
            [JsonProperty(PropertyName = "msrKsn")]
            public string MsrKsn
            {
                get { return msrKsn; }
                set { msrKsn = value; }
            }
            /// <summary>
            /// A single string rather than a list, so any separation between tags is whatever
            /// format the producer used; this class never splits or joins it.
            /// </summary>
            private string emvTags = string.Empty;
            /// <summary>
            /// Contains the requested EMV tag list.
            /// </summary>
            [JsonProperty(PropertyName = "emvTags")]
            public string EmvTags
            {
                get { return emvTags; }
                set { emvTags = value; }
            }
            /// <summary>
            /// AuthRequest keeps separate MSR and EMV entry modes, while the reply types carry a
            /// single entryMode key; no member here derives one form from the other.
            /// </summary>
            private string msrEntryMode = string.Empty;
            /// <summary>
            /// The MSR Entry Mode
            /// </summary>
            [JsonProperty(PropertyName = "msrEntryMode")]
            public string MsrEntryMode
            {
                get { return msrEntryMode; }
                set { msrEntryMode = value; }
            }
            private string emvEntryMode = string.Empty;
            /// <summary>
            /// The EMV Entry Mode
            /// </summary>
            [JsonProperty(PropertyName = "emvEntryMode")]
            public string EmvEntryMode
            {
                get { return emvEntryMode; }
                set { emvEntryMode = value; }
            }
            private string expirationDate = string.Empty;
            /// <summary>
            /// Card Expiration Date
            /// </summary>
            [JsonProperty(PropertyName = "expirationDate")]
            public string ExpirationDate
            {
                get { return expirationDate; }
                set { expirationDate = value; }
            }
            /// <summary>
            /// Defaults to false, so partial authorization is only requested when a caller sets it.
            /// Because a bool cannot be empty, an unset flag and an explicit false serialize
            /// identically.
            /// </summary>
            private bool allowPartialAuth;
            /// <summary>
            /// Allow Partial Authorization
            /// </summary>
            [JsonProperty(PropertyName = "allowPartialAuth")]
            public bool AllowPartialAuth
            {
                get { return allowPartialAuth; }
                set { allowPartialAuth = value; }
            }
            /// <summary>
            /// The device make, model, firmware, serial and kernel version members are independent
            /// strings with no fallback beyond empty; a device that reports nothing produces empty
            /// keys rather than missing ones.
            /// </summary>
            private string deviceMake = string.Empty;
            /// <summary>
            /// Device Make
            /// </summary>
            [JsonProperty(PropertyName = "deviceMake")]
            public string DeviceMake
            {
                get { return deviceMake; }
                set { deviceMake = value; }
            }
            private string deviceModel = string.Empty;
            /// <summary>
            /// Device Model
            /// </summary>
            [JsonProperty(PropertyName = "deviceModel")]
            public string DeviceModel
            {
                get { return deviceModel; }
                set { deviceModel = value; }
            }
            private string deviceFirmware = string.Empty;
            /// <summary>
            /// Device Firmware
            /// </summary>
            [JsonProperty(PropertyName = "deviceFirmware")]
            public string DeviceFirmware
            {
                get { return deviceFirmware; }
                set { deviceFirmware = value; }
            }
            private string deviceSerial = string.Empty;
            /// <summary>
            /// Device Serial Number
            /// </summary>
            [JsonProperty(PropertyName = "deviceSerial")]
            public string DeviceSerial
            {
                get { return deviceSerial; }
                set { deviceSerial = value; }
            }
            private string kernelVersion = string.Empty;
            /// <summary>
            /// Kernel Version
            /// </summary>
            [JsonProperty(PropertyName = "kernelVersion")]
            public string KernelVersion
            {
                get { return kernelVersion; }
                set { kernelVersion = value; }
            }
            /// <summary>
            /// Also false by default, so the fallback case has to be flagged explicitly by whoever
            /// builds the message.
            /// </summary>
            private bool isEmvFallback;
            /// <summary>
            /// EMV Fallback
            /// </summary>
            [JsonProperty(PropertyName = "isEmvFallback")]
            public bool IsEmvFallback
            {
                get { return isEmvFallback; }
                set { isEmvFallback = value; }
            }
            /// <summary>
            /// The wire key is "appHostMachineID" with an upper-case ID, unlike the property's
            /// casing. A receiver sees exactly this spelling, and renaming the property would leave
            /// the key unchanged, since the attribute decides it.
            /// </summary>
            private string appHostMachineId = string.Empty;
            /// <summary>
            /// Application Host Machine Id
            /// </summary>
            [JsonProperty(PropertyName = "appHostMachineID")]
            public string AppHostMachineId
            {
                get { return appHostMachineId; }
                set { appHostMachineId = value; }
            }
            private string merchantAccountCode = string.Empty;
            /// <summary>
            /// Merchant account code
            /// </summary>
            [JsonProperty(PropertyName = "merchantAccountCode")]
            public string MerchantAccountCode
            {
                get { return merchantAccountCode; }
                set { merchantAccountCode = value; }
            }
            private string msrTags = string.Empty;
            /// <summary>
            /// MSR Tags
            /// </summary>
            [JsonProperty(PropertyName = "msrTags")]
            public string MsrTags
            {
                get { return msrTags; }
                set { msrTags = value; }
            }
            /// <summary>
            /// Unlike every other key in this class, "VoidReasonCode" begins with an upper-case
            /// letter. The JSON name comes from the attribute, so changing that string changes what
            /// the receiver gets, even though the property name stays the same.
            /// </summary>
            private string voidReasonCode = string.Empty;
            /// <summary>
            /// Void Reason Codes
            /// </summary>
            [JsonProperty(PropertyName = "VoidReasonCode")]
            public string VoidReasonCode
            {
                get { return voidReasonCode; }
                set { voidReasonCode = value; }
            }
        }

        /// <summary>
        /// Flat result message whose members match ConfigDetails key for key, plus cardReadType and
        /// a command constant, all at the top level rather than nested. Most members are strings
        /// defaulting to empty; ResponseCode and GatewayResult are long values that start at 0.
        /// </summary>
        [JsonObject]
        internal class ConfigRequest : JsonMessage
        {
            /// <summary>
            /// Holds "authResponse", the same value ConfigResponse declares, so the command key
            /// alone does not tell these two shapes apart. A reader has to rely on the other keys,
            /// for instance whether transactionResponseData is present.
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string AuthResponseCommand = "authResponse";

            /// <summary>
            /// cardReadType is the one data key here that ConfigDetails lacks; it sits beside the
            /// result fields instead of in a separate block.
            /// </summary>
            private string cardReadType = string.Empty;
            [JsonProperty(PropertyName = "cardReadType")]
            public string CardReadType
            {
                get { return cardReadType; }
                set { cardReadType = value; }
            }
            /// <summary>
            /// A long defaults to 0, so a reply without a responseCode key deserializes as 0 and
            /// cannot be told apart from one that really sent 0.
            /// </summary>
            private long responseCode;
            [JsonProperty(PropertyName = "responseCode")]
            public long ResponseCode
            {
                get { return responseCode; }
                set { responseCode = value; }
            }
            private string responseDescription = string.Empty;
            /// <summary>
            /// Description of response code from gateway.
            /// </summary>
            [JsonProperty(PropertyName = "responseDescription")]
            public string ResponseDescription
            {
                get { return responseDescription; }
                set { responseDescription = value; }
            }
            /// <summary>
            /// Stays an empty string when no code is supplied, so an empty value and an absent key
            /// look the same to readers of this object.
            /// </summary>
            private string authorizationCode = string.Empty;
            [JsonProperty(PropertyName = "authorizationCode")]
            public string AuthorizationCode
            {
                get { return authorizationCode; }
                set { authorizationCode = value; }
            }
            /// <summary>
            /// Same 0 default as ResponseCode: a missing gatewayResult key and a sent 0 are
            /// indistinguishable after deserialization.
            /// </summary>
            private long gatewayResult;
            [JsonProperty(PropertyName = "gatewayResult")]
            public long GatewayResult
            {
                get { return gatewayResult; }
                set { gatewayResult = value; }
            }
            /// <summary>
            /// Authorized, original and remaining amounts are three independent strings, and
            /// nothing here keeps them consistent. A partial approval such as "10.00" authorized of
            /// "25.00" original with "15.00" remaining is only as coherent as the sender made it.
            /// </summary>
            private string authorizedAmount = string.Empty;
            [JsonProperty(PropertyName = "authorizedAmount")]
            public string AuthorizedAmount
            {
                get { return authorizedAmount; }
                set { authorizedAmount = value; }
            }
            private string originalAmount = string.Empty;
            [JsonProperty(PropertyName = "originalAmount")]
            public string OriginalAmount
            {
                get { return originalAmount; }
                set { originalAmount = value; }
            }
            private string remainingAmount = string.Empty;
            [JsonProperty(PropertyName = "remainingAmount")]
            public string RemainingAmount
            {
                get { return remainingAmount; }
                set { remainingAmount = value; }
            }
            private string gatewayMessage = string.Empty;
            [JsonProperty(PropertyName = "gatewayMessage")]
            public string GatewayMessage
            {
                get { return gatewayMessage; }
                set { gatewayMessage = value; }
            }
            private string internalMessage = string.Empty;
            [JsonProperty(PropertyName = "internalMessage")]
            public string InternalMessage
            {
                get { return internalMessage; }
                set { internalMessage = value; }
            }
            /// <summary>
            /// Kept as a string and never converted to a date type here, so its format is exactly
            /// what the sender supplied.
            /// </summary>
            private string transactionDate = string.Empty;
            [JsonProperty(PropertyName = "transactionDate")]
            public string TransactionDate
            {
                get { return transactionDate; }
                set { transactionDate = value; }
            }
            private string receiptTagData = string.Empty;
            [JsonProperty(PropertyName = "receiptTagData")]
            public string ReceiptTagData
            {
                get { return receiptTagData; }
                set { receiptTagData = value; }
            }
            /// <summary>
            /// The network merchant and terminal ids are plain strings with no format check, passed
            /// through as received.
            /// </summary>
            private string networkMerchantId = string.Empty;
            [JsonProperty(PropertyName = "networkMerchantId")]
            public string NetworkMerchantId
            {
                get { return networkMerchantId; }
                set { networkMerchantId = value; }
            }
            private string networkTerminalId = string.Empty;
            [JsonProperty(PropertyName = "networkTerminalId")]
            public string NetworkTerminalId
            {
                get { return networkTerminalId; }
                set { networkTerminalId = value; }
            }
            private string transactionCode = string.Empty;
            [JsonProperty(PropertyName = "transactionCode")]
            public string TransactionCode
            {
                get { return transactionCode; }
                set { transactionCode = value; }
            }
            /// <summary>
            /// Starts as string.Empty here, while the matching member in ConfigDetails gets its
            /// default from a method call instead.
            /// </summary>
            private string isoCurrencyCode = string.Empty;
            [JsonProperty(PropertyName = "isoCurrencyCode")]
            public string IsoCurrencyCode
            {
                get { return isoCurrencyCode; }
                set { isoCurrencyCode = value; }
            }
            private string cardClass = string.Empty;
            [JsonProperty(PropertyName = "cardClass")]
            public string CardClass
            {
                get { return cardClass; }
                set { cardClass = value; }
            }
            /// <summary>
            /// Declared as string in this class, whereas the requests use object. A nested JSON
            /// object arriving under customFields cannot be read into a string member, so for this
            /// type the value has to be sent as a JSON string.
            /// </summary>
            private string customFields = string.Empty;
            [JsonProperty(PropertyName = "customFields")]
            public string CustomFields
            {
                get { return customFields; }
                set { customFields = value; }
            }
            /// <summary>
            /// Also a string, so any structured vault result has to be carried as text; this class
            /// does not parse it.
            /// </summary>
            private string vaultResponse = string.Empty;
            [JsonProperty(PropertyName = "vaultResponse")]
            public string VaultResponse
            {
                get { return vaultResponse; }
                set { vaultResponse = value; }
            }
        }

        /// <summary>
        /// Reply that nests its detail. Card data sits under processingData as a CardInformation
        /// and the result sits under transactionResponseData as a ConfigDetails, with entry mode,
        /// device reference and a vault signature flag at the top level. DeclinedTransactionMessage
        /// and ConfigSnapshot share the same four core keys, so these nested types serve all three.
        /// </summary>
        [JsonObject]
        internal class ConfigResponse : JsonMessage
        {
            /// <summary>
            /// Shares "authResponse" with ConfigRequest; see the note there about telling the two
            /// shapes apart.
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string ProcessedAuthResponseCommand = "authResponse";

            private string cardReadType = string.Empty;
            [JsonProperty(PropertyName = "cardReadType")]
            public string CardReadType
            {
                get { return cardReadType; }
                set { cardReadType = value; }
            }
            /// <summary>
            /// A single entryMode key, unlike the separate MSR and EMV entry modes in AuthRequest.
            /// </summary>
            private string entryMode = string.Empty;
            [JsonProperty(PropertyName = "entryMode")]
            public string EntryMode
            {
                get { return entryMode; }
                set { entryMode = value; }
            }
            private string deviceReferenceId = string.Empty;
            [JsonProperty(PropertyName = "deviceReferenceId")]
            public string DeviceReferenceId
            {
                get { return deviceReferenceId; }
                set { deviceReferenceId = value; }
            }
            /// <summary>
            /// Created eagerly, so a caller can set ProcessingData.CardNumber and similar on a new
            /// message without a null check. The setter still accepts null, and after that the
            /// guarantee no longer holds.
            /// </summary>
            private CardInformation processingData = new CardInformation();
            [JsonProperty(PropertyName = "processingData")]
            public CardInformation ProcessingData
            {
                get { return processingData; }
                set { processingData = value; }
            }
            /// <summary>
            /// False unless set; only a caller that assigns it marks the signature as needed for
            /// the vault alone.
            /// </summary>
            private bool signatureOnlyForVault;
            [JsonProperty(PropertyName = "signatureOnlyForVault")]
            public bool SignatureOnlyForVault
            {
                get { return signatureOnlyForVault; }
                set { signatureOnlyForVault = value; }
            }
            /// <summary>
            /// Also created eagerly. Building a ConfigResponse therefore runs every ConfigDetails
            /// field initializer, including the method call that supplies the isoCurrencyCode
            /// default.
            /// </summary>
            private ConfigDetails transactionResponseData = new ConfigDetails();
            [JsonProperty(PropertyName = "transactionResponseData")]
            public ConfigDetails TransactionResponseData
            {
                get { return transactionResponseData; }
                set { transactionResponseData = value; }
            }
        }

        /// <summary>
        /// Nested card block used as processingData by the three reply types. It declares no
        /// command constant, in keeping with its use in this file only as a value inside another
        /// message.
        /// </summary>
        [JsonObject]
        internal class CardInformation : JsonMessage
        {
            /// <summary>
            /// Kept separately from the parent's entryMode key, so the two can differ; no member
            /// here copies one into the other.
            /// </summary>
            private string processingEntryMode = string.Empty;
            [JsonProperty(PropertyName = "processingEntryMode")]
            public string ProcessingEntryMode
            {
                get { return processingEntryMode; }
                set { processingEntryMode = value; }
            }
            /// <summary>
            /// Holds the signature as Base64 text; this class neither encodes nor decodes it, so an
            /// unset signature stays an empty string.
            /// </summary>
            private string signatureBase64 = string.Empty;
            /// <summary>
            /// Signature when required
            /// </summary>
            [JsonProperty(PropertyName = "signatureBase64")]
            public string SignatureBase64
            {
                get { return signatureBase64; }
                set { signatureBase64 = value; }
            }
            private string cardFirstName = string.Empty;
            [JsonProperty(PropertyName = "cardFirstName")]
            public string CardFirstName
            {
                get { return cardFirstName; }
                set { cardFirstName = value; }
            }
            private string cardLastName = string.Empty;
            [JsonProperty(PropertyName = "cardLastName")]
            public string CardLastName
            {
                get { return cardLastName; }
                set { cardLastName = value; }
            }
            /// <summary>
            /// The full card number string is stored and serialized as given; nothing in this class
            /// masks or truncates it.
            /// </summary>
            private string cardNumber = string.Empty;
            [JsonProperty(PropertyName = "cardNumber")]
            public string CardNumber
            {
                get { return cardNumber; }
                set { cardNumber = value; }
            }
            /// <summary>
            /// The wire key is "cardExpireMoYr", not the property name. The MM/YY layout in the
            /// summary is a convention only, because any string is accepted and written unchanged.
            /// </summary>
            private string cardExpiration = string.Empty;
            /// <summary>
            /// String in MM/YY format
            /// </summary>
            [JsonProperty(PropertyName = "cardExpireMoYr")]
            public string CardExpiration
            {
                get { return cardExpiration; }
                set { cardExpiration = value; }
            }
            private string cardBrand = string.Empty;
            /// <summary>
            /// Brand Name of card
            /// </summary>
            [JsonProperty(PropertyName = "cardBrand")]
            public string CardBrand
            {
                get { return cardBrand; }
                set { cardBrand = value; }
            }
            private string applicationLabel = string.Empty;
            /// <summary>
            /// EMV Application label
            /// </summary>
            [JsonProperty(PropertyName = "applicationLabel")]
            public string ApplicationLabel
            {
                get { return applicationLabel; }
                set { applicationLabel = value; }
            }
            /// <summary>
            /// The EMV application id and cryptogram are stored as whatever text the supplier
            /// provides; no length or character check happens here.
            /// </summary>
            private string aid = string.Empty;
            /// <summary>
            /// EMV Application Identifier
            /// </summary>
            [JsonProperty(PropertyName = "aid")]
            public string Aid
            {
                get { return aid; }
                set { aid = value; }
            }
            private string applicationCryptogram = string.Empty;
            /// <summary>
            /// EMV Application Cryptogram
            /// </summary>
            [JsonProperty(PropertyName = "applicationCryptogram")]
            public string ApplicationCryptogram
            {
                get { return applicationCryptogram; }
                set { applicationCryptogram = value; }
            }
        }

        /// <summary>
        /// Result block nested as transactionResponseData. Every key here also appears at the top
        /// level of ConfigRequest, which adds only cardReadType and a command; besides the nesting,
        /// the two differ in how isoCurrencyCode gets its default.
        /// </summary>
        [JsonObject]
        internal class ConfigDetails : JsonMessage
        {
            /// <summary>
            /// Same 0 default as in ConfigRequest: when the key is missing, the value 0 stays in
            /// place.
            /// </summary>
            private long responseCode;
            [JsonProperty(PropertyName = "responseCode")]
            public long ResponseCode
            {
                get { return responseCode; }
                set { responseCode = value; }
            }
            private string responseDescription = string.Empty;
            /// <summary>
            /// Description of response code from gateway.
            /// </summary>
            [JsonProperty(PropertyName = "responseDescription")]
            public string ResponseDescription
            {
                get { return responseDescription; }
                set { responseDescription = value; }
            }
            private string authorizationCode = string.Empty;
            /// <summary>
            /// The authorization code for the transaction
            /// </summary>
            [JsonProperty(PropertyName = "authorizationCode")]
            public string AuthorizationCode
            {
                get { return authorizationCode; }
                set { authorizationCode = value; }
            }
            private long gatewayResult;
            [JsonProperty(PropertyName = "gatewayResult")]
            public long GatewayResult
            {
                get { return gatewayResult; }
                set { gatewayResult = value; }
            }
            /// <summary>
            /// These amounts are strings with no cross-check, exactly as in ConfigRequest; a
            /// remaining amount is never computed from the other two.
            /// </summary>
            private string authorizedAmount = string.Empty;
            [JsonProperty(PropertyName = "authorizedAmount")]
            public string AuthorizedAmount
            {
                get { return authorizedAmount; }
                set { authorizedAmount = value; }
            }
            private string originalAmount = string.Empty;
            [JsonProperty(PropertyName = "originalAmount")]
            public string OriginalAmount
            {
                get { return originalAmount; }
                set { originalAmount = value; }
            }
            private string remainingAmount = string.Empty;
            [JsonProperty(PropertyName = "remainingAmount")]
            public string RemainingAmount
            {
                get { return remainingAmount; }
                set { remainingAmount = value; }
            }
            private string gatewayMessage = string.Empty;
            [JsonProperty(PropertyName = "gatewayMessage")]
            public string GatewayMessage
            {
                get { return gatewayMessage; }
                set { gatewayMessage = value; }
            }
            private string internalMessage = string.Empty;
            [JsonProperty(PropertyName = "internalMessage")]
            public string InternalMessage
            {
                get { return internalMessage; }
                set { internalMessage = value; }
            }
            private string transactionDate = string.Empty;
            [JsonProperty(PropertyName = "transactionDate")]
            public string TransactionDate
            {
                get { return transactionDate; }
                set { transactionDate = value; }
            }
            private string receiptTagData = string.Empty;
            [JsonProperty(PropertyName = "receiptTagData")]
            public string ReceiptTagData
            {
                get { return receiptTagData; }
                set { receiptTagData = value; }
            }
            private string networkMerchantId = string.Empty;
            [JsonProperty(PropertyName = "networkMerchantId")]
            public string NetworkMerchantId
            {
                get { return networkMerchantId; }
                set { networkMerchantId = value; }
            }
            private string networkTerminalId = string.Empty;
            [JsonProperty(PropertyName = "networkTerminalId")]
            public string NetworkTerminalId
            {
                get { return networkTerminalId; }
                set { networkTerminalId = value; }
            }
            private string transactionCode = string.Empty;
            [JsonProperty(PropertyName = "transactionCode")]
            public string TransactionCode
            {
                get { return transactionCode; }
                set { transactionCode = value; }
            }
            /// <summary>
            /// Unlike every other string member here, which starts as string.Empty, this default
            /// comes from nj.ResourceStrings.Ix(). A field initializer, it runs once for each new
            /// ConfigDetails, including the ones the reply types create for their own
            /// transactionResponseData.
            /// </summary>
            private string isoCurrencyCode = nj.ResourceStrings.Ix();
            [JsonProperty(PropertyName = "isoCurrencyCode")]
            public string IsoCurrencyCode
            {
                get { return isoCurrencyCode; }
                set { isoCurrencyCode = value; }
            }
            private string cardClass = string.Empty;
            [JsonProperty(PropertyName = "cardClass")]
            public string CardClass
            {
                get { return cardClass; }
                set { cardClass = value; }
            }
            /// <summary>
            /// String-typed like ConfigRequest's customFields, so a nested object under this key
            /// cannot be read into it either.
            /// </summary>
            private string customFields = string.Empty;
            [JsonProperty(PropertyName = "customFields")]
            public string CustomFields
            {
                get { return customFields; }
                set { customFields = value; }
            }
            private string vaultResponse = string.Empty;
            [JsonProperty(PropertyName = "vaultResponse")]
            public string VaultResponse
            {
                get { return vaultResponse; }
                set { vaultResponse = value; }
            }
        }

        /// <summary>
        /// Offline decline result with the same processingData and transactionResponseData blocks
        /// as ConfigResponse, but without deviceReferenceId or signatureOnlyForVault; its command
        /// value is "offlineDecline".
        /// </summary>
        [JsonObject]
        internal class DeclinedTransactionMessage : JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string OfflineDeclineCommand = "offlineDecline";

            private string cardReadType = string.Empty;
            [JsonProperty(PropertyName = "cardReadType")]
            public string CardReadType
            {
                get { return cardReadType; }
                set { cardReadType = value; }
            }
            private string entryMode = string.Empty;
            [JsonProperty(PropertyName = "entryMode")]
            public string EntryMode
            {
                get { return entryMode; }
                set { entryMode = value; }
            }
            /// <summary>
            /// Each new message builds its own CardInformation and ConfigDetails, so two messages
            /// share these blocks only if a caller assigns the same instance to both.
            /// </summary>
            private CardInformation processingData = new CardInformation();
            [JsonProperty(PropertyName = "processingData")]
            public CardInformation ProcessingData
            {
                get { return processingData; }
                set { processingData = value; }
            }
            private ConfigDetails transactionResponseData = new ConfigDetails();
            [JsonProperty(PropertyName = "transactionResponseData")]
            public ConfigDetails TransactionResponseData
            {
                get { return transactionResponseData; }
                set { transactionResponseData = value; }
            }
        }

        /// <summary>
        /// Same four keys as DeclinedTransactionMessage; on the wire, only its command value of
        /// "gatewayErrorReceipt" tells the two apart.
        /// </summary>
        [JsonObject]
        internal class ConfigSnapshot : JsonMessage
        {
            [JsonProperty(PropertyName = "command")]
            public const string GatewayErrorReceiptCommand = "gatewayErrorReceipt";

            private string cardReadType = string.Empty;
            [JsonProperty(PropertyName = "cardReadType")]
            public string CardReadType
            {
                get { return cardReadType; }
                set { cardReadType = value; }
            }
            private string entryMode = string.Empty;
            [JsonProperty(PropertyName = "entryMode")]
            public string EntryMode
            {
                get { return entryMode; }
                set { entryMode = value; }
            }
            private CardInformation processingData = new CardInformation();
            [JsonProperty(PropertyName = "processingData")]
            public CardInformation ProcessingData
            {
                get { return processingData; }
                set { processingData = value; }
            }
            /// <summary>
            /// As with the other reply types, constructing this message also constructs a
            /// ConfigDetails and so runs its isoCurrencyCode initializer.
            /// </summary>
            private ConfigDetails transactionResponseData = new ConfigDetails();
            [JsonProperty(PropertyName = "transactionResponseData")]
            public ConfigDetails TransactionResponseData
            {
                get { return transactionResponseData; }
                set { transactionResponseData = value; }
            }
        }
        #endregion

        #region PP7.3 Gateway API Messages
        /// <summary>
        /// A transactionRequested message.
        /// </summary>
        [JsonObject]
        internal class TransactionRequest : JsonMessage
        {
            /// <summary>
            /// Identifies the transaction type as transactionRequested
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string TransactionRequestCommand = "transactionRequested";
            /// <summary>
            /// TransactionRequest carries only cardholder name, card number, expiry, amount and
            /// entry mode. Compared with AuthRequest it has no track, EMV, device or merchant
            /// members, and its command value is always transactionRequested.
            /// </summary>
            private string cardFirstName = string.Empty;
            /// <summary>
            /// Cardholder First Name
            /// </summary>
            [JsonProperty(PropertyName = "cardFirstName")]
            public string CardFirstName
            {
                get { return cardFirstName; }
                set { cardFirstName = value; }
            }
            private string cardLastName = string.Empty;
            /// <summary>
            /// Cardholder Last Name
            /// </summary>
            [JsonProperty(PropertyName = "cardLastName")]
            public string CardLastName
            {
                get { return cardLastName; }
                set { cardLastName = value; }
            }
            /// <summary>
            /// Stored and serialized as given, with no masking or length check in this class.
            /// </summary>
            private string cardNumber = string.Empty;
            /// <summary>
            /// Cardholder's Card Number
            /// </summary>
            [JsonProperty(PropertyName = "cardNumber")]
            public string CardNumber
            {
                get { return cardNumber; }
                set { cardNumber = value; }
            }
            /// <summary>
            /// Uses the same "cardExpireMoYr" key as CardInformation, so both serialize this value
            /// under one name; the MM/YY layout is again not enforced.
            /// </summary>
            private string cardExpiration = string.Empty;
            /// <summary>
            /// Cardholder's Card MM/YY
            /// </summary>
            [JsonProperty(PropertyName = "cardExpireMoYr")]
            public string CardExpiration
            {
                get { return cardExpiration; }
                set { cardExpiration = value; }
            }
            /// <summary>
            /// Text like the other amounts; "12.50" is sent as "12.50", with no numeric parsing.
            /// </summary>
            private string amount = string.Empty;
            /// <summary>
            /// The Transaction Amount
            /// </summary>
            [JsonProperty(PropertyName = "amount")]
            public string Amount
            {
                get { return amount; }
                set { amount = value; }
            }
            /// <summary>
            /// The entryMode key matches the one the reply types use, while AuthRequest instead
            /// splits entry mode into msrEntryMode and emvEntryMode.
            /// </summary>
            private string entryMode = string.Empty;
            [JsonProperty(PropertyName = "entryMode")]
            public string EntryMode
            {
                get { return entryMode; }
                set { entryMode = value; }
            }
        }
        /// <summary>
        /// A sendAuthorization message.
        /// </summary>
        [JsonObject]
        internal class ConfigUpdateRequest : JsonMessage
        {
            /// <summary>
            /// Identifies the transaction type as sendAuthorization
            /// </summary>
            [JsonProperty(PropertyName = "command")]
            public const string SendAuthorizationCommand = "sendAuthorization";

            /// <summary>
            /// Body of the sendAuthorization command: transaction type, amount, merchant account,
            /// the partial-auth flag and the object-typed customFields and vaultInfo. These keys
            /// match what AuthRequest uses for the same values, but this message carries no card or
            /// device data.
            /// </summary>
            private string transactionType = string.Empty;
            /// <summary>
            /// Specifies the type of transaction that will be performed.
            /// </summary>
            [JsonProperty(PropertyName = "transactionType")]
            public string TransactionType
            {
                get { return transactionType; }
                set { transactionType = value; }
            }
            /// <summary>
            /// Free-form text, as in AuthRequest; no parsing or range check is applied.
            /// </summary>
            private string amount = string.Empty;
            /// <summary>
            /// The Transaction Amount
            /// </summary>
            [JsonProperty(PropertyName = "amount")]
            public string Amount
            {
                get { return amount; }
                set { amount = value; }
            }
            /// <summary>
            /// False by default, so partial authorization must be asked for explicitly, and an
            /// unset flag looks the same as false on the wire.
            /// </summary>
            private bool allowPartialAuth;
            [JsonProperty(PropertyName = "allowPartialAuth")]
            public bool AllowPartialAuth
            {
                get { return allowPartialAuth; }
                set { allowPartialAuth = value; }
            }
            private string merchantAccountCode = string.Empty;
            [JsonProperty(PropertyName = "merchantAccountCode")]
            public string MerchantAccountCode
            {
                get { return merchantAccountCode; }
                set { merchantAccountCode = value; }
            }
            /// <summary>
            /// Object-typed and null until assigned, matching AuthRequest, so a nested structure
            /// serializes as nested JSON rather than as a string.
            /// </summary>
            private object customFields;
            [JsonProperty(PropertyName = "customFields")]
            public object CustomFields
            {
                get { return customFields; }
                set { customFields = value; }
            }
            /// <summary>
            /// Null until assigned; its structure is chosen by the caller, and this class does not
            /// inspect it.
            /// </summary>
            private object vaultInfo;
            [JsonProperty(PropertyName = "vaultInfo")]
            public object VaultInfo
            {
                get { return vaultInfo; }
                set { vaultInfo = value; }
            }
        }
        #endregion
    }
}
