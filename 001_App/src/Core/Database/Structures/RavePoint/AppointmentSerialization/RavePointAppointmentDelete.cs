/*
 * Builds the AppointmentDelete element for a deleted appointment, carrying only the inherited
 * AppointmentId. A null record yields null, and no other fields are copied.
 */
using App.Data;
using System.Xml.Serialization;

namespace Core.Database.Structures.RavePoint.AppointmentSerialization
{
    [XmlRoot(ElementName = "AppointmentDelete")]
    public class RavePointAppointmentDelete : RavePointAppointment
    {
        internal static RavePointAppointmentDelete FromRecord(IntegrationMessages.AppointmentDetails appointment)
        {
            if (appointment == null)
            {
                return null;
            }
            var ravePointAppointment = new RavePointAppointmentDelete
            {
                AppointmentId = appointment.ApptId
            };

            return ravePointAppointment;
        }
    }
}
