/*
 * Declares the JSON shapes of the commands and replies exchanged by the agent, each field mapped
 * to a fixed wire key through Newtonsoft.Json attributes. Most command messages share one pattern:
 * a constant command name written under the key command, a messageUuid string, and a nested
 * payload object under data, health, apptDetails or patientDetails. Payload and detail classes
 * hold flat string, bool, int or list values, and their field defaults decide what a key absent
 * from incoming JSON reads as. The later groups model authentication, token status, upload
 * requests and error replies, some nested several objects deep. No member declared here does more
 * than store or return a value, so call order only matters in PullAppointmentsData, where several
 * properties share one field.
 */
using Common.JsonMessage;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace App.Data
{
  /// <summary>
  /// Acts only as a container: being static it cannot be instantiated, and every nested type is
  /// internal, so these shapes are reachable only from this assembly.
  /// </summary>
  static class IntegrationMessages
  {
    #region COMMON MESSAGE CLASSES

    /// <summary>
    /// Reply and record status strings kept as constants so they can be assigned straight to string
    /// fields; within this file only Received is used, as the starting apptStatus of an
    /// appointment.
    /// </summary>
    internal static class ResultStatuses
    {
      public const string Received = "received";
      public const string BalancesPulled = "balancesPulled";

      public const string Success = "success";
      public const string Failure = "failure";

      public const string Invalid = "invalid";
    }

    /// <summary>
    /// Unlike the other command messages it carries no messageUuid, only the command name and the
    /// agent identifier; agentUuid starts empty, so an unset identifier serializes as an empty
    /// string, not null.
    /// </summary>
    [JsonObject]
    internal class StartupMessage : JsonMessage
    {
      /// <summary>
      /// A const marked with JsonProperty is picked up by Newtonsoft.Json as a static member and
      /// written under command; since a const cannot be assigned, a command value in incoming JSON
      /// is not stored on the object.
      /// </summary>
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "startup";

      [JsonProperty(PropertyName = "agentUuid")]
      public string AgentUuid
      {
        set => agentUuid = value;
        get => agentUuid;
      }
      private string agentUuid = string.Empty;
    }

    #endregion

    #region HEALTH  MESSAGE CLASSES

    /// <summary>
    /// Every health value is a string, uptime and databaseRunning included, so the sender formats
    /// durations and flags itself and the receiver gets exactly that text. Each field starts empty,
    /// so a value nobody set serializes as an empty string rather than null.
    /// </summary>
    [JsonObject]
    internal class HealthDetails : JsonMessage
    {
      [JsonProperty(PropertyName = "agentVersion")]
      public string AgentVersion
      {
        set => agentVersion = value;
        get => agentVersion;
      }
      private string agentVersion = string.Empty;
      [JsonProperty(PropertyName = "uptime")]
      public string Uptime
      {
        set => uptime = value;
        get => uptime;
      }
      private string uptime = string.Empty;
      [JsonProperty(PropertyName = "connectedDatabase")]
      public string ConnectedDatabase
      {
        set => connectedDatabase = value;
        get => connectedDatabase;
      }
      private string connectedDatabase = string.Empty;
      [JsonProperty(PropertyName = "databaseRunning")]
      public string DatabaseRunning
      {
        set => databaseRunning = value;
        get => databaseRunning;
      }
      private string databaseRunning = string.Empty;
      [JsonProperty(PropertyName = "computerName")]
      public string ComputerName
      {
        set => computerName = value;
        get => computerName;
      }
      private string computerName = string.Empty;
      [JsonProperty(PropertyName = "operatingSystem")]
      public string OperatingSystem
      {
        set => operatingSystem = value;
        get => operatingSystem;
      }
      private string operatingSystem = string.Empty;
      [JsonProperty(PropertyName = "systemArchitecture")]
      public string SystemArchitecture
      {
        set => systemArchitecture = value;
        get => systemArchitecture;
      }
      private string systemArchitecture = string.Empty;
      [JsonProperty(PropertyName = "merchantGroup")]
      public string MerchantGroup
      {
        set => merchantGroup = value;
        get => merchantGroup;
      }
      private string merchantGroup = string.Empty;
      [JsonProperty(PropertyName = "merchantAccount")]
      public string MerchantAccount
      {
        set => merchantAccount = value;
        get => merchantAccount;
      }
      private string merchantAccount = string.Empty;
      /// <summary>
      /// These three report the upload target the agent holds; they match the bucket, objectKey and
      /// sftpUser values carried by S3UploadData, but under health-specific key names.
      /// </summary>
      [JsonProperty(PropertyName = "merchantSftpUser")]
      public string MerchantSftpUser
      {
        set => merchantSftpUser = value;
        get => merchantSftpUser;
      }
      private string merchantSftpUser = string.Empty;
      [JsonProperty(PropertyName = "s3UploadBucket")]
      public string S3UploadBucket
      {
        set => s3UploadBucket = value;
        get => s3UploadBucket;
      }
      private string s3UploadBucket = string.Empty;
      [JsonProperty(PropertyName = "s3UploadObjectKey")]
      public string S3UploadObjectKey
      {
        set => s3UploadObjectKey = value;
        get => s3UploadObjectKey;
      }
      private string s3UploadObjectKey = string.Empty;
    }

    /// <summary>
    /// Pairs the command name with a message identifier and one HealthDetails block; health starts
    /// null, so serializing before Health is assigned writes null under health unless the
    /// serializer is set to skip nulls.
    /// </summary>
    [JsonObject]
    internal class HealthCheckMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "healthCheck";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private HealthDetails health;
      [JsonProperty(PropertyName = "health")]
      public HealthDetails Health
      {
        set => health = value;
        get => health;
      }
    }

    #endregion


    #region POST PAYMENT MESSAGE CLASSES    

    /// <summary>
    /// All payment values are strings, amount included, so no numeric parsing or rounding happens
    /// at this layer; an amount sent as "12.50" is stored and written back as the text "12.50".
    /// </summary>
    [JsonObject]
    internal class PaymentData : JsonMessage
    {
      [JsonProperty(PropertyName = "name")]
      public string Name
      {
        set => name = value;
        get => name;
      }
      private string name = string.Empty;
      [JsonProperty(PropertyName = "amount")]
      public string Amount
      {
        set => amount = value;
        get => amount;
      }
      private string amount = string.Empty;
      [JsonProperty(PropertyName = "transactionId")]
      public string TransactionId
      {
        set => transactionId = value;
        get => transactionId;
      }
      private string transactionId = string.Empty;
      /// <summary>
      /// The date is text in whatever format the sender used; nothing here parses or normalizes it.
      /// </summary>
      [JsonProperty(PropertyName = "transactionDate")]      
      public string TransactionDate
      {
        set => transactionDate = value;
        get => transactionDate;
      }
      private string transactionDate = string.Empty;
      /// <summary>
      /// Holds only what is assigned; nothing in this class masks the number, so masking has to
      /// happen before this property is set.
      /// </summary>
      [JsonProperty(PropertyName = "maskedCardNumber")]      
      public string MaskedCardNumber
      {
        set => maskedCardNumber = value;
        get => maskedCardNumber;
      }
      private string maskedCardNumber = string.Empty;
      [JsonProperty(PropertyName = "expirationDate")]      
      public string ExpirationDate
      {
        set => expirationDate = value;
        get => expirationDate;
      }
      private string expirationDate = string.Empty;
      [JsonProperty(PropertyName = "cardType")]      
      public string CardType
      {
        set => cardType = value;
        get => cardType;
      }
      private string cardType = string.Empty;
      /// <summary>
      /// Kept separate from amount, so the amount string alone does not say which currency it is
      /// in.
      /// </summary>
      [JsonProperty(PropertyName = "isoCurrencyCode")]      
      public string IsoCurrencyCode
      {
        set => isoCurrencyCode = value;
        get => isoCurrencyCode;
      }
      private string isoCurrencyCode = string.Empty;
      /// <summary>
      /// Typed as a single string, so the incoming value must be a JSON string; a JSON object under
      /// this key cannot be read into it by Newtonsoft.Json.
      /// </summary>
      [JsonProperty(PropertyName = "customFields")]      
      public string CustomFields
      {
        set => customFields = value;
        get => customFields;
      }
      private string customFields = string.Empty;
      [JsonProperty(PropertyName = "source")]
      public string Source
      {
        set => source = value;
        get => source;
      }
      private string source = string.Empty;
    }

    /// <summary>
    /// Wraps one PaymentData under data; data starts null, so a message read from JSON with no data
    /// key leaves Data null, and code reading payment fields has to check it first.
    /// </summary>
    [JsonObject]
    internal class PostPaymentMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "postPayment";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private PaymentData data;
      [JsonProperty(PropertyName = "data")]
      public PaymentData Data
      {
        set => data = value;
        get => data;
      }

    }

    #endregion


    #region POST REFUND MESSAGE CLASSES

    /// <summary>
    /// A refund names its transaction by transactionId plus an amount string and customFields; the
    /// card, currency and payer fields of PaymentData have no place here.
    /// </summary>
    [JsonObject]
    internal class RefundData : JsonMessage
    {
      [JsonProperty(PropertyName = "amount")]
      public string Amount
      {
        set => amount = value;
        get => amount;
      }
      private string amount = string.Empty;
      [JsonProperty(PropertyName = "customFields")]      
      public string CustomFields
      {
        set => customFields = value;
        get => customFields;
      }
      private string customFields = string.Empty;
      [JsonProperty(PropertyName = "transactionId")]
      public string TransactionId
      {
        set => transactionId = value;
        get => transactionId;
      }
      private string transactionId = string.Empty;
    }

    /// <summary>
    /// Has no JsonObject attribute, unlike its neighbours; Newtonsoft.Json still serializes public
    /// members by default and still honours the JsonProperty names, so its JSON has the same shape
    /// as the other command messages.
    /// </summary>
    internal class PostRefundMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "postRefund";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      /// <summary>
      /// Starts null, as in every wrapper here, until a RefundData is assigned or read from JSON.
      /// </summary>
      private RefundData data;
      [JsonProperty(PropertyName = "data")]
      public RefundData Data
      {
        set => data = value;
        get => data;
      }
    }

    #endregion


    #region CREATE VAULTED CARD ALERT

    /// <summary>
    /// The whole payload is one patient identifier, empty by default, so a message with no
    /// patientId key yields an empty string.
    /// </summary>
    [JsonObject]
    internal class VaultedCardAlertData : JsonMessage
    {
      [JsonProperty(PropertyName = "patientId")]
      public string PatientId
      {
        set => patientId = value;
        get => patientId;
      }
      private string patientId = string.Empty;
    }

    /// <summary>
    /// Same wrapper pattern as the payment commands: the command constant, a messageUuid and a data
    /// object that starts null.
    /// </summary>
    [JsonObject]
    internal class CreateVaultedCardAlertMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "createVaultedCardAlert";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private VaultedCardAlertData data;
      [JsonProperty(PropertyName = "data")]
      public VaultedCardAlertData Data
      {
        set => data = value;
        get => data;
      }
    }

    #endregion


    #region UPDATE S3 UPLOAD DATA

    /// <summary>
    /// Names an upload destination as bucket plus object key, with the SFTP user beside them; all
    /// three start empty, so unset values are written as empty strings.
    /// </summary>
    [JsonObject]
    internal class S3UploadData : JsonMessage
    {
      [JsonProperty(PropertyName = "bucket")]
      public string Bucket
      {
        set => bucket = value;
        get => bucket;
      }
      private string bucket = string.Empty;
      [JsonProperty(PropertyName = "objectKey")]
      public string ObjectKey
      {
        set => objectKey = value;
        get => objectKey;
      }
      private string objectKey = string.Empty;
      [JsonProperty(PropertyName = "sftpUser")]
      public string SftpUser
      {
        set => sftpUser = value;
        get => sftpUser;
      }
      private string sftpUser = string.Empty;
    }

    /// <summary>
    /// Carries a new S3UploadData under data; the receiving side sees the values only if Data is
    /// assigned before serializing, since it starts null.
    /// </summary>
    [JsonObject]
    internal class UpdateS3UploadDataMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "updateS3UploadData";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private S3UploadData data;
      [JsonProperty(PropertyName = "data")]
      public S3UploadData Data
      {
        set => data = value;
        get => data;
      }
    }

    #endregion


    #region GET APPOINTMENT DETAILS

    /// <summary>
    /// Like PatientDetails it does not derive from JsonMessage. It mixes strings with the booleans
    /// wasDeleted and soonerIfPossible and the int durationMins, so incoming JSON for those keys
    /// needs boolean and number tokens or strings Newtonsoft.Json can convert.
    /// </summary>
    [JsonObject]
    internal class AppointmentDetails
    {
      [JsonProperty(PropertyName = "apptId")]
      public string ApptId
      {
        set => apptId = value;
        get => apptId;
      }
      private string apptId = string.Empty;
      [JsonProperty(PropertyName = "recurringApptSeqId")]
      public string RecurringApptSeqId
      {
        set => recurringApptSeqId = value;
        get => recurringApptSeqId;
      }
      private string recurringApptSeqId = string.Empty;
      [JsonProperty(PropertyName = "recurringApptInstId")]
      public string RecurringApptInstId
      {
        set => recurringApptInstId = value;
        get => recurringApptInstId;
      }
      private string recurringApptInstId = string.Empty;
      [JsonProperty(PropertyName = "apptStatus")]
      public string ApptStatus
      {
        set => apptStatus = value;
        get => apptStatus;
      }
      /// <summary>
      /// Starts as ResultStatuses.Received rather than empty, so an appointment built without a
      /// status, or read from JSON lacking apptStatus, reports "received".
      /// </summary>
      private string apptStatus = ResultStatuses.Received;
      [JsonProperty(PropertyName = "wasDeleted")]
      public bool WasDeleted
      {
        set => wasDeleted = value;
        get => wasDeleted;
      }
      /// <summary>
      /// False by default, so a record read without wasDeleted counts as not deleted.
      /// </summary>
      private bool wasDeleted = false;
      /// <summary>
      /// Date and time values are plain strings, so the format is whatever the sender chose; the
      /// Utc in lastModifiedUtc is naming only and nothing converts time zones here.
      /// </summary>
      [JsonProperty(PropertyName = "startDateTime")]
      public string StartDateTime
      {
        set => startDateTime = value;
        get => startDateTime;
      }
      private string startDateTime = string.Empty;
      [JsonProperty(PropertyName = "durationMins")]
      public int DurationMins
      {
        set => durationMins = value;
        get => durationMins;
      }
      /// <summary>
      /// Stays 0 when durationMins is absent, which cannot be told apart from an explicit 0.
      /// </summary>
      private int durationMins = 0;
      [JsonProperty(PropertyName = "patientId")]
      public string PatientId
      {
        set => patientId = value;
        get => patientId;
      }
      private string patientId = string.Empty;
      [JsonProperty(PropertyName = "firstName")]
      public string FirstName
      {
        set => firstName = value;
        get => firstName;
      }
      private string firstName = string.Empty;
      [JsonProperty(PropertyName = "lastName")]
      public string LastName
      {
        set => lastName = value;
        get => lastName;
      }
      private string lastName = string.Empty;
      [JsonProperty(PropertyName = "homePhone")]
      public string HomePhone
      {
        set => homePhone = value;
        get => homePhone;
      }
      private string homePhone = string.Empty;
      [JsonProperty(PropertyName = "cellPhone")]
      public string CellPhone
      {
        set => cellPhone = value;
        get => cellPhone;
      }
      private string cellPhone = string.Empty;
      [JsonProperty(PropertyName = "workPhone")]
      public string WorkPhone
      {
        set => workPhone = value;
        get => workPhone;
      }
      private string workPhone = string.Empty;
      [JsonProperty(PropertyName = "emailAddress")]
      public string EmailAddress
      {
        set => emailAddress = value;
        get => emailAddress;
      }
      private string emailAddress = string.Empty;
      [JsonProperty(PropertyName = "birthDate")]
      public string BirthDate
      {
        set => birthDate = value;
        get => birthDate;
      }
      private string birthDate = string.Empty;
      [JsonProperty(PropertyName = "providerId")]
      public string ProviderId
      {
        set => providerId = value;
        get => providerId;
      }
      private string providerId = string.Empty;
      [JsonProperty(PropertyName = "locationId")]
      public string LocationId
      {
        set => locationId = value;
        get => locationId;
      }
      private string locationId = string.Empty;
      [JsonProperty(PropertyName = "calendar")]
      public string Calendar
      {
        set => calendar = value;
        get => calendar;
      }
      private string calendar = string.Empty;
      [JsonProperty(PropertyName = "apptTypeId")]
      public string ApptTypeId
      {
        set => apptTypeId = value;
        get => apptTypeId;
      }
      private string apptTypeId = string.Empty;
      [JsonProperty(PropertyName = "apptReason")]
      public string ApptReason
      {
        set => apptReason = value;
        get => apptReason;
      }
      private string apptReason = string.Empty;
      [JsonProperty(PropertyName = "soonerIfPossible")]
      public bool SoonerIfPossible
      {
        set => soonerIfPossible = value;
        get => soonerIfPossible;
      }
      /// <summary>
      /// False by default, so a missing soonerIfPossible key reads as not requested.
      /// </summary>
      private bool soonerIfPossible = false;
      [JsonProperty(PropertyName = "lastModifiedUtc")]
      public string LastModifiedUtc
      {
        set => lastModifiedUtc = value;
        get => lastModifiedUtc;
      }
      private string lastModifiedUtc = string.Empty;
    }

    /// <summary>
    /// The request puts apptId directly beside messageUuid instead of inside a data object.
    /// </summary>
    [JsonObject]
    internal class GetApptDetailsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "getApptDetails";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      /// <summary>
      /// Empty by default, so a request read without apptId carries an empty id rather than null.
      /// </summary>
      [JsonProperty(PropertyName = "apptId")]
      public string ApptId
      {
        set => apptId = value;
        get => apptId;
      }
      private string apptId = string.Empty;
    }

    /// <summary>
    /// Reply to the request above; it reuses the command value getApptDetails, so the command key
    /// alone does not tell request from reply, and the apptDetails block, starting null, is what
    /// differs.
    /// </summary>
    [JsonObject]
    internal class ApptDetailsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "getApptDetails";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private AppointmentDetails apptDetails;
      [JsonProperty(PropertyName = "apptDetails")]
      public AppointmentDetails ApptDetails
      {
        set => apptDetails = value;
        get => apptDetails;
      }
    }

    #endregion


    #region PULL 

    /// <summary>
    /// Its properties are internal rather than public, yet each carries JsonProperty, which makes
    /// Newtonsoft.Json include them; keys here are snake case, unlike the camel case of most other
    /// payloads.
    /// </summary>
    [JsonObject]
    internal class ValidateAppointmentsData : JsonMessage
    {
      [JsonProperty(PropertyName = "s3_destination")]
      internal string S3Destination
      {
        set => s3Destination = value;
        get => s3Destination;
      }
      private string s3Destination = string.Empty;
      [JsonProperty(PropertyName = "file_name_prefix")]
      internal string FileNamePrefix
      {
        set => fileNamePrefix = value;
        get => fileNamePrefix;
      }
      private string fileNamePrefix = string.Empty;
      [JsonProperty(PropertyName = "sftp_server_url")]
      internal string SftpServerUrl
      {
        set => sftpServerUrl = value;
        get => sftpServerUrl;
      }
      private string sftpServerUrl = string.Empty;
      [JsonProperty(PropertyName = "sub_folder")]
      internal string SubFolder
      {
        set => subFolder = value;
        get => subFolder;
      }
      private string subFolder = string.Empty;
      [JsonProperty(PropertyName = "merchant_account_uuid")]
      internal string MerchantAccountUuid
      {
        set => merchantAccountUuid = value;
        get => merchantAccountUuid;
      }
      private string merchantAccountUuid = string.Empty;
      /// <summary>
      /// Starts null, not empty, so a message read without appointment_ids gives a null list and
      /// one written without setting it emits null; code iterating it needs a null check.
      /// </summary>
      [JsonProperty(PropertyName = "appointment_ids")]
      internal List<string> AppointmentIds
      {
        set => appointmentIds = value;
        get => appointmentIds;
      }
      private List<string> appointmentIds = null;
      [JsonProperty(PropertyName = "take_cnt")]
      internal int TakeCnt
      {
        set => takeCnt = value;
        get => takeCnt;
      }
      /// <summary>
      /// Stays 0 when take_cnt is missing from incoming JSON.
      /// </summary>
      private int takeCnt = 0;
    }

    /// <summary>
    /// Shared payload for the four pull commands below. Only two fields hold the date range; the
    /// appt and last-modified properties are aliases over them, so one object holds a single start
    /// and a single end, whichever names were used to set them.
    /// </summary>
    [JsonObject]
    internal class PullAppointmentsData : JsonMessage
    {      
      [JsonProperty(PropertyName = "start_date_time_utc")]
      public string StartDateTimeUtc
      {
        set => startDateTimeUtc = value;
        get => startDateTimeUtc;
      }
      private string startDateTimeUtc = string.Empty;
      [JsonProperty(PropertyName = "end_date_time_utc")]
      public string EndDateTimeUtc
      {
        set => endDateTimeUtc = value;
        get => endDateTimeUtc;
      }
      private string endDateTimeUtc = string.Empty;
      /// <summary>
      /// Reads and writes StartDateTimeUtc, so serializing emits the same start value three times,
      /// under start_date_time_utc, appt_from_date and last_modified_from_date. Keys are applied in
      /// document order when reading, so the last one wins:
      /// {"appt_from_date":"A","last_modified_from_date":"B"} leaves the start as "B".
      /// </summary>
      [JsonProperty(PropertyName = "appt_from_date")]
      public string ApptFromDate
      {
        set => StartDateTimeUtc = value;
        get => StartDateTimeUtc;
      }
      /// <summary>
      /// Same aliasing for the end of the range: appt_to_date and last_modified_to_date both go
      /// through EndDateTimeUtc, and the last of the three end keys read from JSON is the one kept.
      /// </summary>
      [JsonProperty(PropertyName = "appt_to_date")]
      public string ApptToDate
      {
        set => EndDateTimeUtc = value;
        get => EndDateTimeUtc;
      }
      /// <summary>
      /// Setting this after ApptFromDate overwrites it, because both store into the one start
      /// field.
      /// </summary>
      [JsonProperty(PropertyName = "last_modified_from_date")]
      public string LastModifiedFromDate
      {
        set => StartDateTimeUtc = value;
        get => StartDateTimeUtc;
      }
      [JsonProperty(PropertyName = "last_modified_to_date")]
      public string LastModifiedToDate
      {
        set => EndDateTimeUtc = value;
        get => EndDateTimeUtc;
      }

      [JsonProperty(PropertyName = "take_cnt")]
      public int TakeCnt
      {
        set => takeCnt = value;
        get => takeCnt;
      }
      private int takeCnt = 0;
      [JsonProperty(PropertyName = "file_name_prefix")]
      public string FileNamePrefix
      {
        set => fileNamePrefix = value;
        get => fileNamePrefix;
      }
      /// <summary>
      /// Starts null while the neighbouring sftp, sub-folder and merchant fields start empty, so an
      /// unset prefix or destination is written as null rather than an empty string, and readers
      /// can meet either.
      /// </summary>
      private string fileNamePrefix = null;
      [JsonProperty(PropertyName = "s3_destination")]
      public string S3Destination
      {
        set => s3Destination = value;
        get => s3Destination;
      }
      private string s3Destination = null;
      [JsonProperty(PropertyName = "sftp_server_url")]
      public string SftpServerUrl
      {
        set => sftpServerUrl = value;
        get => sftpServerUrl;
      }
      private string sftpServerUrl = string.Empty;
      [JsonProperty(PropertyName = "sub_folder")]
      public string SubFolder
      {
        set => subFolder = value;
        get => subFolder;
      }
      private string subFolder = string.Empty;
      [JsonProperty(PropertyName = "merchant_account_uuid")]
      public string MerchantAccountUuid
      {
        set => merchantAccountUuid = value;
        get => merchantAccountUuid;
      }
      private string merchantAccountUuid = string.Empty;
      [JsonProperty(PropertyName = "appts_to_check")]
      public List<string> ApptsToCheck
      {
        set => apptsToCheck = value;
        get => apptsToCheck;
      }
      /// <summary>
      /// Null by default, like appointmentIds in ValidateAppointmentsData, so a missing
      /// appts_to_check key leaves no list at all.
      /// </summary>
      private List<string> apptsToCheck = null;
    }

    /// <summary>
    /// The four pull messages differ only in their command constant and all carry the same
    /// PullAppointmentsData payload type, which starts null.
    /// </summary>
    [JsonObject]
    internal class PullAllApptDetailsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "pullAllApptDetails";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private PullAppointmentsData data;
      [JsonProperty(PropertyName = "data")]
      public PullAppointmentsData Data
      {
        set => data = value;
        get => data;
      }
    }

    /// <summary>
    /// Shares the payload type with the full pull; only pullDeltaApptDetails in the command key
    /// sets it apart.
    /// </summary>
    [JsonObject]
    internal class PullDeltaApptDetailsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "pullDeltaApptDetails";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private PullAppointmentsData data;
      [JsonProperty(PropertyName = "data")]
      public PullAppointmentsData Data
      {
        set => data = value;
        get => data;
      }
    }

    /// <summary>
    /// No JsonObject attribute, yet it serializes the same way through its JsonProperty names; its
    /// payload's internal properties still appear because each is marked.
    /// </summary>
    internal class ValidateAppointmentsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "validateAppointments";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private ValidateAppointmentsData data;
      [JsonProperty(PropertyName = "data")]
      public ValidateAppointmentsData Data
      {
        set => data = value;
        get => data;
      }
    }

    /// <summary>
    /// Patient pulls reuse PullAppointmentsData, so they get the same aliased date fields and
    /// appointment-oriented members such as appts_to_check.
    /// </summary>
    [JsonObject]
    internal class PullAllPatientDetailsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "pullAllPatientDetails";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private PullAppointmentsData data;
      [JsonProperty(PropertyName = "data")]
      public PullAppointmentsData Data
      {
        set => data = value;
        get => data;
      }
    }

    /// <summary>
    /// Same shape as the full patient pull, told apart only by the command constant.
    /// </summary>
    [JsonObject]
    internal class PullDeltaPatientDetailsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "pullDeltaPatientDetails";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private PullAppointmentsData data;
      [JsonProperty(PropertyName = "data")]
      public PullAppointmentsData Data
      {
        set => data = value;
        get => data;
      }
    }

    #endregion


    #region POST APPOINTMENT ACTIONS

    /// <summary>
    /// Snake case keys and no JsonObject attribute; status, note and date are all strings, so the
    /// date format is chosen by the sender.
    /// </summary>
    internal class ConfirmAppointmentData : JsonMessage
    {
      [JsonProperty(PropertyName = "appointment_id")]
      public string AppointmentId
      {
        set => appointmentId = value;
        get => appointmentId;
      }
      private string appointmentId = string.Empty;
      [JsonProperty(PropertyName = "confirmation_status")]
      public string ConfirmationStatus
      {
        set => confirmationStatus = value;
        get => confirmationStatus;
      }
      private string confirmationStatus = string.Empty;
      [JsonProperty(PropertyName = "note")]
      public string Note
      {
        set => note = value;
        get => note;
      }
      private string note = string.Empty;
      [JsonProperty(PropertyName = "confirmation_date")]
      public string ConfirmationDate
      {
        set => confirmationDate = value;
        get => confirmationDate;
      }
      private string confirmationDate = string.Empty;
    }

    /// <summary>
    /// Wraps one ConfirmAppointmentData under data, null until assigned.
    /// </summary>
    [JsonObject]
    internal class PostConfirmAppointmentMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "postConfirmAppointment";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private ConfirmAppointmentData data;
      [JsonProperty(PropertyName = "data")]
      public ConfirmAppointmentData Data
      {
        set => data = value;
        get => data;
      }
    }

    /// <summary>
    /// Mirrors ConfirmAppointmentData key for key, with cancellation_status and cancellation_date
    /// in place of the confirmation pair.
    /// </summary>
    internal class CancelAppointmentData : JsonMessage
    {      
      [JsonProperty(PropertyName = "appointment_id")]
      public string AppointmentId
      {
        set => appointmentId = value;
        get => appointmentId;
      }
      private string appointmentId = string.Empty;
      [JsonProperty(PropertyName = "cancellation_status")]
      public string CancellationStatus
      {
        set => cancellationStatus = value;
        get => cancellationStatus;
      }
      private string cancellationStatus = string.Empty;
      [JsonProperty(PropertyName = "note")]
      public string Note
      {
        set => note = value;
        get => note;
      }
      private string note = string.Empty;
      [JsonProperty(PropertyName = "cancellation_date")]
      public string CancellationDate
      {
        set => cancellationDate = value;
        get => cancellationDate;
      }
      private string cancellationDate = string.Empty;
    }

    /// <summary>
    /// Wraps one CancelAppointmentData under data, null until assigned.
    /// </summary>
    [JsonObject]
    internal class PostCancelAppointmentMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "postCancelAppointment";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private CancelAppointmentData data;
      [JsonProperty(PropertyName = "data")]
      public CancelAppointmentData Data
      {
        set => data = value;
        get => data;
      }
    }

    #endregion


    #region GET PATIENT DETAILS

    /// <summary>
    /// As with GetApptDetailsMessage, the identifier sits at top level under patientId instead of
    /// in a data object.
    /// </summary>
    [JsonObject]
    internal class GetPatientDetailsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "getPatientDetails";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      [JsonProperty(PropertyName = "patientId")]
      public string PatientId
      {
        set => patientId = value;
        get => patientId;
      }
      private string patientId = string.Empty;
    }

    /// <summary>
    /// Plain record, not derived from JsonMessage. Its booleans prefersVoice, inactive, deceased,
    /// dnc and wasDeleted all default to false, so any of those keys missing from incoming JSON
    /// reads as the negative case.
    /// </summary>
    [JsonObject]
    internal class PatientDetails
    {
      [JsonProperty(PropertyName = "patientId")]
      public string PatientId
      {
        set => patientId = value;
        get => patientId;
      }
      private string patientId = string.Empty;
      [JsonProperty(PropertyName = "firstName")]
      public string FirstName
      {
        set => firstName = value;
        get => firstName;
      }
      private string firstName = string.Empty;
      [JsonProperty(PropertyName = "lastName")]
      public string LastName
      {
        set => lastName = value;
        get => lastName;
      }
      private string lastName = string.Empty;
      [JsonProperty(PropertyName = "birthDate")]
      public string BirthDate
      {
        set => birthDate = value;
        get => birthDate;
      }
      private string birthDate = string.Empty;
      [JsonProperty(PropertyName = "homePhone")]
      public string HomePhone
      {
        set => homePhone = value;
        get => homePhone;
      }
      private string homePhone = string.Empty;
      [JsonProperty(PropertyName = "cellPhone")]
      public string CellPhone
      {
        set => cellPhone = value;
        get => cellPhone;
      }
      private string cellPhone = string.Empty;
      [JsonProperty(PropertyName = "workPhone")]
      public string WorkPhone
      {
        set => workPhone = value;
        get => workPhone;
      }
      private string workPhone = string.Empty;
      [JsonProperty(PropertyName = "prefersVoice")]
      public bool PrefersVoice
      {
        set => prefersVoice = value;
        get => prefersVoice;
      }
      private bool prefersVoice = false;
      [JsonProperty(PropertyName = "email")]
      public string Email
      {
        set => email = value;
        get => email;
      }
      private string email = string.Empty;
      [JsonProperty(PropertyName = "language")]
      public string Language
      {
        set => language = value;
        get => language;
      }
      private string language = string.Empty;
      [JsonProperty(PropertyName = "inactive")]
      public bool Inactive
      {
        set => inactive = value;
        get => inactive;
      }
      private bool inactive = false;
      [JsonProperty(PropertyName = "deceased")]
      public bool Deceased
      {
        set => deceased = value;
        get => deceased;
      }
      private bool deceased = false;
      [JsonProperty(PropertyName = "address1")]
      public string Address1
      {
        set => address1 = value;
        get => address1;
      }
      private string address1 = string.Empty;
      [JsonProperty(PropertyName = "address2")]
      public string Address2
      {
        set => address2 = value;
        get => address2;
      }
      private string address2 = string.Empty;
      [JsonProperty(PropertyName = "city")]
      public string City
      {
        set => city = value;
        get => city;
      }
      private string city = string.Empty;
      [JsonProperty(PropertyName = "state")]
      public string State
      {
        set => state = value;
        get => state;
      }
      private string state = string.Empty;
      [JsonProperty(PropertyName = "zip")]
      public string Zip
      {
        set => zip = value;
        get => zip;
      }
      private string zip = string.Empty;
      /// <summary>
      /// Stored as free text; nothing here restricts it to a set of payment types.
      /// </summary>
      [JsonProperty(PropertyName = "paymentType")]
      public string PaymentType
      {
        set => paymentType = value;
        get => paymentType;
      }
      private string paymentType = string.Empty;
      [JsonProperty(PropertyName = "dnc")]
      public bool Dnc
      {
        set => dnc = value;
        get => dnc;
      }
      private bool dnc = false;
      [JsonProperty(PropertyName = "providerId")]
      public string ProviderId
      {
        set => providerId = value;
        get => providerId;
      }
      private string providerId = string.Empty;
      [JsonProperty(PropertyName = "locationId")]
      public string LocationId
      {
        set => locationId = value;
        get => locationId;
      }
      private string locationId = string.Empty;
      [JsonProperty(PropertyName = "branchId")]
      public string BranchId
      {
        set => branchId = value;
        get => branchId;
      }
      private string branchId = string.Empty;
      [JsonProperty(PropertyName = "mostRecentVisitUtc")]
      public string MostRecentVisitUtc
      {
        set => mostRecentVisitUtc = value;
        get => mostRecentVisitUtc;
      }
      private string mostRecentVisitUtc = string.Empty;
      [JsonProperty(PropertyName = "wasDeleted")]
      public bool WasDeleted
      {
        set => wasDeleted = value;
        get => wasDeleted;
      }
      private bool wasDeleted = false;
      [JsonProperty(PropertyName = "lastModifiedUtc")]
      public string LastModifiedUtc
      {
        set => lastModifiedUtc = value;
        get => lastModifiedUtc;
      }
      private string lastModifiedUtc = string.Empty;
    }

    /// <summary>
    /// Reply sharing the getPatientDetails command value with its request, so the patientDetails
    /// block, starting null, is what distinguishes it.
    /// </summary>
    [JsonObject]
    internal class PatientDetailsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "getPatientDetails";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      private PatientDetails patientDetails;
      [JsonProperty(PropertyName = "patientDetails")]
      public PatientDetails PatientDetails
      {
        set => patientDetails = value;
        get => patientDetails;
      }
    }

    #endregion


    #region STATUS + AUTHENTICATION 

    /// <summary>
    /// status is free text and starts empty; nothing in this class limits it to the ResultStatuses
    /// values.
    /// </summary>
    [JsonObject]
    internal class StatusUpdateMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "command")]
      public const string CommandName = "statusUpdate";

      [JsonProperty(PropertyName = "messageUuid")]
      public string MessageUuid
      {
        set => messageUuid = value;
        get => messageUuid;
      }
      private string messageUuid = string.Empty;

      [JsonProperty(PropertyName = "status")]
      public string Status
      {
        set => status = value;
        get => status;
      }
      private string status = string.Empty;
    }

    /// <summary>
    /// Only a token string, with no command name or messageUuid, so it is not shaped like the
    /// command messages above.
    /// </summary>
    [JsonObject]
    internal class AuthTokenMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "token")]
      public string Token
      {
        set => token = value;
        get => token;
      }
      private string token = string.Empty;
    }

    /// <summary>
    /// Both values default to their zero forms, so a message read with neither key looks like an
    /// unexpired token with 0 remaining; only isTokenExpired separates that from a real expiry.
    /// </summary>
    [JsonObject]
    internal class TokenStatusMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "isTokenExpired")]
      public bool IsTokenExpired
      {
        set => isTokenExpired = value;
        get => isTokenExpired;
      }
      private bool isTokenExpired = false;

      [JsonProperty(PropertyName = "timeRemaining")]
      public double TimeRemaining
      {
        set => timeRemaining = value;
        get => timeRemaining;
      }
      private double timeRemaining = 0;
    }

    /// <summary>
    /// Username and password are plain strings written as-is under username and password, both
    /// empty by default.
    /// </summary>
    [JsonObject]
    internal class LoginCredentialsMessage : JsonMessage
    {
      [JsonProperty(PropertyName = "username")]
      public string Username
      {
        set => username = value;
        get => username;
      }
      private string username = string.Empty;

      [JsonProperty(PropertyName = "password")]
      public string Password
      {
        set => password = value;
        get => password;
      }
      private string password = string.Empty;
    }

    #endregion


    #region PRESIGNED URL RESPONSES

    /// <summary>
    /// Combines a token with a bucket and object key, using the same key names bucket and objectKey
    /// as S3UploadData.
    /// </summary>
    [JsonObject]
    internal class S3UploadRequest : JsonMessage
    {
      [JsonProperty(PropertyName = "token")]
      public string Token
      {
        set => token = value;
        get => token;
      }
      private string token = string.Empty;

      [JsonProperty(PropertyName = "bucket")]
      public string Bucket
      {
        set => bucket = value;
        get => bucket;
      }
      private string bucket = string.Empty;

      [JsonProperty(PropertyName = "objectKey")]
      public string ObjectKey
      {
        set => objectKey = value;
        get => objectKey;
      }
      private string objectKey = string.Empty;
    }

    /// <summary>
    /// tokenStatus here is a string, not the bool of TokenStatusMessage; url starts empty, so an
    /// absent url reads as an empty string.
    /// </summary>
    [JsonObject]
    internal class TokenStatusResponse : JsonMessage
    {
      [JsonProperty(PropertyName = "tokenStatus")]
      public string TokenStatus
      {
        set => tokenStatus = value;
        get => tokenStatus;
      }
      private string tokenStatus = string.Empty;

      [JsonProperty(PropertyName = "url")]
      public string Url
      {
        set => url = value;
        get => url;
      }
      private string url = string.Empty;
    }

    /// <summary>
    /// The nested objects start as fresh instances, so they are non-null after construction unless
    /// something assigns null or the JSON carries an explicit null. Keys below are PascalCase,
    /// unlike the camel case elsewhere in this file.
    /// </summary>
    [JsonObject]
    internal class AuthenticationResponse : JsonMessage
    {
      [JsonProperty(PropertyName = "username")]
      public string Username
      {
        set => username = value;
        get => username;
      }
      private string username = string.Empty;

      [JsonProperty(PropertyName = "password")]
      public string Password
      {
        set => password = value;
        get => password;
      }
      private string password = string.Empty;
      /// <summary>
      /// Typed as a class with no members of its own, so this key's contents have no property here
      /// to fill.
      /// </summary>
      [JsonProperty(PropertyName = "ChallengeParameters")]
      public CognitoChallengeParameters ChallengeParameters
      {
        set => challengeParameters = value;
        get => challengeParameters;
      }
      CognitoChallengeParameters challengeParameters = new CognitoChallengeParameters();
      [JsonProperty(PropertyName = "AuthenticationResult")]
      public AuthenticationResult AuthenticationResult
      {
        set => authenticationResult = value;
        get => authenticationResult;
      }
      AuthenticationResult authenticationResult = new AuthenticationResult();
      [JsonProperty(PropertyName = "ResponseMetadata")]
      public ResponseMetadata ResponseMetadata
      {
        set => responseMetadata = value;
        get => responseMetadata;
      }
      ResponseMetadata responseMetadata = new ResponseMetadata();
    }

    /// <summary>
    /// stackTrace starts as a five-element array of nulls, so an error built or read without
    /// stackTrace still has Length 5 and serializes as five nulls; an incoming JSON array replaces
    /// it with one of the incoming length.
    /// </summary>
    [JsonObject]
    internal class ErrorResponse : JsonMessage
    {
      [JsonProperty(PropertyName = "errorMessage")]
      public string ErrorMessage
      {
        set => errorMessage = value;
        get => errorMessage;
      }
      private string errorMessage = string.Empty;
      [JsonProperty(PropertyName = "errorType")]
      public string ErrorType
      {
        set => errorType = value;
        get => errorType;
      }
      private string errorType = string.Empty;
      [JsonProperty(PropertyName = "requestId")]
      public string RequestId
      {
        set => requestId = value;
        get => requestId;
      }
      private string requestId = string.Empty;
      [JsonProperty(PropertyName = "stackTrace")]
      public string[] StackTrace
      {
        set => stackTrace = value;
        get => stackTrace;
      }
      string[] stackTrace = new string[5];
    }

    /// <summary>
    /// Declares no members of its own and exists only so ChallengeParameters has a typed slot.
    /// </summary>
    [JsonObject]
    internal class CognitoChallengeParameters : JsonMessage
    {
    }

    /// <summary>
    /// ExpiresIn is an int defaulting to 0; the three tokens are opaque strings stored exactly as
    /// received, empty when absent.
    /// </summary>
    [JsonObject]
    internal class AuthenticationResult : JsonMessage
    {
      [JsonProperty(PropertyName = "AccessToken")]
      public string AccessToken
      {
        set => accessToken = value;
        get => accessToken;
      }
      string accessToken = string.Empty;
      [JsonProperty(PropertyName = "TokenType")]
      public string TokenType
      {
        set => tokenType = value;
        get => tokenType;
      }
      string tokenType = string.Empty;
      [JsonProperty(PropertyName = "ExpiresIn")]
      public int ExpiresIn
      {
        set => expiresIn = value;
        get => expiresIn;
      }
      int expiresIn = 0;
      [JsonProperty(PropertyName = "RefreshToken")]
      public string RefreshToken
      {
        set => refreshToken = value;
        get => refreshToken;
      }
      string refreshToken = string.Empty;
      [JsonProperty(PropertyName = "IdToken")]
      public string IdToken
      {
        set => idToken = value;
        get => idToken;
      }
      string idToken = string.Empty;
    }

    /// <summary>
    /// HTTPStatusCode maps to an int, so a value of 0 comes only from a missing key or an explicit
    /// 0, since no real HTTP status is 0.
    /// </summary>
    [JsonObject]
    internal class ResponseMetadata : JsonMessage
    {
      [JsonProperty(PropertyName = "RequestId")]
      public string RequestId
      {
        set => requestId = value;
        get => requestId;
      }
      string requestId = string.Empty;
      [JsonProperty(PropertyName = "HTTPStatusCode")]
      public int HttpStatusCode
      {
        set => httpStatusCode = value;
        get => httpStatusCode;
      }
      int httpStatusCode = 0;
      [JsonProperty(PropertyName = "HTTPHeaders")]
      public HttpHeaders HttpHeaders
      {
        set => httpHeaders = value;
        get => httpHeaders;
      }
      /// <summary>
      /// Starts as a new HttpHeaders, so reading header fields is null-free unless HTTPHeaders
      /// arrives as null.
      /// </summary>
      HttpHeaders httpHeaders = new HttpHeaders();
      [JsonProperty(PropertyName = "RetryAttempts")]
      public int RetryAttempts
      {
        set => retryAttempts = value;
        get => retryAttempts;
      }
      int retryAttempts = 0;
    }

    /// <summary>
    /// Hyphenated header names map to C# properties only through JsonProperty; content-length stays
    /// a string, as every header value here is kept as text.
    /// </summary>
    [JsonObject]
    internal class HttpHeaders : JsonMessage
    {
      [JsonProperty(PropertyName = "date")]
      public string Date
      {
        set => date = value;
        get => date;
      }
      string date = string.Empty;
      [JsonProperty(PropertyName = "content-type")]
      public string ContentType
      {
        set => contentType = value;
        get => contentType;
      }
      string contentType = string.Empty;
      [JsonProperty(PropertyName = "content-length")]
      public string ContentLength
      {
        set => contentLength = value;
        get => contentLength;
      }
      string contentLength = string.Empty;
      [JsonProperty(PropertyName = "connection")]
      public string Connection
      {
        set => connection = value;
        get => connection;
      }
      string connection = string.Empty;
      /// <summary>
      /// The x-amzn-requestid header is kept apart from RequestId in ResponseMetadata; nothing here
      /// checks that the two match.
      /// </summary>
      [JsonProperty(PropertyName = "x-amzn-requestid")]
      public string AmznRequestId
      {
        set => amznRequestId = value;
        get => amznRequestId;
      }
      string amznRequestId = string.Empty;
    }

    #endregion
  }
}
