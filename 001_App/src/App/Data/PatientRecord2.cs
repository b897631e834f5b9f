/*
 * Holds one patient row that Json.NET deserializes from the JSON text the Dentrix service builds
 * from its query results. Each JsonProperty maps a snake_case column name onto a property, so the
 * name in the attribute, not the property name, must match the query's column. GetPatientDetails
 * then trims, parses and maps these values onto PatientDetails.
 */
using Newtonsoft.Json;

namespace App.Data
{
    /// <summary>
    /// Most string fields start as empty strings, so a column missing from the JSON leaves ""
    /// rather than null. ModifiedTimestamp has no initializer and starts as null.
    /// </summary>
    [JsonObject]
    class PatientRecord2
    {
        /// <summary>
        /// The id is kept as text and copied as it stands into PatientDetails.PatientId.
        /// </summary>
        [JsonProperty(PropertyName = "patient_id")]
        public string PatientId { get { return _PatientId; } set { _PatientId = value; } }

        [JsonProperty(PropertyName = "first_name")]
        public string FirstName { get { return _FirstName; } set { _FirstName = value; } }

        [JsonProperty(PropertyName = "last_name")]
        public string LastName { get { return _LastName; } set { _LastName = value; } }

        [JsonProperty(PropertyName = "email")]
        public string Email { get { return _Email; } set { _Email = value; } }

        [JsonProperty(PropertyName = "home_phone")]
        public string HomePhone { get { return _HomePhone; } set { _HomePhone = value; } }

        [JsonProperty(PropertyName = "mobile_phone")]
        public string MobilePhone { get { return _MobilePhone; } set { _MobilePhone = value; } }

        [JsonProperty(PropertyName = "work_phone")]
        public string WorkPhone { get { return _WorkPhone; } set { _WorkPhone = value; } }

        [JsonProperty(PropertyName = "other_phone")]
        public string OtherPhone { get { return _OtherPhone; } set { _OtherPhone = value; } }

        [JsonProperty(PropertyName = "address_line1")]
        public string AddressLine1 { get { return _AddressLine1; } set { _AddressLine1 = value; } }

        [JsonProperty(PropertyName = "address_line2")]
        public string AddressLine2 { get { return _AddressLine2; } set { _AddressLine2 = value; } }

        [JsonProperty(PropertyName = "city")]
        public string City { get { return _City; } set { _City = value; } }

        [JsonProperty(PropertyName = "state")]
        public string State { get { return _State; } set { _State = value; } }

        [JsonProperty(PropertyName = "zipcode")]
        public string ZipCode { get { return _ZipCode; } set { _ZipCode = value; } }

        [JsonProperty(PropertyName = "last_visit_date")]
        public string LastVisitDate { get { return _LastVisitDate; } set { _LastVisitDate = value; } }

        /// <summary>
        /// A value that Json.NET cannot convert to PatientStatus makes deserialization throw, and
        /// the calling search then fails as a whole. GetPatientDetails compares this value with
        /// Deleted and Inactive.
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public PatientStatus Status { get { return _Status; } set { _Status = value; } }

        /// <summary>
        /// GetPatientDetails compares this value for equality with three flag values to set Dnc.
        /// </summary>
        [JsonProperty(PropertyName = "privacy_flags")]
        public PrivacyFlags PrivacyFlags { get { return _PrivacyFlags; } set { _PrivacyFlags = value; } }

        [JsonProperty(PropertyName = "pri_provider_id")]
        public string PriProviderId { get { return _PriProviderId; } set { _PriProviderId = value; } }

        [JsonProperty(PropertyName = "birth_date")]
        public string BirthDate { get { return _BirthDate; } set { _BirthDate = value; } }

        /// <summary>
        /// Kept as text; GetPatientDetails parses it and converts it to UTC. When the JSON does not
        /// supply it, it stays null, TryParse fails, and LastModifiedUtc stays unset.
        /// </summary>
        [JsonProperty(PropertyName = "modifiedtimestamp")]
        public string ModifiedTimestamp { get { return _ModifiedTimestamp; } set { _ModifiedTimestamp = value; } }

        /// <summary>
        /// With no initializer, these enum fields start at their default value when a column is
        /// absent.
        /// </summary>
        private PatientStatus _Status;
        private PrivacyFlags _PrivacyFlags;
        private string _ModifiedTimestamp;
        private string _PatientId = string.Empty;
        private string _FirstName = string.Empty;
        private string _LastName = string.Empty;
        private string _Email = string.Empty;
        private string _HomePhone = string.Empty;
        private string _MobilePhone = string.Empty;
        private string _WorkPhone = string.Empty;
        private string _OtherPhone = string.Empty;
        private string _AddressLine1 = string.Empty;
        private string _AddressLine2 = string.Empty;
        private string _City = string.Empty;
        private string _State = string.Empty;
        private string _ZipCode = string.Empty;
        private string _LastVisitDate = string.Empty;
        private string _PriProviderId = string.Empty;
        private string _BirthDate = string.Empty;
    }
}
