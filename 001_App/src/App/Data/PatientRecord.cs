/*
 * Holds one patient's details as a mutable record whose properties Json.NET maps to snake_case
 * keys such as patient_id and zipcode through JsonProperty attributes, so the C# names never
 * appear in the JSON. Every value except the deletion flag is text, dates included, and each
 * property only reads or writes its backing field.
 */
using Newtonsoft.Json;

namespace App.Data
{
    internal class PatientRecord
    {
        /// <summary>
        /// Text fields start as empty strings. A new record, or one deserialized from JSON that
        /// omits a key, therefore yields empty strings rather than null for those properties.
        /// </summary>
        private string patientId = string.Empty;
        private string firstName = string.Empty;
        private string lastName = string.Empty;
        private string emailAddress = string.Empty;
        private string homePhone = string.Empty;
        private string cellPhone = string.Empty;
        private string workPhone = string.Empty;
        private string address1 = string.Empty;
        private string address2 = string.Empty;
        private string city = string.Empty;
        private string state = string.Empty;
        private string zipCode = string.Empty;
        private string lastDateSeen = string.Empty;
        private string status = string.Empty;
        private string deathIndicator = string.Empty;
        private string preferredDentist = string.Empty;
        private string birthDate = string.Empty;

        /// <summary>
        /// Defaults to false and is written as a JSON boolean under was_deleted, the only
        /// non-string value in the record.
        /// </summary>
        private bool wasDeleted;

        /// <summary>
        /// Unlike the other text fields this one has no initializer, so it stays null until set or
        /// deserialized.
        /// </summary>
        private string lastModified;

        [JsonProperty(PropertyName = "patient_id")]
        public string PatientId
        {
            get { return patientId; }
            set { patientId = value; }
        }

        [JsonProperty(PropertyName = "first_name")]
        public string FirstName
        {
            get { return firstName; }
            set { firstName = value; }
        }

        [JsonProperty(PropertyName = "last_name")]
        public string LastName
        {
            get { return lastName; }
            set { lastName = value; }
        }

        [JsonProperty(PropertyName = "email_address")]
        public string EmailAddress
        {
            get { return emailAddress; }
            set { emailAddress = value; }
        }

        [JsonProperty(PropertyName = "home_phone")]
        public string HomePhone
        {
            get { return homePhone; }
            set { homePhone = value; }
        }

        [JsonProperty(PropertyName = "cell_phone")]
        public string CellPhone
        {
            get { return cellPhone; }
            set { cellPhone = value; }
        }

        [JsonProperty(PropertyName = "work_phone")]
        public string WorkPhone
        {
            get { return workPhone; }
            set { workPhone = value; }
        }

        [JsonProperty(PropertyName = "address_1")]
        public string Address1
        {
            get { return address1; }
            set { address1 = value; }
        }

        [JsonProperty(PropertyName = "address_2")]
        public string Address2
        {
            get { return address2; }
            set { address2 = value; }
        }

        [JsonProperty(PropertyName = "city")]
        public string City
        {
            get { return city; }
            set { city = value; }
        }

        [JsonProperty(PropertyName = "state")]
        public string State
        {
            get { return state; }
            set { state = value; }
        }

        /// <summary>
        /// The key is zipcode with no underscore, unlike address_1 and address_2, and incoming JSON
        /// must use that spelling for the value to bind.
        /// </summary>
        [JsonProperty(PropertyName = "zipcode")]
        public string ZipCode
        {
            get { return zipCode; }
            set { zipCode = value; }
        }

        /// <summary>
        /// Stored as whatever string the source supplies; nothing here parses or checks it as a
        /// date.
        /// </summary>
        [JsonProperty(PropertyName = "last_date_seen")]
        public string LastDateSeen
        {
            get { return lastDateSeen; }
            set { lastDateSeen = value; }
        }

        [JsonProperty(PropertyName = "status")]
        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        [JsonProperty(PropertyName = "death_indicator")]
        public string DeathIndicator
        {
            get { return deathIndicator; }
            set { deathIndicator = value; }
        }

        [JsonProperty(PropertyName = "preferred_dentist")]
        public string PreferredDentist
        {
            get { return preferredDentist; }
            set { preferredDentist = value; }
        }

        /// <summary>
        /// Also kept as raw text, so the birth date's format is whatever the producer sent.
        /// </summary>
        [JsonProperty(PropertyName = "birth_date")]
        public string BirthDate
        {
            get { return birthDate; }
            set { birthDate = value; }
        }

        [JsonProperty(PropertyName = "was_deleted")]
        public bool WasDeleted
        {
            get { return wasDeleted; }
            set { wasDeleted = value; }
        }

        /// <summary>
        /// Serialized as null when never set, since the backing field has no initializer.
        /// </summary>
        [JsonProperty(PropertyName = "last_modified")]
        public string LastModified
        {
            get { return lastModified; }
            set { lastModified = value; }
        }
    }
}
