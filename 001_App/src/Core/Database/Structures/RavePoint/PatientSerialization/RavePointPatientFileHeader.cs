/*
 * Header element of the patient file; both values start null, and PatientFileBuilder sets only
 * PmAccountId through its AccountId property.
 */
using System.Xml.Serialization;
using Core.Database.Structures;

namespace Core.Database.Structures.RavePoint.PatientSerialization {
   [XmlRoot(ElementName = "Header")]
   public class RavePointPatientFileHeader {
      #region Data
      [XmlElement(ElementName = "PmAccountId")]
      public string PmAccountId { get; set; }
      [XmlElement(ElementName = "PmAccountName")]
      public string PmAccountName { get; set; }
      #endregion
   }
}
