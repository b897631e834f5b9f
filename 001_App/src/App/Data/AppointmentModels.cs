/*
 * Declares two Newtonsoft.Json data shapes, one for an appointment and one for a patient. Each is
 * a flat set of public properties over private fields, with no logic of its own. The JsonProperty
 * names fix the wire format: appointment keys are lower snake case, while patient keys are spaced
 * words with mixed capitalisation. Dates, times, phone numbers and money amounts are all kept as
 * strings, so nothing here checks or converts their format, and whatever text is assigned is
 * written as is. Nullable members can be written as JSON null, while plain bool and enum members
 * always carry a value.
 */
using Newtonsoft.Json;

namespace App.Data
{
    #region Appointment Models
    /// <summary>
    /// With JsonObject and no member serialization mode given, each public property is written. The
    /// private fields have no JsonProperty, so they are not serialized themselves.
    /// </summary>
    [JsonObject]
    internal class JsonAppointment
    {
        #region Declarations
        private string _appointmentId;
        private AppointmentClassification _classification;
        private ConfirmationStatus _confirmationStatus;
        /// <summary>
        /// Nullable, unlike the confirmation status just above it, so an appointment with no
        /// arrival state can carry null instead of the enum's default value.
        /// </summary>
        private ArrivalStatus? _arrivalStatus;
        /// <summary>
        /// Start, end, appointment-made and last-modified times are plain strings. Callers decide
        /// the format, and nothing here parses or validates them.
        /// </summary>
        private string _startTime;
        private string _endTime;
        private string _dateAppointed;
        /// <summary>
        /// Nullable flags such as this one and the sooner-if-possible flag can be left unset. Under
        /// the library's default null handling they are then written as null rather than false.
        /// </summary>
        private bool? _alldayEvent;
        private string _patientId;
        private string _firstName;
        private string _lastName;
        private string _homePhone;
        private string _cellPhone;
        private string _workPhone;
        private string _emailAddress;
        private string _birthDate;
        private string _providerId;
        private string _appointmentTypeId;
        private string _practiceId;
        private bool? _soonerIfPossible;
        /// <summary>
        /// Non-nullable, so a record nobody marks defaults to false and is always emitted as a
        /// not-deleted appointment.
        /// </summary>
        private bool _wasDeleted;
        private string _lastModified;
        #endregion

        #region Outbound Message Properties

        /// <summary>
        /// Renaming a C# property leaves the JSON shape unchanged because the key comes from
        /// PropertyName. Changing the PropertyName string changes what consumers see.
        /// </summary>
        [JsonProperty(PropertyName = "appointment_id")]
        public string AppointmentId
        {
            get => _appointmentId;
            set => _appointmentId = value;
        }

        [JsonProperty(PropertyName = "classification")]
        public AppointmentClassification Classification
        {
            get => _classification;
            set => _classification = value;
        }

        [JsonProperty(PropertyName = "confirmation_status")]
        public ConfirmationStatus ConfirmationStatus
        {
            get => _confirmationStatus;
            set => _confirmationStatus = value;
        }

        [JsonProperty(PropertyName = "arrival_status")]
        public ArrivalStatus? ArrivalStatus
        {
            get => _arrivalStatus;
            set => _arrivalStatus = value;
        }

        [JsonProperty(PropertyName = "start_time")]
        public string StartTime
        {
            get => _startTime;
            set => _startTime = value;
        }

        [JsonProperty(PropertyName = "end_time")]
        public string EndTime
        {
            get => _endTime;
            set => _endTime = value;
        }

        [JsonProperty(PropertyName = "date_appointed")]
        public string DateAppointed
        {
            get => _dateAppointed;
            set => _dateAppointed = value;
        }

        [JsonProperty(PropertyName = "allday_event")]
        public bool? AllDayEvent
        {
            get => _alldayEvent;
            set => _alldayEvent = value;
        }

        [JsonProperty(PropertyName = "patient_id")]
        public string PatientId
        {
            get => _patientId;
            set => _patientId = value;
        }

        [JsonProperty(PropertyName = "first_name")]
        public string FirstName
        {
            get => _firstName;
            set => _firstName = value;
        }

        [JsonProperty(PropertyName = "last_name")]
        public string LastName
        {
            get => _lastName;
            set => _lastName = value;
        }

        [JsonProperty(PropertyName = "home_phone")]
        public string HomePhone
        {
            get => _homePhone;
            set => _homePhone = value;
        }

        [JsonProperty(PropertyName = "cell_phone")]
        public string CellPhone
        {
            get => _cellPhone;
            set => _cellPhone = value;
        }

        [JsonProperty(PropertyName = "work_phone")]
        public string WorkPhone
        {
            get => _workPhone;
            set => _workPhone = value;
        }

        [JsonProperty(PropertyName = "email_address")]
        public string EmailAddress
        {
            get => _emailAddress;
            set => _emailAddress = value;
        }

        [JsonProperty(PropertyName = "birth_date")]
        public string BirthDate
        {
            get => _birthDate;
            set => _birthDate = value;
        }

        [JsonProperty(PropertyName = "provider_id")]
        public string ProviderId
        {
            get => _providerId;
            set => _providerId = value;
        }

        [JsonProperty(PropertyName = "appointment_type_id")]
        public string AppointmentTypeId
        {
            get => _appointmentTypeId;
            set => _appointmentTypeId = value;
        }

        [JsonProperty(PropertyName = "practice_id")]
        public string PracticeId
        {
            get => _practiceId;
            set => _practiceId = value;
        }

        [JsonProperty(PropertyName = "sooner_if_possible")]
        public bool? SoonerIfPossible
        {
            get => _soonerIfPossible;
            set => _soonerIfPossible = value;
        }

        [JsonProperty(PropertyName = "was_deleted")]
        public bool WasDeleted
        {
            get => _wasDeleted;
            set => _wasDeleted = value;
        }

        [JsonProperty(PropertyName = "last_modified")]
        public string LastModified
        {
            get => _lastModified;
            set => _lastModified = value;
        }
        #endregion
    }
    #endregion

    #region Patient Models
    /// <summary>
    /// Patient shape whose keys differ in style from the appointment keys, so the two classes do
    /// not share one naming pattern.
    /// </summary>
    [JsonObject]
    internal class JsonPatient
    {
        #region Declarations
        private string _patientId;
        private string _firstName;
        private string _lastName;
        private string _cellPhone;
        private string _respPartyId;
        private string _practiceId;
        private string _providerName;
        /// <summary>
        /// Kept as text, so any currency symbol, decimal separator or rounding is whatever the
        /// caller supplied.
        /// </summary>
        private string _amountDue;
        private string _emailAddress;
        private string _gender;
        private string _birthDate;

        #endregion

        #region Outbound Message Properties

        [JsonProperty(PropertyName = "Patient ID")]
        public string PatientId
        {
            get => _patientId;
            set => _patientId = value;
        }

        [JsonProperty(PropertyName = "First Name")]
        public string FirstName
        {
            get => _firstName;
            set => _firstName = value;
        }

        [JsonProperty(PropertyName = "Last Name")]
        public string LastName
        {
            get => _lastName;
            set => _lastName = value;
        }

        [JsonProperty(PropertyName = "Cell Phone")]
        public string CellPhone
        {
            get => _cellPhone;
            set => _cellPhone = value;
        }

        [JsonProperty(PropertyName = "RespParty ID")]
        public string RespPartyId
        {
            get => _respPartyId;
            set => _respPartyId = value;
        }

        /// <summary>
        /// Key casing is not uniform: "Practice Id" here sits beside "Patient ID" and "RespParty
        /// ID". Serialization writes these keys exactly, so keep the text as it stands.
        /// </summary>
        [JsonProperty(PropertyName = "Practice Id")]
        public string PracticeId
        {
            get => _practiceId;
            set => _practiceId = value;
        }

        /// <summary>
        /// The property and key are Provider while the backing field is _providerName. The value is
        /// whatever text is assigned; no identifier lookup is done.
        /// </summary>
        [JsonProperty(PropertyName = "Provider")]
        public string Provider
        {
            get => _providerName;
            set => _providerName = value;
        }

        [JsonProperty(PropertyName = "Amount Due")]
        public string AmountDue
        {
            get => _amountDue;
            set => _amountDue = value;
        }

        [JsonProperty(PropertyName = "Email Address")]
        public string EmailAddress
        {
            get => _emailAddress;
            set => _emailAddress = value;
        }

        /// <summary>
        /// Exposed as Sex under the key "Sex" but backed by _gender; both names refer to the same
        /// single string.
        /// </summary>
        [JsonProperty(PropertyName = "Sex")]
        public string Sex
        {
            get => _gender;
            set => _gender = value;
        }

        [JsonProperty(PropertyName = "Birth Date")]
        public string BirthDate
        {
            get => _birthDate;
            set => _birthDate = value;
        }

        #endregion
    }
    #endregion
}
