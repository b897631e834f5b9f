/*
 * Delete entry carrying only PmPatientId; FromRecord returns null for null input and otherwise
 * copies just the record's PatientId.
 */
using System.Xml.Serialization;
using App.Data;

namespace Core.Database.Structures.RavePoint.PatientSerialization {
   [XmlRoot(ElementName = "PatientDelete")]
   public class RavePointPatientDelete : RavePointPatient {
      internal static RavePointPatientDelete FromRecord(IntegrationMessages.PatientDetails patient) {
         if (patient == null) {
            return null;
         }

         return new RavePointPatientDelete { PmPatientId = patient.PatientId };
      }
   }
}
