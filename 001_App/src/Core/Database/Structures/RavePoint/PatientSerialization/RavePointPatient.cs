/*
 * Base for patient XML entries, so every add or delete entry carries PmPatientId, empty until set.
 */
using System.Xml.Serialization;

namespace Core.Database.Structures.RavePoint.PatientSerialization {
   public abstract class RavePointPatient {
      protected const string TextPref = "T";
      #region Data
      [XmlElement(ElementName = "PmPatientId")]
      public string PmPatientId { get; set; } = string.Empty;
      #endregion
   }
}
