using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Agent;
using Common.JsonMessage;
using Common.Log;
using Core.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Data
{
    /// <summary>
    /// The agent's link to the cloud over the Mercure hub. It subscribes to this agent's topic
    /// (server-sent events), runs each IntegrationMessages command it receives on the practice
    /// database gateway, and publishes the replies and status updates to the agent's publish
    /// topic. Both directions carry the bearer tokens from the settings.
    /// </summary>
    internal class AppSettings
    {
        private readonly ListenerConfig config;
        private readonly DatabaseGatewayBase gateway;
        /// <summary>
        /// No timeout, because the subscription response never ends and the default 100 seconds
        /// would cut it. Publishes also wait until the hub answers or Stop cancels them.
        /// </summary>
        private readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly DateTime startedAt = DateTime.UtcNow;

        public AppSettings(ListenerConfig config, DatabaseGatewayBase gateway)
        {
            this.config = config;
            this.gateway = gateway;
            // Both tasks are started without being awaited, so the startup message may go out
            // before the subscription is open. Both catch their own failures.
            Task.Run(SubscribeAsync);
            Task.Run(() => PublishAsync(new IntegrationMessages.StartupMessage { AgentUuid = Settings.AgentUuid }));
        }

        /// <summary>
        /// Read on every use, so each request takes the current store values.
        /// </summary>
        private static AgentSettings Settings => SettingsStore.GetSettings();

        public void Stop()
        {
            stopping.Cancel();
            // Cancels requests already in flight as well as the token-bound waits.
            client.CancelPendingRequests();
        }

        /// <summary>
        /// Publishes how far the request has got. A failure to publish is logged, not thrown.
        /// </summary>
        public Task SendStatusUpdate(string requestId, string status)
        {
            return PublishAsync(new IntegrationMessages.StatusUpdateMessage { MessageUuid = requestId, Status = status });
        }

        private async Task PublishAsync(JsonMessage message)
        {
            try
            {
                // A hub publish is a form POST with the topic and data fields. The topic is the
                // base plus this agent's id.
                var request = new HttpRequestMessage(HttpMethod.Post, Settings.MercureBaseUrl)
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["topic"] = Settings.MercurePublishTopicBase + Settings.AgentUuid,
                        ["data"] = JsonConvert.SerializeObject(message)
                    })
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Settings.MercurePublishToken);
                using (HttpResponseMessage response = await client.SendAsync(request, stopping.Token))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation at Stop, is swallowed. Callers awaiting a
                // publish never see it fail.
                Log.LogException(ex, "Failed to publish to the cloud link: " + Log.JsonToString(message));
            }
        }

        /// <summary>
        /// Reads the event stream until Stop; a dropped or refused stream is logged and opened
        /// again after a pause. Each event's data lines make one command.
        /// </summary>
        private async Task SubscribeAsync()
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    // The topic is escaped because it travels in the query string.
                    var request = new HttpRequestMessage(HttpMethod.Get, Settings.MercureBaseUrl + "?topic=" + Uri.EscapeDataString(Settings.MercureSubscribeTopicBase + Settings.AgentUuid));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Settings.MercureSubscribeToken);
                    request.Headers.Accept.ParseAdd("text/event-stream");
                    // Returns once the headers arrive instead of buffering a body that never ends.
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stopping.Token))
                    using (var reader = new StreamReader(await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync()))
                    {
                        Log.WriteInfoLog("Cloud link subscribed to " + Settings.MercureBaseUrl);
                        var data = new StringBuilder();
                        string line;
                        // Null means the hub closed the stream. The loop then pauses and
                        // reconnects.
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            // Lines of one event are joined with "\n". All leading spaces after
                            // "data:" are removed. Other fields and comment lines are ignored, and
                            // an event not yet ended by a blank line when the stream closes is
                            // lost.
                            if (line.StartsWith("data:"))
                            {
                                data.Append(data.Length > 0 ? "\n" : string.Empty).Append(line.Substring(5).TrimStart(' '));
                            }
                            else if (line.Length == 0 && data.Length > 0)
                            {
                                string command = data.ToString();
                                data.Clear();
                                // Not awaited, so commands run concurrently and may finish out of
                                // order while reading goes on.
                                Task.Run(() => HandleCommandAsync(command));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation from Stop ends the loop without logging.
                    if (stopping.IsCancellationRequested)
                    {
                        return;
                    }
                    Log.LogException(ex, "Cloud link subscription failed.");
                }
                try
                {
                    // A 10-second pause before every new attempt, including after a stream the hub
                    // closed normally.
                    await Task.Delay(TimeSpan.FromSeconds(10), stopping.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Runs one command: it is acknowledged as received, then answered with its reply message
        /// where it has one, and with a success or failure status. An unknown command or a payload
        /// without its data is answered as invalid.
        /// </summary>
        internal async Task HandleCommandAsync(string json)
        {
            // Stays null if parsing fails, so that status goes out without an id.
            string messageUuid = null;
            try
            {
                JObject message = JObject.Parse(json);
                messageUuid = (string)message["messageUuid"];
                string command = (string)message["command"];
                Log.WriteInfoLog("Cloud command received: " + command + " [" + messageUuid + "]");
                // Received goes out before the work starts.
                await SendStatusUpdate(messageUuid, IntegrationMessages.ResultStatuses.Received);
                bool? succeeded = await RunCommandAsync(command, message, messageUuid);
                // null maps to Invalid, true to Success, false to Failure.
                await SendStatusUpdate(messageUuid, succeeded == null ? IntegrationMessages.ResultStatuses.Invalid : succeeded.Value ? IntegrationMessages.ResultStatuses.Success : IntegrationMessages.ResultStatuses.Failure);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to run the cloud command: " + json);
                // Malformed JSON, or JSON that will not bind to the command's type, gives Invalid;
                // any other error gives Failure. SendStatusUpdate does not throw, so nothing
                // escapes this catch.
                await SendStatusUpdate(messageUuid, ex is JsonException ? IntegrationMessages.ResultStatuses.Invalid : IntegrationMessages.ResultStatuses.Failure);
            }
        }

        /// <summary>
        /// Returns null for an unknown command or missing data, else whether the gateway did it.
        /// </summary>
        private async Task<bool?> RunCommandAsync(string command, JObject message, string messageUuid)
        {
            switch (command)
            {
                case IntegrationMessages.HealthCheckMessage.CommandName:
                    await PublishAsync(new IntegrationMessages.HealthCheckMessage { MessageUuid = messageUuid, Health = GetHealth() });
                    // Counts as success whether or not the reply publish worked.
                    return true;
                case IntegrationMessages.PostPaymentMessage.CommandName:
                {
                    var payment = message.ToObject<IntegrationMessages.PostPaymentMessage>().Data;
                    return payment == null ? (bool?)null : gateway.ExecuteWithOptions(messageUuid, payment.CustomFields, payment);
                }
                case IntegrationMessages.PostRefundMessage.CommandName:
                {
                    var refund = message.ToObject<IntegrationMessages.PostRefundMessage>().Data;
                    return refund == null ? (bool?)null : gateway.ExecuteWithOptionsAlt(messageUuid, refund.CustomFields, refund);
                }
                case IntegrationMessages.CreateVaultedCardAlertMessage.CommandName:
                {
                    var alert = message.ToObject<IntegrationMessages.CreateVaultedCardAlertMessage>().Data;
                    return alert == null ? (bool?)null : gateway.ExecuteNonQuery(messageUuid, alert.PatientId);
                }
                case IntegrationMessages.UpdateS3UploadDataMessage.CommandName:
                {
                    var upload = message.ToObject<IntegrationMessages.UpdateS3UploadDataMessage>().Data;
                    if (upload == null)
                        return null;
                    // The settings change before the gateway query, so they stay even when the
                    // command then fails.
                    Settings.EaglesoftS3UploadBucket = upload.Bucket;
                    Settings.EaglesoftS3UploadObjectKey = upload.ObjectKey;
                    Settings.MerchantSftpUser = upload.SftpUser;
                    string balances = gateway.GetConnectionString(messageUuid);
                    // An empty result is a failure, and nothing is uploaded. An upload error
                    // propagates and becomes a Failure status.
                    if (string.IsNullOrEmpty(balances))
                        return false;
                    await UploadAsync(upload.Bucket, upload.ObjectKey, balances);
                    return true;
                }
                case IntegrationMessages.GetApptDetailsMessage.CommandName:
                {
                    // The id is read from the top level, not from Data, so this command never
                    // answers Invalid.
                    var appointments = gateway.GetRecordsByIds(new List<string> { message.ToObject<IntegrationMessages.GetApptDetailsMessage>().ApptId });
                    await PublishAsync(new IntegrationMessages.ApptDetailsMessage { MessageUuid = messageUuid, ApptDetails = appointments?.FirstOrDefault() });
                    // A null result from the gateway is a failure, yet the reply is still
                    // published with no details.
                    return appointments != null;
                }
                case IntegrationMessages.ValidateAppointmentsMessage.CommandName:
                {
                    var data = message.ToObject<IntegrationMessages.ValidateAppointmentsMessage>().Data;
                    if (data == null)
                        return null;
                    return await UploadAppointmentsAsync(gateway.GetRecordsByIds(data.AppointmentIds), data.MerchantAccountUuid, data.S3Destination, data.SubFolder, data.FileNamePrefix);
                }
                case IntegrationMessages.PullAllApptDetailsMessage.CommandName:
                case IntegrationMessages.PullDeltaApptDetailsMessage.CommandName:
                {
                    // Both commands are read with the pull-all type; only the command name picks
                    // the gateway query.
                    var data = message.ToObject<IntegrationMessages.PullAllApptDetailsMessage>().Data;
                    if (data == null)
                        return null;
                    // With no start date the range runs from DateTime.MinValue; with no end date,
                    // it runs up to now.
                    DateTime from = CoreCommon.ParseUtcDateTime(data.StartDateTimeUtc) ?? DateTime.MinValue, to = CoreCommon.ParseUtcDateTime(data.EndDateTimeUtc) ?? DateTime.UtcNow;
                    var appointments = command == IntegrationMessages.PullAllApptDetailsMessage.CommandName
                        ? gateway.GetRecordsByDateRange(from, to, 0, data.TakeCnt)
                        : gateway.GetSummariesByDateRange(from, to, 0, data.TakeCnt);
                    return await UploadAppointmentsAsync(appointments, data.MerchantAccountUuid, data.S3Destination, data.SubFolder, data.FileNamePrefix);
                }
                case IntegrationMessages.PullAllPatientDetailsMessage.CommandName:
                case IntegrationMessages.PullDeltaPatientDetailsMessage.CommandName:
                {
                    var data = message.ToObject<IntegrationMessages.PullAllPatientDetailsMessage>().Data;
                    if (data == null)
                        return null;
                    DateTime from = CoreCommon.ParseUtcDateTime(data.StartDateTimeUtc) ?? DateTime.MinValue, to = CoreCommon.ParseUtcDateTime(data.EndDateTimeUtc) ?? DateTime.UtcNow;
                    var patients = command == IntegrationMessages.PullAllPatientDetailsMessage.CommandName
                        ? gateway.GetRecordsForPeriod(from, to, 0, data.TakeCnt)
                        : gateway.TryGetRecordsForPeriod(from, to, 0, data.TakeCnt);
                    if (patients == null)
                        return false;
                    var builder = new PatientFileBuilder { AccountId = data.MerchantAccountUuid };
                    builder.AddRecords(patients);
                    await UploadAsync(data.S3Destination, FileKey(data.SubFolder, data.FileNamePrefix), builder.ToXml());
                    return true;
                }
                case IntegrationMessages.GetPatientDetailsMessage.CommandName:
                {
                    string patientId = message.ToObject<IntegrationMessages.GetPatientDetailsMessage>().PatientId;
                    // Every patient is loaded and then filtered in memory. No match publishes null
                    // details and still counts as success.
                    var patients = gateway.GetRecordsForPeriod(DateTime.MinValue, DateTime.UtcNow, 0, int.MaxValue);
                    await PublishAsync(new IntegrationMessages.PatientDetailsMessage { MessageUuid = messageUuid, PatientDetails = patients?.FirstOrDefault(patient => patient?.PatientId == patientId) });
                    return patients != null;
                }
                case IntegrationMessages.PostConfirmAppointmentMessage.CommandName:
                {
                    var confirmation = message.ToObject<IntegrationMessages.PostConfirmAppointmentMessage>().Data;
                    // With no confirmation date, the current UTC time is used.
                    return confirmation == null ? (bool?)null : gateway.UpdateRecordDate(confirmation.AppointmentId, confirmation.ConfirmationStatus, confirmation.Note, CoreCommon.ParseUtcDateTime(confirmation.ConfirmationDate) ?? DateTime.UtcNow);
                }
                case IntegrationMessages.PostCancelAppointmentMessage.CommandName:
                {
                    var cancellation = message.ToObject<IntegrationMessages.PostCancelAppointmentMessage>().Data;
                    return cancellation == null ? (bool?)null : gateway.TryUpdateRecordDate(cancellation.AppointmentId, cancellation.CancellationStatus, cancellation.Note, CoreCommon.ParseUtcDateTime(cancellation.CancellationDate) ?? DateTime.UtcNow);
                }
                default:
                    Log.WriteWarningLog("Unknown cloud command: " + command);
                    // Null makes the caller answer Invalid.
                    return null;
            }
        }

        private IntegrationMessages.HealthDetails GetHealth()
        {
            return new IntegrationMessages.HealthDetails
            {
                AgentVersion = CoreCommon.GetAssemblyVersion(),
                Uptime = (DateTime.UtcNow - startedAt).ToString(),
                ConnectedDatabase = gateway.GetDatabaseName(),
                DatabaseRunning = gateway.IsConnected().ToString(),
                ComputerName = Environment.MachineName,
                OperatingSystem = Environment.OSVersion.ToString(),
                SystemArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                MerchantGroup = Settings.MerchantGroupId,
                MerchantAccount = Settings.MerchantAccountId,
                MerchantSftpUser = Settings.MerchantSftpUser,
                S3UploadBucket = Settings.EaglesoftS3UploadBucket,
                S3UploadObjectKey = Settings.EaglesoftS3UploadObjectKey
            };
        }

        private static async Task<bool> UploadAppointmentsAsync(List<IntegrationMessages.AppointmentDetails> appointments, string accountId, string bucket, string subFolder, string prefix)
        {
            if (appointments == null)
                return false;
            var builder = new RavePointAppointmentBuilder();
            builder.SetAccountId(accountId);
            builder.AddRecords(appointments);
            await UploadAsync(bucket, FileKey(subFolder, prefix), builder.ToXml());
            return true;
        }

        private static string FileKey(string subFolder, string prefix)
        {
            // For prefix "appts_" and sub-folder "daily/", the key is
            // "daily/appts_yyyyMMddHHmmss.xml". Two uploads with the same prefix in the same
            // second get the same key.
            string name = prefix + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".xml";
            // Trailing slashes are trimmed so exactly one separator joins folder and name.
            return string.IsNullOrEmpty(subFolder) ? name : subFolder.TrimEnd('/') + "/" + name;
        }

        /// <summary>
        /// Asks the token API for an upload URL for the bucket and key, then puts the content there.
        /// </summary>
        private static Task UploadAsync(string bucket, string objectKey, string content)
        {
            return CognitoAuthService.RequestS3UploadUrlAsync(CognitoAuthService.RequestS3UploadUrl(bucket, objectKey), content);
        }
    }
}
