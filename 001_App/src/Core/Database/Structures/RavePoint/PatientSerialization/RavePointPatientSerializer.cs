/*
 * Root of the patient XML document, holding a header and a Patients array, both created in the
 * constructor so entries can be added at once.
 */
using System.Collections;
using System.Reflection;
using System.Xml.Serialization;
using Core.Database.Structures;

namespace Core.Database.Structures.RavePoint.PatientSerialization {
   [Obfuscation(Exclude = true)]
   [XmlRoot(ElementName = "RoverPmApi")]
   public class RavePointPatientSerializer {
      #region Constructor

      public RavePointPatientSerializer() {
         this.Header = new RavePointPatientFileHeader();
         this.Patients = new ArrayList();
      }

      #endregion

      #region Properties
      [XmlElement(ElementName = "Header")] public RavePointPatientFileHeader Header { get; set; }
      #endregion

      #region Arrays
      /// <summary>
      /// Each item's runtime type picks its element name, PatientAdd or PatientDelete; items of any
      /// other type can't be serialized.
      /// </summary>
      [XmlArray(ElementName = "Patients")]
      [XmlArrayItem(ElementName = "PatientAdd", Type = typeof(RavePointPatientAdd))]
      [XmlArrayItem(ElementName = "PatientDelete", Type = typeof(RavePointPatientDelete))]
      public ArrayList Patients { get; set; }
      #endregion
      
   }
}
