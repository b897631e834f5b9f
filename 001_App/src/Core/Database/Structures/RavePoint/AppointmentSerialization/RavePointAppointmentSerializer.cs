/*
 * Defines the XML document the builder fills: a root element holding a Header with account id and
 * name, then an Appointments list. The constructor creates both up front, so callers can set
 * header values and append entries without null checks.
 */
using System.Collections;
using System.Xml.Serialization;

namespace Core.Database.Structures.RavePoint.AppointmentSerialization
{
    [XmlRoot(ElementName = "Header")]
    public class RavePointAppointmentFileHeader
    {
        private string _pmAccountId;
        private string _pmAccountName;

        [XmlElement(ElementName = "PmAccountId")]
        public string PmAccountId
        {
            get { return _pmAccountId; }
            set { _pmAccountId = value; }
        }

        [XmlElement(ElementName = "PmAccountName")]
        public string PmAccountName
        {
            get { return _pmAccountName; }
            set { _pmAccountName = value; }
        }
    }
}

namespace Core.Database.Structures.RavePoint.AppointmentSerialization
{
    [XmlRoot(ElementName = "RoverPmApi")]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class RavePointAppointmentSerializer
    {
        public RavePointAppointmentSerializer()
        {
            Header = new RavePointAppointmentFileHeader();
            Appointments = new ArrayList();
        }

        [XmlElement(ElementName = "Header")]
        public RavePointAppointmentFileHeader Header { get; set; }

        /// <summary>
        /// The list is untyped, but XmlSerializer knows only the two XmlArrayItem types and writes
        /// each entry as AppointmentAdd or AppointmentDelete according to its runtime type. Any
        /// other object in the list makes serialization throw.
        /// </summary>
        [XmlArray("Appointments")]
        [XmlArrayItem("AppointmentAdd", typeof(RavePointAppointmentAdd))]
        [XmlArrayItem("AppointmentDelete", typeof(RavePointAppointmentDelete))]
        public ArrayList Appointments { get; set; }
    }
}
