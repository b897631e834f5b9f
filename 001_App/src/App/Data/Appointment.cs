/*
 * Holds one appointment record as it passes through JSON. Json.NET binds each public property to a
 * fixed snake_case key, so a payload such as {"appointment_id": "...", "start_hour": "9"} fills
 * the matching private field through the property setter. Every property only passes its value to
 * and from its backing field, with no checks, parsing or shared state, so values leave exactly as
 * they arrived. Dates, times, length and identifiers all stay strings; only the broken and deleted
 * markers are booleans.
 */
using Newtonsoft.Json;


namespace App.Data
{

    /// <summary>
    /// With no arguments this keeps opt-out member serialization, so every public property is read
    /// and written unless excluded. The private fields are reached only through their properties.
    /// </summary>
    [JsonObject]
    class Appointment
    {
        /// <summary>
        /// String fields start as null, and Json.NET skips keys missing from the payload, so an
        /// absent key leaves its property null after deserialization.
        /// </summary>
        private string appointmentId;
        private string appointmentDate;
        /// <summary>
        /// Hour and minute are separate strings. Nothing here joins them into a time or checks
        /// their range, so callers must parse and validate them.
        /// </summary>
        private string startHour;
        private string startMinute;
        /// <summary>
        /// Kept as text, so any arithmetic on the length needs a parse first.
        /// </summary>
        private string length;
        /// <summary>
        /// Defaults to false, so a payload without "broken" reads as not broken.
        /// </summary>
        private bool broken;
        /// <summary>
        /// Stored independently of broken; nothing here keeps the flag and this date consistent.
        /// </summary>
        private string brokenDate;
        private string statusId;
        /// <summary>
        /// Its JSON shape under "appt_flag" is decided by the AppointmentFlag type, not by this
        /// class.
        /// </summary>
        private AppointmentFlag apptFlag;
        private string providerId;
        private string productionType;
        private string operatoryId;
        private string reason;
        private string patientId;
        /// <summary>
        /// Stored beside firstName and lastName with nothing deriving one from the others, so the
        /// full name and the parts can disagree.
        /// </summary>
        private string patientName;
        /// <summary>
        /// Kept alongside the four specific phone fields below; no code here picks or copies
        /// between them.
        /// </summary>
        private string patientPhone;
        private string firstName;
        private string lastName;
        private string homePhone;
        private string mobilePhone;
        private string workPhone;
        private string otherPhone;
        private string email;
        private string birthDate;
        /// <summary>
        /// Defaults to false, so only an explicit true in the payload marks the record deleted.
        /// </summary>
        private bool wasDeleted;
        /// <summary>
        /// Kept as a string, so ordering or comparing timestamps needs parsing by the caller.
        /// </summary>
        private string modifiedTimeStamp;

        /// <summary>
        /// PropertyName pins the wire key, so renaming the C# property leaves the JSON format
        /// unchanged. Editing this string changes the key every producer and consumer must use.
        /// </summary>
        [JsonProperty(PropertyName = "appointment_id")]
        public string AppointmentId
        {
            get
            {
                return this.appointmentId;
            }
            set
            {
                this.appointmentId = value;
            }
        }

        [JsonProperty(PropertyName = "appointment_date")]
        public string AppointmentDate
        {
            get
            {
                return this.appointmentDate;
            }
            set
            {
                this.appointmentDate = value;
            }
        }

        [JsonProperty(PropertyName = "start_hour")]
        public string StartHour
        {
            get
            {
                return this.startHour;
            }
            set
            {
                this.startHour = value;
            }
        }

        [JsonProperty(PropertyName = "start_minute")]
        public string StartMinute
        {
            get
            {
                return this.startMinute;
            }
            set
            {
                this.startMinute = value;
            }
        }

        [JsonProperty(PropertyName = "length")]
        public string Length
        {
            get
            {
                return this.length;
            }
            set
            {
                this.length = value;
            }
        }

        /// <summary>
        /// Being a non-nullable bool, a JSON null under "broken" cannot convert and makes Json.NET
        /// throw during deserialization rather than default to false.
        /// </summary>
        [JsonProperty(PropertyName = "broken")]
        public bool Broken
        {
            get
            {
                return this.broken;
            }
            set
            {
                this.broken = value;
            }
        }

        [JsonProperty(PropertyName = "broken_date")]
        public string BrokenDate
        {
            get
            {
                return this.brokenDate;
            }
            set
            {
                this.brokenDate = value;
            }
        }

        [JsonProperty(PropertyName = "status_id")]
        public string StatusId
        {
            get
            {
                return this.statusId;
            }
            set
            {
                this.statusId = value;
            }
        }

        /// <summary>
        /// The only property whose value is a nested type rather than a string or bool. Its
        /// contents are serialized by Json.NET using that type's own members.
        /// </summary>
        [JsonProperty(PropertyName = "appt_flag")]
        public AppointmentFlag ApptFlag
        {
            get
            {
                return this.apptFlag;
            }
            set
            {
                this.apptFlag = value;
            }
        }

        [JsonProperty(PropertyName = "provider_id")]
        public string ProviderId
        {
            get
            {
                return this.providerId;
            }
            set
            {
                this.providerId = value;
            }
        }

        [JsonProperty(PropertyName = "production_type")]
        public string ProductionType
        {
            get
            {
                return this.productionType;
            }
            set
            {
                this.productionType = value;
            }
        }

        [JsonProperty(PropertyName = "operatory_id")]
        public string OperatoryId
        {
            get
            {
                return this.operatoryId;
            }
            set
            {
                this.operatoryId = value;
            }
        }

        [JsonProperty(PropertyName = "reason")]
        public string Reason
        {
            get
            {
                return this.reason;
            }
            set
            {
                this.reason = value;
            }
        }

        [JsonProperty(PropertyName = "patient_id")]
        public string PatientId
        {
            get
            {
                return this.patientId;
            }
            set
            {
                this.patientId = value;
            }
        }

        /// <summary>
        /// Maps "patient_name" independently of "first_name" and "last_name", so a payload may
        /// carry either form or both.
        /// </summary>
        [JsonProperty(PropertyName = "patient_name")]
        public string PatientName
        {
            get
            {
                return this.patientName;
            }
            set
            {
                this.patientName = value;
            }
        }

        [JsonProperty(PropertyName = "patient_phone")]
        public string PatientPhone
        {
            get
            {
                return this.patientPhone;
            }
            set
            {
                this.patientPhone = value;
            }
        }

        [JsonProperty(PropertyName = "first_name")]
        public string FirstName
        {
            get
            {
                return this.firstName;
            }
            set
            {
                this.firstName = value;
            }
        }

        [JsonProperty(PropertyName = "last_name")]
        public string LastName
        {
            get
            {
                return this.lastName;
            }
            set
            {
                this.lastName = value;
            }
        }

        [JsonProperty(PropertyName = "home_phone")]
        public string HomePhone
        {
            get
            {
                return this.homePhone;
            }
            set
            {
                this.homePhone = value;
            }
        }

        [JsonProperty(PropertyName = "mobile_phone")]
        public string MobilePhone
        {
            get
            {
                return this.mobilePhone;
            }
            set
            {
                this.mobilePhone = value;
            }
        }

        [JsonProperty(PropertyName = "work_phone")]
        public string WorkPhone
        {
            get
            {
                return this.workPhone;
            }
            set
            {
                this.workPhone = value;
            }
        }

        [JsonProperty(PropertyName = "other_phone")]
        public string OtherPhone
        {
            get
            {
                return this.otherPhone;
            }
            set
            {
                this.otherPhone = value;
            }
        }

        [JsonProperty(PropertyName = "email")]
        public string Email
        {
            get
            {
                return this.email;
            }
            set
            {
                this.email = value;
            }
        }

        [JsonProperty(PropertyName = "birth_date")]
        public string BirthDate
        {
            get
            {
                return this.birthDate;
            }
            set
            {
                this.birthDate = value;
            }
        }

        /// <summary>
        /// Like Broken, a JSON null here cannot convert to bool and fails the whole
        /// deserialization.
        /// </summary>
        [JsonProperty(PropertyName = "was_deleted")]
        public bool WasDeleted
        {
            get
            {
                return this.wasDeleted;
            }
            set
            {
                this.wasDeleted = value;
            }
        }

        /// <summary>
        /// Last mapped key; any new field follows the same pattern of private field, pass-through
        /// property and an explicit PropertyName.
        /// </summary>
        [JsonProperty(PropertyName = "modified_time_stamp")]
        public string ModifiedTimeStamp
        {
            get
            {
                return this.modifiedTimeStamp;
            }
            set
            {
                this.modifiedTimeStamp = value;
            }
        }

    }

}
