/*
 * Defines the full patient entry and the mapping that fills it from an integration patient record.
 * FromRecord copies most fields one to one and turns the three flags into 1 or 0. It sets the
 * voice/text preference from the same resource string for every patient and picks a single phone
 * number.
 */
using System.Xml.Serialization;
using App.Data;
using nj;

namespace Core.Database.Structures.RavePoint.PatientSerialization {
   /// <summary>
   /// XmlRoot names the element only when an entry is serialized on its own; inside the
   /// serializer's Patients array, the element name comes from its XmlArrayItem.
   /// </summary>
   [XmlRoot(ElementName = "PatientAdd")]
   public class RavePointPatientAdd : RavePointPatient {
      #region Data
      [XmlElement(ElementName = "PatientFirstName")]
      public string PatientFirstName { get; set; } = string.Empty;
      [XmlElement(ElementName = "PatientLastName")]
      public string PatientLastName { get; set; } = string.Empty;
      [XmlElement(ElementName = "PhoneNum")]
      public string PhoneNum { get; set; } = string.Empty;
      [XmlElement(ElementName = "VoiceTextPreference")]
      public string VoiceTextPreference { get; set; } = string.Empty;
      [XmlElement(ElementName = "EmailAddress")]
      public string EmailAddress { get; set; } = string.Empty;
      [XmlElement(ElementName = "PreferredLanguage")]
      public string PreferredLanguage { get; set; } = string.Empty;
      /// <summary>
      /// Stored as int, so the XML holds 1 or 0 rather than true or false.
      /// </summary>
      [XmlElement(ElementName = "Inactive")]
      public int Inactive { get; set; }
      [XmlElement(ElementName = "Deceased")]
      public int Deceased { get; set; }
      [XmlElement(ElementName = "DateOfBirth")]
      public string DateOfBirth { get; set; } = string.Empty;
      [XmlElement(ElementName = "Address1")]
      public string Address1 { get; set; } = string.Empty;
      [XmlElement(ElementName = "Address2")]
      public string Address2 { get; set; } = string.Empty;
      [XmlElement(ElementName = "City")]
      public string City { get; set; } = string.Empty;
      [XmlElement(ElementName = "State")]
      public string State { get; set; } = string.Empty;
      [XmlElement(ElementName = "Zip")]
      public string Zip { get; set; } = string.Empty;
      [XmlElement(ElementName = "PaymentType")]
      public string PaymentType { get; set; } = string.Empty;
      [XmlElement(ElementName = "DoNotContact")]
      public int DoNotContact { get; set; }
      [XmlElement(ElementName = "AssignedDoctorId")]
      public string AssignedDoctorId { get; set; } = string.Empty;
      [XmlElement(ElementName = "BranchId")]
      public string BranchId { get; set; } = string.Empty;
      [XmlElement(ElementName = "LastAppointment")]
      public string LastAppointment { get; set; } = string.Empty;
      #endregion

      /// <summary>
      /// Returns null for null input. Mapped values replace the empty-string defaults, so a null
      /// field in the record leaves the matching property null.
      /// </summary>
      internal static RavePointPatientAdd FromRecord(IntegrationMessages.PatientDetails patient) {
         if (patient == null) {
            return null;
         }

         var result = new RavePointPatientAdd {
            PmPatientId = patient.PatientId,
            PatientFirstName = patient.FirstName,
            PatientLastName = patient.LastName,
            VoiceTextPreference = ResourceStrings.ig(),
            EmailAddress = patient.Email,
            PreferredLanguage = patient.Language,
            Inactive = patient.Inactive ? 1 : 0,
            Deceased = patient.Deceased ? 1 : 0,
            DateOfBirth = patient.BirthDate,
            Address1 = patient.Address1,
            Address2 = patient.Address2,
            City = patient.City,
            State = patient.State,
            Zip = patient.Zip,
            PaymentType = patient.PaymentType,
            DoNotContact = patient.Dnc ? 1 : 0,
            AssignedDoctorId = patient.ProviderId,
            LastAppointment = patient.MostRecentVisitUtc
         };

         // Phone priority is cell, then home, then work: with an empty CellPhone and HomePhone
         // 555-0100, the entry gets 555-0100. The work phone is taken whenever the first two are
         // null or empty, even if it is empty too.
         if (!string.IsNullOrEmpty(patient.CellPhone)) {
            result.PhoneNum = patient.CellPhone;
         }
         else if (!string.IsNullOrEmpty(patient.HomePhone)) {
            result.PhoneNum = patient.HomePhone;
         }
         else {
            result.PhoneNum = patient.WorkPhone;
         }

         result.BranchId = patient.BranchId;
         return result;
      }
   }
}
