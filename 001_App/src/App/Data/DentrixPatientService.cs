/*
 * Reads appointments and patient records from a Dentrix database over ODBC and writes appointment
 * confirmations and breaks back through stored procedures. Each search builds a parameterized
 * query, runs it through the base class's QueryTable, and turns the DataTable into JSON text with
 * ConvertDatabaseResponseToJson. That text is deserialized into Appointment or PatientRecord2
 * objects, which are then mapped into IntegrationMessages records. Writes go through
 * ExecuteSPBooleanResult, which opens its own connection and transaction for each call. The
 * constructor must set the provider and connection name before IsConnected runs the setup query,
 * and that same query backs HasPendingChanges and IsReady. Most public methods catch errors and
 * report false, null or empty results, while the private helpers log and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Agent;
using Common.Log;
using Core.Utilities;
using Newtonsoft.Json;
using nj;

namespace App.Data
{
    /// <summary>
    /// Gateway for Dentrix that overrides DatabaseGatewayBase. Operations Dentrix does not support
    /// only log a warning and return a failure value (false, null or the empty string).
    /// </summary>
    internal class DentrixPatientService : DatabaseGatewayBase
    {
        /// <summary>
        /// The order matters: IsConnected reaches the database through QueryTable, which needs both
        /// the provider and the connection name set first. The bool it returns is not kept, so a
        /// failed setup query is only logged and construction still succeeds.
        /// </summary>
        public DentrixPatientService()
        {
            base.SetProvider(new OdbcDatabaseFactory());
            base.SetConnectionName(SettingsStore.GetSettings().DentrixConnectionString);
            this.IsConnected();
        }

        /// <summary>
        /// Hides the base GetSettings and reads the version setting on every call. For example,
        /// DentrixVersion "2300" gives true and "2310" gives false. A non-numeric value makes
        /// int.Parse throw here.
        /// </summary>
        public static new bool GetSettings()
        {
            return int.Parse(SettingsStore.GetSettings().DentrixVersion) < 2310;
        }

        /// <summary>
        /// Confirms an appointment. The result reflects only the status update: when the
        /// LetterSentAt write fails, that is logged and true is still returned. Ids that are not
        /// integers throw inside the try block, are logged, and give false.
        /// </summary>
        public override bool UpdateRecordDate(string internalPatientId, string internalAppointmentId, string confirmationSentAt, DateTime dateTimeZoneOffset)
        {
            bool success = false;
            try
            {
                int intPatientId = int.Parse(internalPatientId);
                int intApptId = int.Parse(internalAppointmentId);

                if (this.UpdatePatientAppointment(intPatientId, intApptId))
                {
                    Log.WriteInfoLog($"Confirmed appointment status in Dentrix for patient with Id [{intPatientId}] and appointment Id [{intApptId}]");

                    success = true;
                    // The LetterSentAt write runs only after the status update has succeeded. An
                    // empty confirmationSentAt counts as success without any database call.
                    if (this.UpdateApptLetterSentAt(intPatientId, confirmationSentAt))
                    {
                        Log.WriteInfoLog($"Set LetterSentAt value in Dentrix for patient with Id [{intPatientId}]. LetterSentAt: [{confirmationSentAt}]");
                    }
                    else
                    {
                        Log.WriteErrorLog($"Could not set LetterSentAt in Dentrix for patient with Id [{intPatientId}]");
                    }
                }
                else
                {
                    Log.WriteErrorLog($"Failed to confirm appointment status in Dentrix for patient with Id [{intPatientId}]");
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Error updating appointment");
            }

            return success;
        }

        /// <summary>
        /// Breaks an appointment through one of two stored-procedure paths chosen by the
        /// appointment id and the Dentrix version. The LetterSentAt step and the way the result is
        /// reported match UpdateRecordDate.
        /// </summary>
        public override bool TryUpdateRecordDate(string internalPatientId, string internalAppointmentId, string confirmationSentAt, DateTime dateTimeZoneOffset)
        {
            bool success = false;
            try
            {
                int intPatientId = int.Parse(internalPatientId);
                int intApptId = int.Parse(internalAppointmentId);

                // Example: appointment id 100 with DentrixVersion "2400" makes GetSettings false,
                // so the patient-only break procedure runs. With version "2200", or with any other
                // appointment id, the patient and appointment pair update runs instead. A
                // non-numeric version throws here and the method returns false.
                if (intApptId == 100 && !GetSettings())
                {
                    success = this.BreakPatientAppointments(intPatientId);
                }
                else
                {
                    success = this.UpdatePatientAppointment(intPatientId, intApptId);
                }

                if (success)
                {
                    Log.WriteInfoLog($"Broke appointment status in Dentrix for patient with Id [{intPatientId}] and appointment Id [{intApptId}]");
                    // This runs whichever of the two paths succeeded. An empty confirmationSentAt
                    // counts as success here as well.
                    if (this.UpdateApptLetterSentAt(intPatientId, confirmationSentAt))
                    {
                        Log.WriteInfoLog(string.Format(ResourceStrings.KN(), intPatientId, confirmationSentAt));
                    }
                    else
                    {
                        Log.WriteErrorLog(string.Format(ResourceStrings.Kn(), intPatientId));
                    }
                }
                else
                {
                    Log.WriteErrorLog($"Failed to break appointment status in Dentrix for patient with Id [{intPatientId}]");
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Error breaking appointment");
            }

            return success;
        }

        /// <summary>
        /// Pulls the appointments that match the date-only filter. Converting to local time is this
        /// method's job, because DoSearch uses the dates it is given without converting them. No
        /// matching rows give an empty list, and any failure gives null.
        /// </summary>
        public override List<IntegrationMessages.AppointmentDetails> GetRecordsByDateRange(DateTime searchFrom, DateTime searchTo, int statusId, int practiceId)
        {
            var appointments = new List<IntegrationMessages.AppointmentDetails>();
            try
            {
                // ToLocalTime leaves a value whose Kind is Local unchanged and treats a value
                // whose Kind is Unspecified as UTC. A UTC input is shifted by the machine's local
                // offset.
                var query = searchFrom.ToLocalTime();
                var strDates = searchTo.ToLocalTime();

                var appointmentResults = this.DoSearch(query, strDates, statusId, practiceId);
                // DoSearch returns null when the query yields no rows, because
                // ConvertDatabaseResponseToJson gives null for an empty table. That case is
                // treated the same as an empty list.
                if (appointmentResults != null && appointmentResults.Any())
                {
                    foreach (Appointment data in appointmentResults)
                    {
                        // A null element in the deserialized list maps to a null entry, because
                        // GetAppointmentDetails returns null for null data.
                        appointments.Add(GetAppointmentDetails(data));
                    }
                }
                Log.WriteInfoLog($"Number of unsynced appointments pulled from dentrix: {appointments.Count}");
            }
            catch (Exception e)
            {
                // Callers can tell a failure, which gives null, apart from an empty result, which
                // gives an empty list.
                Log.LogException(e, "Error searching for appointments"); appointments = null;
            }

            return appointments;
        }

        /// <summary>
        /// Pulls broken appointments through the variant of the date-only filter with a suffix. The
        /// dates are passed on unconverted, because DoBrokenAppointmentSearch converts them to
        /// local time itself.
        /// </summary>
        public override List<IntegrationMessages.AppointmentDetails> GetSummariesByDateRange(DateTime searchFrom, DateTime searchTo, int statusId, int practiceId)
        {
            var appointments = new List<IntegrationMessages.AppointmentDetails>();
            try
            {
                var appointmentResults = this.DoBrokenAppointmentSearch(searchFrom, searchTo, statusId, practiceId);
                if (appointmentResults != null && appointmentResults.Any())
                {
                    foreach (Appointment data in appointmentResults)
                    {
                        appointments.Add(GetAppointmentDetails(data));
                    }
                }
                Log.WriteInfoLog($"Number of broken appointments pulled from dentrix: {appointments.Count}");
            }
            catch (Exception e)
            {
                Log.LogException(e, "Error searching for broken appointments"); appointments = null;
            }

            return appointments;
        }

        /// <summary>
        /// Returns an empty string if the connection cannot be created or opened. An ODBC
        /// connection names its database only once open.
        /// </summary>
        public override string GetDatabaseName()
        {
            try
            {
                using (DbConnection connection = this.GetProvider().CreateConnection(this.GetConnectionName()))
                {
                    connection.Open();
                    return connection.Database;
                }
            }
            catch (Exception exception)
            {
                Log.LogException(exception, "Could not get database name from connection string");
                return string.Empty;
            }
        }

        /// <summary>
        /// Pulls patient rows through the date-time filter and maps each one with
        /// GetPatientDetails. Zero rows give an empty list and a failure gives null.
        /// DoSearchForAllPatient converts the dates to local time.
        /// </summary>
        public override List<IntegrationMessages.PatientDetails> GetRecordsForPeriod(DateTime searchFrom, DateTime searchTo, int statusId, int practiceId)
        {
            var appointments = new List<IntegrationMessages.PatientDetails>();
            try
            {
                var appointmentResults = this.DoSearchForAllPatient(searchFrom, searchTo, statusId, practiceId);
                if (appointmentResults != null && appointmentResults.Any())
                {
                    foreach (PatientRecord2 data in appointmentResults)
                    {
                        appointments.Add(GetPatientDetails(data));
                    }
                }
                Log.WriteInfoLog($"Number of appointments for all patients: {appointments.Count}");
            }
            catch (Exception e)
            {
                Log.LogException(e, "Error searching for all appointments for patient"); appointments = null;
            }

            return appointments;
        }

        /// <summary>
        /// Same flow as GetRecordsForPeriod, but it uses the suffixed date-time query from
        /// DoBrokenAppointmentSearchForPatient. The list's Count is checked directly instead of
        /// calling Any.
        /// </summary>
        public override List<IntegrationMessages.PatientDetails> TryGetRecordsForPeriod(DateTime searchFrom, DateTime searchTo, int statusId, int practiceId)
        {
            var appointments = new List<IntegrationMessages.PatientDetails>();
            try
            {
                var appointmentResults = this.DoBrokenAppointmentSearchForPatient(searchFrom, searchTo, statusId, practiceId);
                if (appointmentResults != null && appointmentResults.Count > 0)
                {
                    foreach (PatientRecord2 data in appointmentResults)
                    {
                        appointments.Add(GetPatientDetails(data));
                    }
                }
                Log.WriteInfoLog($"Number of appointments for all patients: {appointments.Count}");
            }
            catch (Exception e)
            {
                Log.LogException(e, "Error searching for all appointments for patient"); appointments = null;
            }

            return appointments;
        }

        /// <summary>
        /// Dentrix has no patient balance export here, so there is no CSV: the result is the empty
        /// string that reports failure.
        /// </summary>
        public override string GetConnectionString(string requestId)
        {
            Log.WriteWarningLog($"Patient balance export is not available for Dentrix. Request [{requestId}]");
            return string.Empty;
        }

        /// <summary>
        /// Payments, refunds and vaulted card alerts are not written to Dentrix; each reports false.
        /// </summary>
        public override bool ExecuteWithOptions(string requestId, string patientId, IntegrationMessages.PaymentData payment)
        {
            Log.WriteWarningLog($"Posting payments is not available for Dentrix. Request [{requestId}], patient Id [{patientId}]");
            return false;
        }

        public override bool ExecuteWithOptionsAlt(string requestId, string patientId, IntegrationMessages.RefundData refund)
        {
            Log.WriteWarningLog($"Posting refunds is not available for Dentrix. Request [{requestId}], patient Id [{patientId}]");
            return false;
        }

        public override bool ExecuteNonQuery(string requestId, string patientId)
        {
            Log.WriteWarningLog($"Vaulted card alerts are not available for Dentrix. Request [{requestId}], patient Id [{patientId}]");
            return false;
        }

        /// <summary>
        /// Appointments are only searched by date in Dentrix; a lookup by ids fails with null.
        /// </summary>
        public override List<IntegrationMessages.AppointmentDetails> GetRecordsByIds(List<string> ids)
        {
            Log.WriteWarningLog("Appointment lookup by id is not available for Dentrix.");
            return null;
        }

        /// <summary>
        /// Dentrix tracks changes through the tables its setup query creates, so both checks rerun
        /// that query.
        /// </summary>
        public override bool HasPendingChanges()
        {
            return this.IsConnected();
        }

        public override bool IsReady()
        {
            return this.IsConnected();
        }

        #region Result Parse Methods

        /// <summary>
        /// Runs the setup query from KP with no parameters. The result is true only when the query
        /// returns at least one row: zero rows make ConvertDatabaseResponseToJson return null,
        /// which gives false. Because this override is sealed, no derived class can replace it, so
        /// the constructor always runs this version.
        /// </summary>
        public sealed override bool IsConnected()
        {
            try
            {
                // Kick off database creation of telehealth tables and columns
                dynamic queryResult = base.QueryTable(ResourceStrings.KP(), null);
                // queryResult is dynamic, so the call is bound to the DataTable overload at run
                // time. Any exception raised by the query, by binding, or by the conversion is
                // caught below and gives false.
                string result = this.ConvertDatabaseResponseToJson(queryResult);
                Log.WriteInfoLog("Connector Initialised with result : " + result);

                if (!string.IsNullOrEmpty(result))
                {
                    Log.WriteInfoLog("Initialise connectory query successful");
                    return true;
                }
                else
                {
                    Log.WriteErrorLog("Could not create telehealth tables or columns");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Could not create telehealth tables or columns");
                return false;
            }
        }

        /// <summary>
        /// Builds the JSON text by hand, one object per row. It yields null when the table has no
        /// rows. The result is wrapped in the surrounding text from Bt and X, for one row as for
        /// several.
        /// </summary>
        protected override string ConvertDatabaseResponseToJson(DataTable tbl)
        {
            try
            {
                string json = null;
                // With no filter, Select returns every row of the table. A null table throws here,
                // and the outer catch turns that into a null result.
                System.Data.DataRow[] values = tbl.Select();
                DataColumnCollection cols = tbl.Columns;
                var colLength = cols.Count;

                // With several rows, each row is built and validated on its own. A row that fails
                // validation is logged and left out, while the other rows are kept. For example,
                // with three rows where the second fails, json holds only rows one and three
                // between Bt and X.
                if (values.Length > 1)
                {
                    json = ResourceStrings.Bt();
                    foreach (System.Data.DataRow valueRow in values)
                    {
                        try
                        {
                            string recordSet = string.Empty;
                            recordSet += ResourceStrings.Bs();
                            for (int i = 0; i < colLength; i++)
                            {
                                string key = cols[i].ColumnName;
                                // Values are converted with ToString, so a DBNull cell becomes the
                                // empty string. Only values pass through the two replacements
                                // below; column names go in as they stand.
                                string val = valueRow[cols[i]].ToString();
                                // Escape chars
                                val = val.Replace(ResourceStrings.cO(), ResourceStrings.cT());
                                val = val.Replace(ResourceStrings.G(), ResourceStrings.JJ());
                                recordSet = recordSet + ResourceStrings.G() + $"{key}" + ResourceStrings.Jj() + $"{val}" + ResourceStrings.JK();
                            }
                            recordSet += ResourceStrings.Jk();
                            // A JSON validation check to make sure we don't get a null from a silently bad response from database.
                            JsonConvert.DeserializeObject(recordSet.TrimEnd(','));
                            json = json + recordSet;
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex, "Dentrix database response could not be turned to json string");
                        }
                    }
                    // X is appended even when every row was dropped, so the result is then Bt
                    // followed directly by X.
                    json += ResourceStrings.X();
                }
                else if (values.Length == 1)
                {
                    // In the single-row case, a build or validation failure is logged and leaves
                    // json null, which callers read as no rows.
                    try
                    {
                        string recordSet = string.Empty;
                        recordSet += ResourceStrings.Bs();
                        for (int i = 0; i < colLength; i++)
                        {
                            string key = cols[i].ColumnName;
                            string val = values[0][cols[i]].ToString();
                            // Escape chars
                            val = val.Replace(ResourceStrings.cO(), ResourceStrings.cT());
                            val = val.Replace(ResourceStrings.G(), ResourceStrings.JJ());
                            recordSet = recordSet + ResourceStrings.G() + $"{key}" + ResourceStrings.Jj() + $"{val}" + ResourceStrings.JK();
                        }
                        // The single-row case ends with BT instead of Jk and is wrapped in Bt and X
                        // like the rows of a list.
                        recordSet += ResourceStrings.BT();
                        // A JSON validation check to make sure we don't get a null from a silently bad response from database.
                        JsonConvert.DeserializeObject(recordSet);

                        json = ResourceStrings.Bt() + recordSet + ResourceStrings.X();
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, "Dentrix database response could not be turned to json string");
                    }
                }

                // A table with no rows reaches this line with json still null. IsConnected and the
                // Do* helpers treat that the same as an empty result.
                return json;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Error trying to convert dataset to json");
                return null;
            }
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Maps one PatientRecord2 onto PatientDetails. Text fields are trimmed, with null-safe
        /// access. A Deleted status sets both WasDeleted and Inactive, while an Inactive status
        /// sets only Inactive. A date that fails to parse leaves its property unset.
        /// </summary>
        private static IntegrationMessages.PatientDetails GetPatientDetails(PatientRecord2 data)
        {
            if (data == null)
            {
                Log.WriteErrorLog("Could not get appointment because data was null");
                return null;
            }

            IntegrationMessages.PatientDetails patient = new IntegrationMessages.PatientDetails()
            {
                PatientId = data.PatientId,
                FirstName = data.FirstName?.Trim(),
                LastName = data.LastName?.Trim(),
                Email = data.Email?.Trim(),
                HomePhone = data.HomePhone?.Trim(),
                CellPhone = data.MobilePhone?.Trim(),
                WorkPhone = data.WorkPhone?.Trim(),
                Address1 = data.AddressLine1?.Trim(),
                Address2 = data.AddressLine2?.Trim(),
                City = data.City?.Trim(),
                State = data.State?.Trim(),
                Zip = data.ZipCode?.Trim(),
                ProviderId = data.PriProviderId?.Trim(),
                WasDeleted = data.Status == PatientStatus.Deleted,
                Inactive = data.Status == PatientStatus.Inactive || data.Status == PatientStatus.Deleted,
            };

            if (DateTime.TryParse(data.BirthDate, out DateTime tsBirth))
            {
                patient.BirthDate = tsBirth.ToString(ResourceStrings.ih());
            }

            if (DateTime.TryParse(data.LastVisitDate, out DateTime tsLast))
            {
                // Unlike the modified timestamp below, the last visit date is formatted as parsed,
                // with no time-zone conversion.
                patient.MostRecentVisitUtc = tsLast.ToString(ResourceStrings.Jr());
            }

            if (DateTime.TryParse(data.ModifiedTimestamp, out DateTime tsModified))
            {
                // TryParse on text without an offset gives a Kind of Unspecified. ToUniversalTime
                // treats that as local time and shifts it by the machine's offset before the value
                // is formatted.
                patient.LastModifiedUtc = tsModified.ToUniversalTime().ToString(ResourceStrings.Jr());
            }

            // The flag is set when PrivacyFlags equals one of the three values, using equality
            // comparison for each.
            patient.Dnc = data.PrivacyFlags == PrivacyFlags.DoNotContact || data.PrivacyFlags == PrivacyFlags.DoNotCall || data.PrivacyFlags == PrivacyFlags.DoNotText;
            // These fields have no Dentrix source here, so they always get fixed values.
            patient.PrefersVoice = false;
            patient.Language = string.Empty;
            patient.PaymentType = string.Empty;
            patient.LocationId = string.Empty;

            return patient;
        }

        /// <summary>
        /// Maps one Appointment onto AppointmentDetails. A null input is logged and gives null. The
        /// status comes from GetStatusName, the duration is set only when Length parses as an
        /// integer, and the contact fields come from one of two sources depending on the patient
        /// id.
        /// </summary>
        private static IntegrationMessages.AppointmentDetails GetAppointmentDetails(Appointment data)
        {
            if (data == null)
            {
                Log.WriteErrorLog("Could not get appointment because data was null");
                return null;
            }

            IntegrationMessages.AppointmentDetails appt = new IntegrationMessages.AppointmentDetails()
            {
                ApptId = data.AppointmentId?.Trim(),
                ApptStatus = ResourceStrings.BQ(),
                PatientId = data.PatientId?.Trim(),
                ProviderId = data.ProviderId?.Trim(),
                Calendar = data.OperatoryId?.Trim(),
                ApptTypeId = data.ProductionType?.Trim(),
                ApptReason = data.Reason?.Trim(),
                WasDeleted = data.WasDeleted,
            };

            if (int.TryParse(data.Length, out int length))
            {
                appt.DurationMins = length;
            }

            appt.ApptStatus = GetStatusName(data.StatusId);

            if (!string.IsNullOrEmpty(data.AppointmentDate) && DateTime.TryParse(data.AppointmentDate, out DateTime apptDate))
            {
                // TryParse sets the out value to 0 on failure, so a missing hour or minute falls
                // back to 0. For example, StartHour "9" and StartMinute "30" give 09:30:00 on the
                // appointment day. An hour outside 0–23 makes the DateTime constructor throw; that
                // reaches the caller's catch, and the caller's whole list becomes null.
                int.TryParse(data.StartHour, out int startHour);
                int.TryParse(data.StartMinute, out int startMinute);
                DateTime tsStart = new DateTime(apptDate.Year, apptDate.Month, apptDate.Day, startHour, startMinute, 0);
                appt.StartDateTime = tsStart.ToString(ResourceStrings.Jr());
            }
            else if (data.Broken && !string.IsNullOrEmpty(data.BrokenDate) && DateTime.TryParse(data.BrokenDate, out DateTime brokenDate))
            {
                DateTime tsBroken = new DateTime(brokenDate.Year, brokenDate.Month, brokenDate.Day, 0, 0, 0);
                appt.StartDateTime = tsBroken.ToString(ResourceStrings.Jr());
            }

            // When the patient id equals aZ, the name and phone come from the appointment's own
            // PatientName and PatientPhone fields. The name is split at commas: for example, "A,
            // B" gives LastName "A" and FirstName "B", and text with no comma sets only LastName.
            // The other contact fields are set to empty strings rather than null.
            if (data.PatientId == ResourceStrings.aZ())
            {
                if (data.PatientName != null && data.PatientName.Contains(ResourceStrings.jK()))
                {
                    string[] nameParts = data.PatientName.Split(',');
                    if (nameParts.Any())
                    {
                        appt.LastName = nameParts[0].Trim();
                        if (nameParts.Length > 1)
                        {
                            appt.FirstName = nameParts[1].Trim();
                        }
                    }
                }
                appt.CellPhone = data.PatientPhone?.Trim();
                appt.HomePhone = string.Empty;
                appt.WorkPhone = string.Empty;
                appt.EmailAddress = string.Empty;
                appt.BirthDate = string.Empty;
            }
            else
            {
                appt.FirstName = data.FirstName?.Trim();
                appt.LastName = data.LastName?.Trim();
                appt.CellPhone = data.MobilePhone?.Trim();
                appt.HomePhone = data.HomePhone?.Trim();
                appt.WorkPhone = data.WorkPhone?.Trim();
                appt.EmailAddress = data.Email?.Trim();
                if (DateTime.TryParse(data.BirthDate, out DateTime tsBirth))
                {
                    appt.BirthDate = tsBirth.ToString(ResourceStrings.ih());
                }
            }

            return appt;
        }

        /// <summary>
        /// Maps a numeric status code to a status name. Text that is not an integer, including
        /// null, is returned unchanged. Codes 101, 100 and 0 each have their own name, and -106 and
        /// 150 share one. Any other number is returned as its original text, so "7" gives "7".
        /// </summary>
        private static string GetStatusName(string statusId)
        {
            string status = statusId;
            if (!int.TryParse(statusId, out int statusValue))
            {
                return status;
            }

            switch (statusValue)
            {
                case 101:
                    status = ResourceStrings.JR();
                    break;
                case 100:
                    status = ResourceStrings.KS();
                    break;
                case -106:
                case 150:
                    status = ResourceStrings.Jp();
                    break;
                case 0:
                    status = ResourceStrings.Jq();
                    break;
            }

            return status;
        }

        /// <summary>
        /// Runs a stored procedure inside its own connection and transaction. The result is true
        /// only once Commit has returned; the row count from ExecuteNonQuery is ignored. The
        /// factory sets the adapter's SelectCommand to this same command, so parameters added
        /// through the adapter end up on the command that executes. Any failure before the commit
        /// rolls back, is logged, and leaves false.
        /// </summary>
        private bool ExecuteSPBooleanResult(string query, List<IDbDataParameter> dbParams)
        {
            bool success = false;
            try
            {
                using (DbConnection connection = this.GetProvider().CreateConnection(this.GetConnectionName()))
                {
                    using (DbCommand command = this.GetProvider().CreateCommand(query, connection))
                    {
                        try
                        {
                            try
                            {
                                command.CommandType = CommandType.StoredProcedure;
                                connection.Open();
                                command.Transaction = connection.BeginTransaction();
                                DbDataAdapter adapter = this.GetProvider().CreateAdapter(command);

                                if (dbParams != null && dbParams.Any())
                                {
                                    adapter.SelectCommand.Parameters.AddRange(dbParams.ToArray());
                                }
                                command.ExecuteNonQuery();
                                command.Transaction.Commit();

                                success = true;
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "Error executing query");
                                command.Transaction.Rollback();
                            }
                        }
                        finally
                        {
                            // The finally block closes the connection whether the commit or the
                            // rollback ran. The using blocks then dispose the command and the
                            // connection.
                            connection.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This catch logs failures from creating the connection or the command, and
                // failures from the rollback itself.
                Log.LogException(e, "Dentrix database call failed");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Queries appointments with the date-only filter, using the dates exactly as given. It
        /// returns null when no rows match. Before deserialization the JSON passes through
        /// CoreCommon.NormalizePath. Exceptions are logged and rethrown, so the public caller turns
        /// them into a null result.
        /// </summary>
        private List<Appointment> DoSearch(DateTime startDate, DateTime endDate, int statusId, int practiceId)
        {
            try
            {
                List<Appointment> appointments = null;
                Log.WriteInfoLog($"DX_Agent:_Query_Type_used: 'Search' and start_date:{startDate}, end_date:{endDate}, status_id:{statusId}, practiceId:{practiceId}");
                var queryString = AppointmentQueries.BuildAppointmentDateOnlyFilter(this.GetProvider(), startDate, endDate, statusId, practiceId, out List<IDbDataParameter> dbParams);
                DataTable tblAppts = base.QueryTable(queryString, dbParams);
                string appointmentsJSON = this.ConvertDatabaseResponseToJson(tblAppts);
                if (!string.IsNullOrEmpty(appointmentsJSON))
                {
                    appointmentsJSON = CoreCommon.NormalizePath(appointmentsJSON);
                    appointments = JsonConvert.DeserializeObject<List<Appointment>>(appointmentsJSON);
                }
                int cnt = appointments?.Count ?? 0;
                Log.WriteInfoLog($"Number of appointments pulled from dentrix matching search criteria: {cnt}");
                return appointments;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Like DoSearch, but it converts the dates to local time itself and uses the suffixed
        /// variant of the date-only filter.
        /// </summary>
        private List<Appointment> DoBrokenAppointmentSearch(DateTime startDate, DateTime endDate, int statusId, int practiceId)
        {
            try
            {
                List<Appointment> appointments = null;
                Log.WriteInfoLog($"DX_Agent:_Query_Type_used: 'Broken Appointment' and start_date:{startDate}, end_date:{endDate}, status_id:{statusId}, practiceId:{practiceId}");
                var localStart = startDate.ToLocalTime();
                var localEnd = endDate.ToLocalTime();
                var queryString = AppointmentQueries.BuildAppointmentDateOnlyFilterWithSuffix(this.GetProvider(), localStart, localEnd, statusId, practiceId, out List<IDbDataParameter> dbParams);
                var apptDataTable = base.QueryTable(queryString, dbParams);
                string appointmentsJSON = ConvertDatabaseResponseToJson(apptDataTable);
                if (!string.IsNullOrEmpty(appointmentsJSON))
                {
                    appointmentsJSON = CoreCommon.NormalizePath(appointmentsJSON);
                    appointments = JsonConvert.DeserializeObject<List<Appointment>>(appointmentsJSON);
                }
                var count = appointments == null ? 0 : appointments.Count;
                Log.WriteInfoLog($"Number of broken appointments pulled from dentrix: {count}");
                return appointments;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Uses the date-time filter instead of the date-only one and deserializes the rows into
        /// PatientRecord2, after converting the dates to local time. The error is logged with the
        /// Kb text before it is rethrown.
        /// </summary>
        private List<PatientRecord2> DoSearchForAllPatient(DateTime startDate, DateTime endDate, int statusId, int practiceId)
        {
            try
            {
                List<PatientRecord2> allAppointments = null;
                Log.WriteInfoLog($"DX_Agent:_Query_Type_used: 'All_appoinment_search' and start_date:{startDate}, end_date:{endDate}, status_id:{statusId}, practiceId:{practiceId}");
                var localStart = startDate.ToLocalTime();
                var localEnd = endDate.ToLocalTime();
                var queryString = AppointmentQueries.BuildAppointmentDateTimeFilter(this.GetProvider(), localStart, localEnd, statusId, practiceId, out List<IDbDataParameter> dbParams);
                DataTable tblAppts = base.QueryTable(queryString, dbParams);
                string appointmentsJSON = this.ConvertDatabaseResponseToJson(tblAppts);
                if (!string.IsNullOrEmpty(appointmentsJSON))
                {
                    appointmentsJSON = CoreCommon.NormalizePath(appointmentsJSON);
                    allAppointments = JsonConvert.DeserializeObject<List<PatientRecord2>>(appointmentsJSON);
                }
                int cnt = allAppointments?.Count ?? 0;
                Log.WriteInfoLog($"Number of appointments for all patients pulled from dentrix: {cnt}");
                return allAppointments;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.Kb());
                throw;
            }
        }

        /// <summary>
        /// Suffixed variant of DoSearchForAllPatient. It follows the same conversion,
        /// deserialization and rethrow steps.
        /// </summary>
        private List<PatientRecord2> DoBrokenAppointmentSearchForPatient(DateTime startDate, DateTime endDate, int statusId, int practiceId)
        {
            try
            {
                List<PatientRecord2> allAppointments = null;
                Log.WriteInfoLog($"DX_Agent:_Query_Type_used: 'Broken_appoinment_search' and start_date:{startDate}, end_date:{endDate}, status_id:{statusId}, practiceId:{practiceId}");
                var localStart = startDate.ToLocalTime();
                var localEnd = endDate.ToLocalTime();
                var queryString = AppointmentQueries.BuildAppointmentDateTimeFilterWithSuffix(this.GetProvider(), localStart, localEnd, statusId, practiceId, out List<IDbDataParameter> dbParams);
                var apptDataTable = base.QueryTable(queryString, dbParams);
                string appointmentsJSON = ConvertDatabaseResponseToJson(apptDataTable);
                if (!string.IsNullOrEmpty(appointmentsJSON))
                {
                    appointmentsJSON = CoreCommon.NormalizePath(appointmentsJSON);
                    allAppointments = JsonConvert.DeserializeObject<List<PatientRecord2>>(appointmentsJSON);
                }
                var count = allAppointments == null ? 0 : allAppointments.Count;
                Log.WriteInfoLog($"Number of appointments for all patients pulled from dentrix: {count}");
                return allAppointments;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The break procedure is identified only by the patient id, the one parameter in the
        /// query. The result is whatever ExecuteSPBooleanResult reports.
        /// </summary>
        private bool BreakPatientAppointments(int intPatientId)
        {
            try
            {
                var query = AppointmentQueries.BuildSingleIntFilter(this.GetProvider(), intPatientId, out List<IDbDataParameter> dbParams);
                return this.ExecuteSPBooleanResult(query, dbParams);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.KT());
                throw;
            }
        }

        /// <summary>
        /// Runs the status update with the patient and appointment id pair. UpdateRecordDate and
        /// TryUpdateRecordDate both use it.
        /// </summary>
        private bool UpdatePatientAppointment(int intPatientId, int intApptId)
        {
            try
            {
                var query = AppointmentQueries.BuildIntPairFilter(this.GetProvider(), intPatientId, intApptId, out List<IDbDataParameter> dbParams);
                return this.ExecuteSPBooleanResult(query, dbParams);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.Kt());
                throw;
            }
        }

        /// <summary>
        /// An empty or null timestamp returns true without any database call, so callers count a
        /// missing timestamp as success.
        /// </summary>
        private bool UpdateApptLetterSentAt(int intPatientId, string confirmationSentAt)
        {
            try
            {
                if (string.IsNullOrEmpty(confirmationSentAt))
                {
                    return true;
                }

                var query = AppointmentQueries.BuildIntAndStringFilter(this.GetProvider(), intPatientId, confirmationSentAt, out List<IDbDataParameter> dbParams);
                return this.ExecuteSPBooleanResult(query, dbParams);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.KU());
                throw;
            }
        }

        #endregion
    }
}
