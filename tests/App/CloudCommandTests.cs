using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Agent;
using App.Data;
using Newtonsoft.Json.Linq;
using Xunit;
using static App.Data.IntegrationMessages.ResultStatuses;

namespace Tests.Service
{
    /// <summary>
    /// The cloud commands (J13-J18) sent through the hub stand-in to the started service, whose
    /// gateway is Dentrix over ODBC. Its SQL is hidden, so it reaches PostgreSQL as placeholders
    /// and is refused there: searches come back empty, writes fail.
    /// </summary>
    [Collection("Service")]
    public class CloudCommandTests : IClassFixture<CloudLinkFixture>
    {
        private readonly CloudLinkFixture link;

        public CloudCommandTests(CloudLinkFixture link)
        {
            this.link = link;
        }

        [Fact]
        public void HealthCheckReportsTheDatabaseAndItsState()
        {
            List<JObject> replies = link.Run("{command:'healthCheck'}");
            Assert.Equal(new[] { Received, Success }, Statuses(replies));
            JToken health = replies.Single(reply => (string)reply["command"] == "healthCheck")["health"];
            Assert.Equal("dentrix", (string)health["connectedDatabase"]);
            Assert.Equal("False", (string)health["databaseRunning"]);
        }

        /// <summary>
        /// Payments, refunds and card alerts are not written to Dentrix.
        /// </summary>
        [Theory]
        [InlineData("{command:'postPayment',data:{amount:'1250',transactionId:'t1',customFields:'42'}}")]
        [InlineData("{command:'postRefund',data:{amount:'250',transactionId:'t1',customFields:'42'}}")]
        [InlineData("{command:'createVaultedCardAlert',data:{patientId:'42'}}")]
        public void PaymentCommandsAreAnsweredAsFailed(string command)
        {
            Assert.Equal(new[] { Received, Failure }, Statuses(link.Run(command)));
        }

        /// <summary>
        /// Each pull builds its file under the account's header and puts it through the token API
        /// at the bucket, sub folder and name prefix it was given.
        /// </summary>
        [Theory]
        [InlineData("pullAllApptDetails", "Appointments")]
        [InlineData("pullDeltaApptDetails", "Appointments")]
        [InlineData("pullAllPatientDetails", "Patients")]
        [InlineData("pullDeltaPatientDetails", "Patients")]
        public void PullsUploadTheirFile(string command, string records)
        {
            List<JObject> replies = link.Run("{command:'" + command + "',data:{start_date_time_utc:'2026-01-01T00:00:00Z',take_cnt:50,"
                + "s3_destination:'exports',sub_folder:'sync/',file_name_prefix:'" + command + "_',merchant_account_uuid:'account-7'}}");
            Assert.Equal(new[] { Received, Success }, Statuses(replies));
            XElement file = XElement.Load(Directory.GetFiles(Path.Combine(link.UploadFolder, "exports", "sync"), command + "_*.xml").Single());
            Assert.Equal("account-7", (string)file.Element("Header").Element("PmAccountId"));
            Assert.NotNull(file.Element(records));
        }

        /// <summary>
        /// Dentrix has no appointment lookup by id; a patient lookup finds none and still succeeds.
        /// </summary>
        [Fact]
        public void LookupsAnswerWithTheirDetails()
        {
            List<JObject> appointment = link.Run("{command:'getApptDetails',apptId:'7'}");
            Assert.Equal(new[] { Received, Failure }, Statuses(appointment));
            Assert.Equal(JTokenType.Null, appointment.Single(reply => reply["apptDetails"] != null)["apptDetails"].Type);
            Assert.Equal(new[] { Received, Failure }, Statuses(link.Run("{command:'validateAppointments',data:{appointment_ids:['7'],s3_destination:'exports'}}")));
            List<JObject> patient = link.Run("{command:'getPatientDetails',patientId:'42'}");
            Assert.Equal(new[] { Received, Success }, Statuses(patient));
            JObject details = patient.Single(reply => reply["patientDetails"] != null);
            Assert.Equal("getPatientDetails", (string)details["command"]);
            Assert.Equal(JTokenType.Null, details["patientDetails"].Type);
        }

        [Theory]
        [InlineData("{command:'postConfirmAppointment',data:{appointment_id:'7',confirmation_status:'12',note:'',confirmation_date:'2026-12-13T10:00:00Z'}}")]
        [InlineData("{command:'postCancelAppointment',data:{appointment_id:'7',cancellation_status:'12',note:'',cancellation_date:'2026-12-13T10:00:00Z'}}")]
        public void AppointmentWritesRefusedByTheDatabaseFail(string command)
        {
            Assert.Equal(new[] { Received, Failure }, Statuses(link.Run(command)));
        }

        /// <summary>
        /// The upload target is kept (the health check reports it); Dentrix has no balance export,
        /// so the command fails.
        /// </summary>
        [Fact]
        public void UpdateS3UploadDataKeepsTheTarget()
        {
            Assert.Equal(new[] { Received, Failure }, Statuses(link.Run("{command:'updateS3UploadData',data:{bucket:'balances',objectKey:'due.csv',sftpUser:'sftp-7'}}")));
            JToken health = link.Run("{command:'healthCheck'}").Single(reply => (string)reply["command"] == "healthCheck")["health"];
            Assert.Equal(new[] { "balances", "due.csv", "sftp-7" }, new[] { "s3UploadBucket", "s3UploadObjectKey", "merchantSftpUser" }.Select(key => (string)health[key]));
        }

        /// <summary>
        /// The balance CSV's way out: sign in, upload URL, PUT. An expired token is validated, and
        /// with refused credentials the token API's invalid status ends the request.
        /// </summary>
        [Fact]
        public void CsvIsUploadedThroughTheTokenApi()
        {
            string url = CognitoAuthService.RequestS3UploadUrl("balances", "due.csv");
            CognitoAuthService.RequestS3UploadUrlAsync(url, "7,Ann,12.50\n").Wait();
            Assert.Equal("7,Ann,12.50\n", File.ReadAllText(Path.Combine(link.UploadFolder, "balances", "due.csv")));

            AgentSettings settings = SettingsStore.GetSettings();
            settings.CognitoAccessToken = "expired";
            settings.CognitoPassword = "wrong";
            try
            {
                Assert.Equal(nj.ResourceStrings.fJ(), Assert.Throws<Exception>(() => CognitoAuthService.RequestS3UploadUrl("balances", "due.csv")).Message);
            }
            finally
            {
                settings.CognitoPassword = "secret";
            }
        }

        [Fact]
        public void UnknownCommandsAndInvalidPayloadsAreAnsweredInvalid()
        {
            Assert.Equal(new[] { Received, Invalid }, Statuses(link.Run("{command:'noSuchCommand'}")));
            Assert.Equal(new[] { Received, Invalid }, Statuses(link.Run("{command:'postPayment'}")));
            Assert.Equal(new[] { Invalid }, Statuses(link.Publish("{\"command\":\"postPayment\",\"data\":", null)));
        }

        private static IEnumerable<string> Statuses(List<JObject> replies)
        {
            return replies.Where(reply => (string)reply["command"] == IntegrationMessages.StatusUpdateMessage.CommandName).Select(reply => (string)reply["status"]);
        }
    }
}
