/*
 * Maps one appointment-details record onto an AppointmentAdd XML element. The public string
 * properties are the elements XmlSerializer writes, and every backing field starts as an empty
 * string, so a property left alone is written as an empty element. FromRecord copies identity and
 * name fields, picks the first non-empty phone number and splits the start time into separately
 * formatted date and time strings. It also takes several fixed values from ResourceStrings. Values
 * copied straight from the record may be null, and the serializer leaves null string elements out
 * entirely.
 */
using App.Data;
using nj;
using System;
using System.Xml.Serialization;

namespace Core.Database.Structures.RavePoint.AppointmentSerialization
{
    [XmlRoot(ElementName = "AppointmentAdd")]
    public class RavePointAppointmentAdd : RavePointAppointment
    {
        private string _recurringApptSequenceId = String.Empty;
        private string _recurringApptInstanceId = String.Empty;
        private string _patientId = String.Empty;
        private string _patientFirstName = String.Empty;
        private string _patientLastName = String.Empty;
        private string _phoneNum = String.Empty;
        private string _preferredLanguage = String.Empty;
        private string _voiceTextPreference = string.Empty;
        private string _jobType = String.Empty;
        private string _appointmentDate = String.Empty;
        private string _appointmentTime = String.Empty;
        private string _branchId = String.Empty;
        private string _doctorId = String.Empty;
        private string _locationId = String.Empty;
        private string _procedureId = String.Empty;
        private string _patientEmailAddress = String.Empty;
        private string _otherInfo = String.Empty;
        private string _optGroupId = String.Empty;
        private string _skipReason = String.Empty;
        private string _apptDurationUnits = String.Empty;
        private string _apptDurationQuantity = String.Empty;
        private string _apptReason = String.Empty;
        private string _calendarId = String.Empty;
        private string _dateOfBirth = String.Empty;

        [XmlElement(ElementName = "RecurringApptSequenceId")]
        public string RecurringApptSequenceId
        {
            get { return _recurringApptSequenceId; }
            set { _recurringApptSequenceId = value; }
        }

        [XmlElement(ElementName = "RecurringApptInstanceId")]
        public string RecurringApptInstanceId
        {
            get { return _recurringApptInstanceId; }
            set { _recurringApptInstanceId = value; }
        }

        [XmlElement(ElementName = "PatientId")]
        public string PatientId
        {
            get { return _patientId; }
            set { _patientId = value; }
        }

        [XmlElement(ElementName = "PatientFirstName")]
        public string PatientFirstName
        {
            get { return _patientFirstName; }
            set { _patientFirstName = value; }
        }

        [XmlElement(ElementName = "PatientLastName")]
        public string PatientLastName
        {
            get { return _patientLastName; }
            set { _patientLastName = value; }
        }

        [XmlElement(ElementName = "PhoneNum")]
        public string PhoneNum
        {
            get { return _phoneNum; }
            set { _phoneNum = value; }
        }

        [XmlElement(ElementName = "VoiceTextPreference")]
        public string VoiceTextPreference
        {
            get { return _voiceTextPreference; }
            set { _voiceTextPreference = value; }
        }

        [XmlElement(ElementName = "JobType")]
        public string JobType
        {
            get { return _jobType; }
            set { _jobType = value; }
        }

        [XmlElement(ElementName = "AppointmentDate")]
        public string AppointmentDate
        {
            get { return _appointmentDate; }
            set { _appointmentDate = value; }
        }

        [XmlElement(ElementName = "AppointmentTime")]
        public string AppointmentTime
        {
            get { return _appointmentTime; }
            set { _appointmentTime = value; }
        }

        /// <summary>
        /// Declared after AppointmentTime, so PreferredLanguage is emitted after it even though its
        /// backing field sits earlier. XmlSerializer follows the reflected property order, which in
        /// practice is declaration order, so moving properties reorders the elements.
        /// </summary>
        [XmlElement(ElementName = "PreferredLanguage")]
        public string PreferredLanguage
        {
            get { return _preferredLanguage; }
            set { _preferredLanguage = value; }
        }

        [XmlElement(ElementName = "BranchId")]
        public string BranchId
        {
            get { return _branchId; }
            set { _branchId = value; }
        }

        [XmlElement(ElementName = "DoctorId")]
        public string DoctorId
        {
            get { return _doctorId; }
            set { _doctorId = value; }
        }

        [XmlElement(ElementName = "LocationId")]
        public string LocationId
        {
            get { return _locationId; }
            set { _locationId = value; }
        }

        [XmlElement(ElementName = "ProcedureId")]
        public string ProcedureId
        {
            get { return _procedureId; }
            set { _procedureId = value; }
        }

        [XmlElement(ElementName = "PatientEmailAddress")]
        public string PatientEmailAddress
        {
            get { return _patientEmailAddress; }
            set { _patientEmailAddress = value; }
        }

        [XmlElement(ElementName = "OtherInfo")]
        public string OtherInfo
        {
            get { return _otherInfo; }
            set { _otherInfo = value; }
        }

        /// <summary>
        /// The element name is Opt_GroupId, with an underscore the property name lacks; the
        /// XmlElement name is what appears in the output.
        /// </summary>
        [XmlElement(ElementName = "Opt_GroupId")]
        public string OptGroupId
        {
            get { return _optGroupId; }
            set { _optGroupId = value; }
        }

        [XmlElement(ElementName = "SkipReason")]
        public string SkipReason
        {
            get { return _skipReason; }
            set { _skipReason = value; }
        }

        [XmlElement(ElementName = "ApptDurationUnits")]
        public string ApptDurationUnits
        {
            get { return _apptDurationUnits; }
            set { _apptDurationUnits = value; }
        }

        [XmlElement(ElementName = "ApptDurationQuantity")]
        public string ApptDurationQuantity
        {
            get { return _apptDurationQuantity; }
            set { _apptDurationQuantity = value; }
        }

        [XmlElement(ElementName = "ApptReason")]
        public string ApptReason
        {
            get { return _apptReason; }
            set { _apptReason = value; }
        }

        [XmlElement(ElementName = "CalendarId")]
        public string CalendarId
        {
            get { return _calendarId; }
            set { _calendarId = value; }
        }

        [XmlElement(ElementName = "DateOfBirth")]
        public string DateOfBirth
        {
            get { return _dateOfBirth; }
            set { _dateOfBirth = value; }
        }

        /// <summary>
        /// Returns null for a null record, otherwise a new object. AppointmentId is the member
        /// inherited from RavePointAppointment, and the remaining identity and name fields are
        /// copied unchanged, nulls included.
        /// </summary>
        internal static RavePointAppointmentAdd FromRecord(IntegrationMessages.AppointmentDetails appointment)
        {
            if (appointment == null)
            {
                return null;
            }
            var ravePointAppointment = new RavePointAppointmentAdd
            {
                AppointmentId = appointment.ApptId,
                RecurringApptSequenceId = appointment.RecurringApptSeqId,
                RecurringApptInstanceId = appointment.RecurringApptInstId,
                PatientId = appointment.PatientId,
                PatientFirstName = appointment.FirstName,
                PatientLastName = appointment.LastName
            };

            // The phone choice falls through cell, then home, then work. With an empty cell number
            // and a home number present, the home number is used. When cell and home are both null
            // or empty, the work number is copied whatever it holds, even if that is null or
            // empty.
            if (!string.IsNullOrEmpty(appointment.CellPhone))
            {
                ravePointAppointment.PhoneNum = appointment.CellPhone;
            }
            else if (!string.IsNullOrEmpty(appointment.HomePhone))
            {
                ravePointAppointment.PhoneNum = appointment.HomePhone;
            }
            else
            {
                ravePointAppointment.PhoneNum = appointment.WorkPhone;
            }

            // These two values do not come from the record; they come from ResourceStrings and are
            // the same for every appointment.
            ravePointAppointment.VoiceTextPreference = ResourceStrings.RingCentralVoiceTextPreference();
            ravePointAppointment.JobType = ResourceStrings.RingCentralJobType();

            // TryParse reads the start text with the current culture's rules. On success one
            // DateTime is formatted twice with the two resource formats, giving separate date and
            // time strings from the same instant. On failure both keep their empty defaults and
            // the appointment is still added, without a date or time.
            if (DateTime.TryParse(appointment.StartDateTime, out var result))
            {
                ravePointAppointment.AppointmentDate = result.ToString(ResourceStrings.RingCentralAppointmentDateFormat());
                ravePointAppointment.AppointmentTime = result.ToString(ResourceStrings.RingCentralAppointmentTimeFormat());
            }

            // Language, branch, other-info and group are set to empty explicitly. This matches
            // their defaults, so they are written as empty elements.
            ravePointAppointment.PreferredLanguage = string.Empty;
            ravePointAppointment.BranchId = string.Empty;
            ravePointAppointment.DoctorId = appointment.ProviderId;
            ravePointAppointment.LocationId = appointment.LocationId;
            // The appointment type id is written as ProcedureId, and the provider id just above is
            // written as DoctorId.
            ravePointAppointment.ProcedureId = appointment.ApptTypeId;
            ravePointAppointment.PatientEmailAddress = appointment.EmailAddress;
            ravePointAppointment.OtherInfo = string.Empty;
            ravePointAppointment.OptGroupId = string.Empty;
            // SkipReason carries the record's appointment status text unchanged.
            ravePointAppointment.SkipReason = appointment.ApptStatus;
            // The units come from ResourceStrings, while the quantity is the record's minutes
            // converted with ToString; a 30-minute appointment writes "30".
            ravePointAppointment.ApptDurationUnits = ResourceStrings.RingCentralAppointmentDurationUnits();
            ravePointAppointment.ApptDurationQuantity = appointment.DurationMins.ToString();
            ravePointAppointment.ApptReason = appointment.ApptReason;
            // Calendar and birth date are copied as given. Unlike the start time, the birth date
            // is not parsed or reformatted.
            ravePointAppointment.CalendarId = appointment.Calendar;
            ravePointAppointment.DateOfBirth = appointment.BirthDate;

            return ravePointAppointment;
        }
    }
}
