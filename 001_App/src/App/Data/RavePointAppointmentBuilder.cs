/*
 * Collects appointment details into one RavePointAppointmentSerializer document and renders it as
 * XML. Records flagged as deleted become delete entries holding only the id, and all others become
 * full add entries. Each call appends to the same list and nothing clears it. Set the account id
 * and add every record before calling ToXml; repeated records are kept as duplicates.
 */
using System.Collections.Generic;
using Core.Database.Structures.RavePoint.AppointmentSerialization;
using Core.Utilities;

namespace App.Data
{
    internal class RavePointAppointmentBuilder : AppointmentWriterBase
    {
        private readonly RavePointAppointmentSerializer _ravePointAppointmentSerializer;

        public RavePointAppointmentBuilder()
        {
            _ravePointAppointmentSerializer = new RavePointAppointmentSerializer();
        }

        public string GetAccountId()
        {
            return Appointments.Header.PmAccountId;
        }

        public void SetAccountId(string accountId)
        {
            Appointments.Header.PmAccountId = accountId;
        }

        private RavePointAppointmentSerializer Appointments => _ravePointAppointmentSerializer;

        /// <summary>
        /// A null collection is ignored; items are appended in enumeration order.
        /// </summary>
        public void AddRecords(IEnumerable<IntegrationMessages.AppointmentDetails> appointments)
        {
            if (appointments == null) return;

            foreach (var appointment in appointments)
            {
                Add(appointment);
            }
        }

        public string ToXml()
        {
            return XmlSerialization<RavePointAppointmentSerializer>.ToXml(Appointments);
        }

        /// <summary>
        /// Null items are dropped here so the list never holds a null entry.
        /// </summary>
        private void Add(IntegrationMessages.AppointmentDetails appointment)
        {
            if (appointment == null) return;

            if (appointment.WasDeleted)
            {
                Appointments.Appointments.Add(RavePointAppointmentDelete.FromRecord(appointment));
            }
            else
            {
                Appointments.Appointments.Add(RavePointAppointmentAdd.FromRecord(appointment));
            }
        }
    }
}
