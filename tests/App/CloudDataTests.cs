using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using App.Data;
using Core.Database.Structures.RavePoint.PatientSerialization;
using Core.Utilities;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The rules under the cloud commands that need no SQL: result tables to records, records to
    /// the appointment and patient files.
    /// </summary>
    public class CloudDataTests
    {
        /// <summary>
        /// No rows give null; one row gives an object, which the searches wrap into a list; more
        /// rows give an array. Quotes and backslashes in values come through.
        /// </summary>
        [Theory]
        [InlineData(typeof(DentrixPatientService))]
        [InlineData(typeof(VersionedDatabaseConnector))]
        public void ResultTablesBecomeTheRecordsTheSearchesRead(Type gateway)
        {
            object instance = FormatterServices.GetUninitializedObject(gateway);
            MethodInfo convert = gateway.GetMethod("ConvertDatabaseResponseToJson", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<DataTable, List<Appointment>> read = table => JsonConvert.DeserializeObject<List<Appointment>>(CoreCommon.NormalizePath((string)convert.Invoke(instance, new object[] { table })));
            var rows = new DataTable();
            rows.Columns.Add("appointment_id");
            rows.Columns.Add("reason");
            Assert.Null(convert.Invoke(instance, new object[] { rows }));
            rows.Rows.Add("7", "a \"loose\" C:\\crown");
            Assert.Equal("a \"loose\" C:\\crown", read(rows).Single().Reason);
            rows.Rows.Add("8", "check-up");
            Assert.Equal(new[] { "7", "8" }, read(rows).Select(appointment => appointment.AppointmentId));
        }

        /// <summary>
        /// One add per live appointment (first phone found, start split into date and time), one
        /// delete with the id alone per deleted one, nulls skipped, under the account's header,
        /// without declaration or namespaces.
        /// </summary>
        [Fact]
        public void AppointmentFileHoldsAnAddOrADeletePerRecord()
        {
            var builder = new RavePointAppointmentBuilder();
            builder.SetAccountId("account-7");
            builder.AddRecords(new[]
            {
                new IntegrationMessages.AppointmentDetails { ApptId = "7", PatientId = "42", HomePhone = "555-0101", WorkPhone = "555-0102", StartDateTime = "2026-03-05T14:07:00", DurationMins = 45 },
                null,
                new IntegrationMessages.AppointmentDetails { ApptId = "8", PatientId = "43", WasDeleted = true }
            });
            string xml = builder.ToXml();
            Assert.DoesNotContain("<?xml", xml);
            Assert.DoesNotContain("xmlns", xml);
            XElement root = XElement.Parse(xml);
            Assert.Equal("account-7", (string)root.Element("Header").Element("PmAccountId"));
            XElement[] records = root.Element("Appointments").Elements().ToArray();
            Assert.Equal(new[] { "AppointmentAdd", "AppointmentDelete" }, records.Select(record => record.Name.LocalName));
            Assert.Equal(new[] { "7", "42", "555-0101", "03/05/2026", "14:07:00", "45", "minutes" },
                new[] { "AppointmentId", "PatientId", "PhoneNum", "AppointmentDate", "AppointmentTime", "ApptDurationQuantity", "ApptDurationUnits" }.Select(name => (string)records[0].Element(name)));
            Assert.Equal("<AppointmentId>8</AppointmentId>", string.Concat(records[1].Elements()));
        }

        /// <summary>
        /// One add per live patient (flags as 1 or 0, work phone when no other), one delete with the
        /// id alone per deleted one; a null file serializes to nothing.
        /// </summary>
        [Fact]
        public void PatientFileHoldsAnAddOrADeletePerPatient()
        {
            var builder = new PatientFileBuilder { AccountId = "account-7" };
            builder.AddRecords(new[]
            {
                new IntegrationMessages.PatientDetails { PatientId = "42", FirstName = "Ann", WorkPhone = "555-0102", Inactive = true, Dnc = true },
                new IntegrationMessages.PatientDetails { PatientId = "43", WasDeleted = true }
            });
            XElement root = XElement.Parse(builder.ToXml());
            Assert.Equal("account-7", (string)root.Element("Header").Element("PmAccountId"));
            XElement[] records = root.Element("Patients").Elements().ToArray();
            Assert.Equal(new[] { "PatientAdd", "PatientDelete" }, records.Select(record => record.Name.LocalName));
            Assert.Equal(new[] { "42", "Ann", "555-0102", "1", "0", "1" },
                new[] { "PmPatientId", "PatientFirstName", "PhoneNum", "Inactive", "Deceased", "DoNotContact" }.Select(name => (string)records[0].Element(name)));
            Assert.Equal("<PmPatientId>43</PmPatientId>", string.Concat(records[1].Elements()));
            Assert.Equal(string.Empty, XmlSerialization<RavePointPatientSerializer>.ToXml(null));
        }
    }
}
