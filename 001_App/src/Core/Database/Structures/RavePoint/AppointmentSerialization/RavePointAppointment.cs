/*
 * Abstract base for appointment XML entries, with AppointmentId defaulting to empty and shared
 * constants; the formats give month/day/four-digit-year dates and 24-hour times.
 */
using System.Xml.Serialization;

namespace Core.Database.Structures.RavePoint.AppointmentSerialization {
   public abstract class RavePointAppointment {
	  #region Data
	  [XmlElement(ElementName = "AppointmentId")]
      public string AppointmentId { get; set; } = string.Empty;
	  #endregion

      #region Internal
      protected const string TextPref = "T";
      protected const string JobTypeAppt = "Appointment";
      protected const string Mins = "minutes";
      protected const string DateFormat = "MM/dd/yyyy";
      protected const string TimeFormat = "HH:mm:ss";
      #endregion
   }
}
