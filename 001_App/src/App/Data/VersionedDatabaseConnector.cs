/*
 * Opens a database through a COM component that is created from a resource ProgID and then picks a
 * reflectively loaded ADO.NET provider based on the configured major and minor version. Most reads
 * run the same pipeline: SQL goes to QueryTable, the DataTable becomes hand-built JSON in
 * ConvertDatabaseResponseToJson, that JSON passes through CoreCommon.NormalizePath, Newtonsoft
 * deserializes it into JsonAppointment or PatientRecord lists, and those are mapped into
 * IntegrationMessages types. Writes go through QueryTableInTransaction, and a null result from it
 * counts as failure. The constructor stores the connection name and provider through base-class
 * setters, and every later query reads them, so construction must complete first. Public members
 * mostly log and return false or null on failure, while private helpers either return null after a
 * status update or log and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Agent;
using Common.Log;
using Core.Utilities;
using Newtonsoft.Json;
using nj;

namespace App.Data
{
    /// <summary>
    /// Holds no fields of its own; the state it uses (connection name and provider factory) lives
    /// in DatabaseGatewayBase and is set once by the constructor.
    /// </summary>
    internal class VersionedDatabaseConnector : DatabaseGatewayBase
    {
        /// <summary>
        /// Does all setup eagerly and throws if the COM initialisation returns false or the major
        /// version is below 18, so a half-configured instance is never returned. The closing
        /// IsConnected call only logs; its result does not stop construction.
        /// </summary>
        public VersionedDatabaseConnector()
        {
            // Type.GetTypeFromProgID returns null for an unregistered ProgID, and
            // Activator.CreateInstance then throws, so a missing COM registration fails the
            // constructor at this point.
            object comObject = Activator.CreateInstance(
                Type.GetTypeFromProgID(ResourceStrings.iJ()));
            // Late-bound call that passes the product name and access token from settings; the
            // result is cast straight to bool, so a non-boolean return would throw
            // InvalidCastException instead of reaching the check below.
            var initializeDatabaseConnectorLaunchParameters =
                (bool)comObject.GetType().InvokeMember(ResourceStrings.ij(), BindingFlags.InvokeMethod, null,
                    comObject, new object[]
                    {
                        SettingsStore.GetSettings().EaglesoftDbRhProductName,
                        SettingsStore.GetSettings().EaglesoftDbAccessToken
                    });
            if (!initializeDatabaseConnectorLaunchParameters)
                throw new Exception(ResourceStrings.iK());
            // The second late-bound call, with the argument true, supplies the base connection
            // string, and the next line appends a suffix to what was just stored, so these two
            // calls must stay in this order.
            SetConnectionName((string)comObject.GetType().InvokeMember(ResourceStrings.ik(),
                BindingFlags.InvokeMethod, null, comObject, new object[] { true }));
            SetConnectionName(GetConnectionName() + ResourceStrings.iL());
            // int.Parse throws on an empty or non-numeric major-version setting, so such a setting
            // aborts construction before any provider is chosen.
            int iEaglesoftMajorVersion = int.Parse(SettingsStore.GetSettings().EaglesoftMajorVersion);
            // Version routing. Majors 18 and 19 use the older connector DLL. Major 20 uses the
            // older one only when the minor version equals il(), and otherwise the newer one. Any
            // major from 21 up uses the newer one. Anything else throws. For example, major "20"
            // with another minor gets both the iL() and iM() suffixes and the newer DLL.
            switch (iEaglesoftMajorVersion)
            {
                case 18:
                case 19:
                    SetProvider(new ReflectiveDbFactory(SettingsStore.GetSettings().Eaglesoft1800To2000DbConnectorDll,
                        SettingsStore.GetSettings().Eaglesoft1800To2000DbConnectorNamespace));
                    break;
                case 20:
                    if (SettingsStore.GetSettings().EaglesoftMinorVersion == ResourceStrings.il())
                    {
                        SetProvider(new ReflectiveDbFactory(SettingsStore.GetSettings().Eaglesoft1800To2000DbConnectorDll,
                            SettingsStore.GetSettings().Eaglesoft1800To2000DbConnectorNamespace));
                    }
                    else
                    {
                        // The extra iM() suffix is added only on paths that load the newer
                        // connector; the older connector keeps the name with just the iL() suffix.
                        SetConnectionName(GetConnectionName() + ResourceStrings.iM());
                        SetProvider(new ReflectiveDbFactory(SettingsStore.GetSettings().Eaglesoft2010ToCurrentDbConnectorDll,
                            SettingsStore.GetSettings().Eaglesoft2010ToCurrentDbConnectorNamespace));
                    }
                    break;

                default:
                    // default catches every value not listed above, so a major of 17 or below,
                    // including zero or negative values, reaches the throw.
                    if (iEaglesoftMajorVersion >= 21)
                    {
                        SetConnectionName(GetConnectionName() + ResourceStrings.iM());
                        SetProvider(new ReflectiveDbFactory(SettingsStore.GetSettings().Eaglesoft2010ToCurrentDbConnectorDll,
                            SettingsStore.GetSettings().Eaglesoft2010ToCurrentDbConnectorNamespace));
                    }
                    else
                        throw new Exception(ResourceStrings.im());
                    break;
            }

            // IsConnected is declared sealed, so this call from the constructor cannot be
            // redirected to an override in a further subclass whose own constructor has not run
            // yet.
            IsConnected();
        }

        /// <summary>
        /// Opens a fresh provider connection on each call, passing the stored connection name, and
        /// disposes it right after reading Database. Any failure, including a connection that
        /// cannot open, is logged and returned as an empty string instead of an exception.
        /// </summary>
        public override string GetDatabaseName()
        {
            try
            {
                using (var db = GetProvider().CreateConnection(GetConnectionName()))
                    return db.Database;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.iN());
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs a resource query, then looks up a method by a resource name on the runtime type
        /// (public or non-public instance) and invokes it with the DataTable, expecting a string
        /// back. A missing method or a null return raises inside the try, so either case is logged
        /// and reported as false.
        /// </summary>
        public override sealed bool IsConnected()
        {
            try
            {
                var dt = QueryTable(ResourceStrings.@in(), null);
                var readValue = GetType().GetMethod(ResourceStrings.iO(),
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var compatibilityLevel = (string)readValue.Invoke(this, new object[] { dt });
                // Contains is an ordinal substring test, so any returned text that includes io()
                // counts as connected.
                if (compatibilityLevel.Contains(ResourceStrings.io()))
                {
                    Log.WriteInfoLog(ResourceStrings.iP());
                    return true;
                }

                Log.WriteErrorLog(ResourceStrings.ip());
                return false;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.ip());
                return false;
            }
        }
        /// <summary>
        /// Despite the name, the result is CSV text of patients built from the query rows, not a
        /// connection string. Exceptions are not caught here and reach the caller, and the status
        /// update blocks on Wait, which surfaces a failed task as an AggregateException.
        /// </summary>
        public override string GetConnectionString(string requestId)
        {
            // Runs before the main query, so its conditional setup statement has already been
            // applied when that query executes.
            EnsurePatientSchema();
            var dt = QueryTable(ResourceStrings.iQ(), null);
            var json = ConvertDatabaseResponseToJson(dt);
            // ConvertDatabaseResponseToJson returns null for zero rows or on its own failure, so
            // an empty result ends here as an exception rather than as a header-only CSV.
            if (string.IsNullOrEmpty(json))
                throw new Exception(ResourceStrings.iq());
            Log.WriteInfoLog(ResourceStrings.iR());
            GetSettings().SendStatusUpdate(requestId, ResourceStrings.ir()).Wait();
            // Deserializes into JsonPatient objects and hands them to BuildPatientCsv, which keeps
            // only patients whose AmountDue parses to a value above zero.
            var st = BuildPatientCsv(JsonConvert.DeserializeObject<List<JsonPatient>>(json));
            if (string.IsNullOrEmpty(st))
                throw new Exception(ResourceStrings.iS());
            return st;
        }

        /// <summary>
        /// Records a payment in four steps: resolve a payment type id from the payment's source and
        /// card type, creating it if needed; turn the cents string into decimal text; run the
        /// insert with the patient id and machine name; and log the amount. Any failure is logged
        /// and returned as false.
        /// </summary>
        public override bool ExecuteWithOptions(string requestId, string patientId, IntegrationMessages.PaymentData payment)
        {
            try
            {
                // GetPaymentTypeCode returns null after sending a status update when its lookup
                // fails, so this check sends that case into the catch below.
                var userId = GetPaymentTypeCode(requestId, payment);

                if (string.IsNullOrEmpty(userId))
                    throw new Exception(ResourceStrings.@is());
                // Turns a cents string into a two-decimal string. For example, "001234" becomes
                // "12" + JU() + "34". An amount with no digits comes back empty and is rejected on
                // the next line.
                var dev = FormatCentsAsDecimal(payment.Amount);
                if (string.IsNullOrEmpty(dev))
                    throw new Exception(ResourceStrings.iT());
                var paramers = new List<IDbDataParameter>();
                // decimal.Parse and int.Parse here use the current culture and throw on bad text,
                // which is caught below. The query builder fills paramers through its out
                // argument.
                var pStatus = QueryTableInTransaction(
                    PatientQueries.BuildPaymentInsertQuery(GetProvider(), decimal.Parse(dev), int.Parse(userId),
                        patientId, Environment.MachineName, out paramers), paramers);
                if (pStatus == null)
                    throw new Exception(ResourceStrings.it());
                Log.WriteInfoLog(ResourceStrings.iU() + dev + ResourceStrings.iu() + patientId + ResourceStrings.iV());

                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.iv());
                return false;
            }
        }

        /// <summary>
        /// Records a refund. It gets or creates the transaction code named by iW(), looks up that
        /// code's id, formats the amount, and runs a post query that includes the refund's
        /// TransactionId. Every failure, including a null code from the helpers, ends in the catch
        /// and returns false.
        /// </summary>
        public override bool ExecuteWithOptionsAlt(string requestId, string patientId, IntegrationMessages.RefundData refund)
        {
            try
            {
                // A null code from GetOrCreateTransactionCode makes int.Parse throw
                // ArgumentNullException further down, which the catch turns into false.
                var sProviderCode = GetOrCreateTransactionCode(requestId, ResourceStrings.iW());
                var sProviderId = GetTransactionCodeId(requestId, sProviderCode);
                // There is no empty check here as there is for payments. An amount with no digits
                // gives an empty string, decimal.Parse rejects it, and the method returns false
                // through the catch.
                var sDeviceId = FormatCentsAsDecimal(refund.Amount);
                var paramers = new List<IDbDataParameter>();
                var pStatus =
                    QueryTableInTransaction(
                        PatientQueries.BuildPaymentPostQuery(GetProvider(), decimal.Parse(sDeviceId),
                            patientId, int.Parse(sProviderCode),
                            sProviderId, refund.TransactionId,
                            Environment.MachineName, out paramers), paramers);
                if (pStatus == null)
                    throw new Exception(ResourceStrings.it());
                Log.WriteInfoLog(ResourceStrings.iw() + sDeviceId + ResourceStrings.iu() + patientId + ResourceStrings.iV());
                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.iX());
                return false;
            }
        }

        /// <summary>
        /// Makes sure a link exists between a default code and the provider's code, and writes it
        /// only when ProviderExists reports that it is absent. A repeated call after success
        /// returns true without writing again.
        /// </summary>
        public override bool ExecuteNonQuery(string requestId, string sProviderId)
        {
            try
            {
                // GetDefaultCode creates its row on first use, so this step can write to the
                // database even when the provider link already exists.
                var sCompatibilityLevel = GetDefaultCode(requestId);
                var sProviderCode = GetProviderCode(requestId, sProviderId);
                // ProviderExists rethrows its errors, and int.Parse of a null default code throws
                // as well, so both cases are logged in the catch with the provider id and return
                // false.
                if (ProviderExists(sProviderCode, sCompatibilityLevel))
                {
                    Log.WriteInfoLog(ResourceStrings.ix() + sProviderId + ResourceStrings.iV());
                    return true;
                }

                var paramers = new List<IDbDataParameter>();
                // The statement built here is the write step of this method; as elsewhere, a null
                // result counts as failure.
                var pStatus = QueryTableInTransaction(PatientQueries.BuildPatientAppointmentCountQuery(GetProvider(), sProviderCode,
                    int.Parse(sCompatibilityLevel), out paramers), paramers);
                if (pStatus == null)
                    throw new Exception(ResourceStrings.it());
                Log.WriteInfoLog(ResourceStrings.iY() + sProviderId + ResourceStrings.iV());
                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.iy() + sProviderId + ResourceStrings.iV());
                return false;
            }
        }

        /// <summary>
        /// Returns null on failure and a possibly empty list on success, so callers can tell an
        /// error from an empty result. An empty id list yields an empty list, and no count is
        /// logged.
        /// </summary>
        public override List<IntegrationMessages.AppointmentDetails> GetRecordsByIds(List<string> appointmentIds)
        {
            var events = new List<IntegrationMessages.AppointmentDetails>();

            try
            {
                var cachedAppointments = LoadAppointmentsByIds(appointmentIds);

                if (cachedAppointments != null && cachedAppointments.Count > 0)
                {
                    // LoadAppointmentsByIds adds a WasDeleted placeholder for each requested id
                    // that the query did not return, so such ids still come back as deleted
                    // entries instead of disappearing.
                    events.AddRange(
                        cachedAppointments.Select(
                            ToAppointmentDetails));

                    Log.WriteInfoLog(string.Format(ResourceStrings.iZ(), events.Count));
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.iz());
                events = null;
            }

            return events;
        }

        /// <summary>
        /// Reads all appointments in a date range, paged by skip and take. The count is logged even
        /// when it is zero, and null signals failure.
        /// </summary>
        public override List<IntegrationMessages.AppointmentDetails> GetRecordsByDateRange(DateTime startDate, DateTime endDate, int skip,
            int take)
        {
            var events = new List<IntegrationMessages.AppointmentDetails>();

            try
            {
                // ToLocalTime treats a Local value as already local and an Unspecified value as
                // UTC. For example, an Unspecified 14:00 becomes 14:00 shifted by the machine's
                // UTC offset before the query is built.
                var start = startDate.ToLocalTime();
                var end = endDate.ToLocalTime();
                var appointments =
                    LoadAppointmentsByDateRange(start, end, skip, take);

                if (appointments != null && appointments.Count > 0)
                {
                    foreach (var appointmentDto in appointments)
                    {
                        events.Add(ToAppointmentDetails(appointmentDto));
                    }
                }

                Log.WriteInfoLog(string.Format(ResourceStrings.JA(), events.Count));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.Ja());
                events = null;
            }

            return events;
        }

        /// <summary>
        /// Reads appointments changed in the range. Tracking is prepared first, and any throw from
        /// that step ends here as a null result. Unlike GetRecordsByDateRange, the dates are passed
        /// on without ToLocalTime.
        /// </summary>
        public override List<IntegrationMessages.AppointmentDetails> GetSummariesByDateRange(DateTime startDate, DateTime endDate, int skip,
            int take)
        {
            var events = new List<IntegrationMessages.AppointmentDetails>();

            try
            {
                PrepareAppointmentTracking();
                var appointments =
                    LoadChangedAppointments(startDate, endDate, skip, take);

                if (appointments != null && appointments.Count > 0)
                {
                    foreach (var appointmentDto in appointments)
                    {
                        events.Add(ToAppointmentDetails(appointmentDto));
                    }
                }

                Log.WriteInfoLog(string.Format(ResourceStrings.JB(), events.Count));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.Jb());
                events = null;
            }

            return events;
        }

        /// <summary>
        /// Reschedules in two separate write calls: InsertAppointment with the local start time,
        /// then UpdateAppointmentProvider. Only when both return true is the result true. If the
        /// second fails, the first stays in place and a warning is logged.
        /// </summary>
        public override bool UpdateRecordDate(string appointmentId, string patientId, string sProviderId,
            DateTime startTime)
        {
            try
            {
                var sDateTime = startTime.ToLocalTime();
                // int.Parse throws FormatException for a non-numeric appointment id; the catch
                // logs it and the method falls through to return false.
                var id = int.Parse(appointmentId);

                if (InsertAppointment(id, sDateTime,
                    sProviderId))
                {
                    if (UpdateAppointmentProvider(id))
                    {
                        Log.WriteInfoLog(string.Format(
                            ResourceStrings.JC(), id));
                        return true;

                    }

                    Log.WriteWarningLog(string.Format(ResourceStrings.Jc(),
                                                      id) + ResourceStrings.JD());
                }
                else
                {
                    Log.WriteErrorLog(string.Format(ResourceStrings.Jd(),
                        id));
                }

            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.JE());
            }

            return false;
        }

        /// <summary>
        /// Eaglesoft has no cancellation write here; the request is logged and reported as failed.
        /// </summary>
        public override bool TryUpdateRecordDate(string appointmentId, string patientId, string sProviderId,
            DateTime startTime)
        {
            Log.WriteWarningLog(string.Format("Cancelling appointment [{0}] is not available for Eaglesoft.", appointmentId));
            return false;
        }

        /// <summary>
        /// Reads patients for a period without preparing tracking. Null signals failure, and an
        /// empty list means no rows.
        /// </summary>
        public override List<IntegrationMessages.PatientDetails>
            GetRecordsForPeriod(DateTime startDate, DateTime endDate, int skip, int take)
        {
            var events = new List<IntegrationMessages.PatientDetails>();

            try
            {
                var appointments =
                    LoadPatients(startDate, endDate, skip, take);

                if (appointments != null && appointments.Count > 0)
                {
                    foreach (var appointmentDto in appointments)
                    {
                        events.Add(ToPatientDetails(appointmentDto));
                    }
                }

                Log.WriteInfoLog(string.Format(ResourceStrings.Je(), events.Count));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.JF());
                events = null;
            }

            return events;
        }

        /// <summary>
        /// Like GetRecordsForPeriod, but it prepares patient tracking first and reads only changed
        /// patients. A throw during preparation ends as a null result.
        /// </summary>
        public override List<IntegrationMessages.PatientDetails>
            TryGetRecordsForPeriod(DateTime startDate, DateTime endDate, int skip, int take)
        {
            var events = new List<IntegrationMessages.PatientDetails>();

            try
            {
                PreparePatientTracking();
                var appointments =
                    LoadChangedPatients(startDate, endDate, skip, take);

                if (appointments != null && appointments.Count > 0)
                {
                    foreach (var appointmentDto in appointments)
                    {
                        events.Add(ToPatientDetails(appointmentDto));
                    }
                }

                Log.WriteInfoLog(string.Format(ResourceStrings.Jf(), events.Count));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.JG());
                events = null;
            }

            return events;
        }

        /// <summary>
        /// Both helpers either return true or throw, so this returns true exactly when both
        /// preparations complete. If the appointment step throws, the patient step is not attempted
        /// and the result is false.
        /// </summary>
        public override bool HasPendingChanges()
        {
            try
            {
                var appointmentsStatus = PrepareAppointmentTracking();
                var senderStatus = PreparePatientTracking();
                return appointmentsStatus && senderStatus;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.Jg());
                return false;
            }
        }

        /// <summary>
        /// The statement depends on the version. Legacy versions run a fixed audit schema query;
        /// others run a clause built from the database version code. A null result from the
        /// transaction call is turned into the logged false path.
        /// </summary>
        public override bool IsReady()
        {
            try
            {
                var sql = IsLegacyVersion() ? PatientQueries.GetAuditSchemaQuery() : PatientQueries.BuildSearchClause(GetDbVersionCode());
                var pStatus = QueryTableInTransaction(sql, null);
                if (pStatus == null)
                    throw new Exception(ResourceStrings.JH());
                Log.WriteInfoLog(ResourceStrings.Jh());

                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.JI());
                return false;
            }
        }

        /// <summary>
        /// Emits one CSV line per patient whose AmountDue parses above zero. Each line joins 11
        /// fields with the jK() separator, and the values are written without added quoting. The
        /// header line comes from settings, so it must list the fields in this same order.
        /// decimal.Parse throws on a missing or non-numeric AmountDue, and that exception reaches
        /// GetConnectionString.
        /// </summary>
        private static string
            BuildPatientCsv(IEnumerable<JsonPatient>
                patients)
        {
            var headersForCsv =
                patients.Where(
                    patient =>
                        decimal.Parse(patient.AmountDue) > 0).Select(
                    patient =>
                        patient.PatientId + ResourceStrings.jK() + patient.FirstName + ResourceStrings.jK() + patient.LastName + ResourceStrings.jK() +
                        patient.CellPhone + ResourceStrings.jK() +
                        patient.RespPartyId + ResourceStrings.jK() + patient.PracticeId + ResourceStrings.jK() + patient.Provider + ResourceStrings.jK() +
                        patient.AmountDue + ResourceStrings.jK() +
                        patient.EmailAddress + ResourceStrings.jK() + patient.Sex + ResourceStrings.jK() + TruncateAtMarker(patient.BirthDate))
                    .ToList();
            var output = SettingsStore.GetSettings().EaglesoftCsvHeaders + Environment.NewLine;
            // Starts from the header line and appends each row followed by a newline. With no
            // qualifying patients, the result is just the header line and a newline.
            return headersForCsv.Aggregate(output, (current, line) => current + line + Environment.NewLine);
        }

        /// <summary>
        /// Hand-builds a JSON array of one object a row from the table.
        /// With zero rows it returns null, and callers test for null or empty before deserialising.
        /// Each row is test-parsed on its own, so a row that breaks JSON is logged and dropped
        /// while the other rows are kept. A failure outside the row handling returns null.
        /// </summary>
        [Obfuscation(Exclude = true)]
        protected override string ConvertDatabaseResponseToJson(DataTable
            dataTable)
        {
            try
            {
                string json = null;
                // Select() with no filter returns every row. A null table raises inside the outer
                // try, which logs it and returns null.
                var rows = dataTable.Select();
                var columns = dataTable.Columns;
                var columnCount = columns.Count;
                // Finds the first column whose name ends with Ji(). Its value is used only to
                // identify a row in the log when that row fails; it stays -1 when no column
                // matches.
                var appointmentIdIndex = -1;
                for (var i = 0; i < columnCount; i++)
                {
                    if (!columns[i].ColumnName.EndsWith(ResourceStrings.Ji()))
                        continue;
                    appointmentIdIndex = i;
                    break;
                }

                // The multi-row and single-row branches assemble rows the same way and differ only
                // in how a row is closed and how the array is wrapped; zero rows skip both
                // branches.
                if (rows.Length > 1)
                {
                    json = ResourceStrings.Bt();
                    foreach (var datarow in rows)
                    {
                        try
                        {
                            var jsonRow = string.Empty;

                            jsonRow = jsonRow + ResourceStrings.Bs();

                            for (var i = 0; i < columnCount; i++)
                            {
                                var columnName = columns[i].ColumnName;
                                var value = datarow[columns[i]].ToString();
                                // Each cell value gets these two replacements, in this order,
                                // before it is inserted; column names are inserted without them.
                                value = value.Replace(ResourceStrings.cO(), ResourceStrings.cT());
                                value = value.Replace(ResourceStrings.G(),
                                    ResourceStrings.JJ());
                                jsonRow = jsonRow + ResourceStrings.G() + columnName + ResourceStrings.Jj() + value + ResourceStrings.JK();
                            }

                            jsonRow += ResourceStrings.Jk();

                            // The parsed result is discarded; the call exists only to throw on a
                            // malformed row. The parse sees a copy with trailing commas trimmed,
                            // while the text appended next keeps its full ending.
                            JsonConvert.DeserializeObject(jsonRow.TrimEnd(','));
                            json += jsonRow;
                        }
                        catch (Exception ex)
                        {
                            // Builds the identifying fragment from the same pieces used for a
                            // normal column, so the log shows that row's id column and value.
                            var appointmentIdNode = string.Empty;
                            if (appointmentIdIndex > -1)
                            {
                                var columnName = columns[appointmentIdIndex]
                                    .ColumnName;
                                var value =
                                    datarow[columns[appointmentIdIndex]]
                                        .ToString();
                                appointmentIdNode = ResourceStrings.JL() + columnName + ResourceStrings.Jj() +
                                                    value + ResourceStrings.JK();
                            }

                            Log.LogException(ex,
                                ResourceStrings.Jl() + appointmentIdNode);
                        }
                    }

                    // Closes the array. If every row failed the check, the result is Bt() followed
                    // directly by X(), with no objects inside, instead of null.
                    json += ResourceStrings.X();
                }
                else if (rows.Length == 1)
                {
                    // In the single-row branch a failed parse leaves json null, so callers treat
                    // that one bad row the same as an empty result.
                    try
                    {
                        var jsonRow = string.Empty;
                        jsonRow = jsonRow + ResourceStrings.Bs();

                        for (var i = 0; i < columnCount; i++)
                        {
                            var columnName = columns[i].ColumnName;
                            var value = rows[0][columns[i]].ToString();
                            value = value.Replace(ResourceStrings.cO(), ResourceStrings.cT());
                            value = value.Replace(ResourceStrings.G(),
                                ResourceStrings.JJ());
                            jsonRow = jsonRow + ResourceStrings.G() + columnName + ResourceStrings.Jj() + value + ResourceStrings.JK();
                        }

                        // A single row ends with BT() instead of Jk() and is wrapped in Bt() and
                        // X() like a multi-row result, because callers deserialise into lists.
                        jsonRow += ResourceStrings.BT();

                        JsonConvert.DeserializeObject(jsonRow);
                        json = ResourceStrings.Bt() + jsonRow + ResourceStrings.X();
                    }
                    catch (Exception ex)
                    {
                        var appointmentIdNode = string.Empty;
                        if (appointmentIdIndex > -1)
                        {
                            var columnName = columns[appointmentIdIndex]
                                .ColumnName;
                            var value = rows[0][columns[appointmentIdIndex]]
                                .ToString();
                            appointmentIdNode = ResourceStrings.JL() + columnName + ResourceStrings.Jj() +
                                                value + ResourceStrings.JK();
                        }

                        Log.LogException(ex,
                            ResourceStrings.Jl() + appointmentIdNode);
                    }
                }

                // Stays null when the table has no rows, which is what the callers' null-or-empty
                // checks rely on.
                return json;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.JM());
                return null;
            }
        }

        /// <summary>
        /// Maps a deserialized appointment to the outbound shape. A null input is logged and
        /// returns null. A classification value outside the listed cases gets the same BQ() status
        /// that is set as the starting value.
        /// </summary>
        private static IntegrationMessages.AppointmentDetails ToAppointmentDetails(JsonAppointment appointment)
        {
            if (appointment == null)
            {
                Log.WriteErrorLog(ResourceStrings.JS());
                return null;
            }

            var details = new IntegrationMessages.AppointmentDetails
            {
                ApptId = appointment.AppointmentId,
                ApptStatus = ResourceStrings.BQ()
            };
            switch (appointment.Classification)
            {
                case AppointmentClassification.Adjusted:
                    details.ApptStatus = ResourceStrings.Jm();
                    break;
                case AppointmentClassification.Pending:
                    details.ApptStatus = ResourceStrings.JN();
                    break;
                case AppointmentClassification.Archived:
                    details.ApptStatus = ResourceStrings.Jn();
                    break;
                case AppointmentClassification.Disputed:
                    details.ApptStatus = ResourceStrings.JO();
                    break;
                case AppointmentClassification.Reversed:
                    details.ApptStatus = ResourceStrings.Jo();
                    break;
                case AppointmentClassification.Locked:
                    details.ApptStatus = ResourceStrings.JP();
                    break;
                case AppointmentClassification.Posted:
                    // For Posted, a null ArrivalStatus becomes the enum's default value before
                    // these comparisons. Arrival values Posted, PostedLocked and Voided all give
                    // Jp(); any other value falls through to the confirmation check.
                    if (appointment.ArrivalStatus.GetValueOrDefault() == ArrivalStatus.Posted ||
                        appointment.ArrivalStatus.GetValueOrDefault() == ArrivalStatus.PostedLocked ||
                        appointment.ArrivalStatus.GetValueOrDefault() == ArrivalStatus.Voided)
                    {
                        details.ApptStatus = ResourceStrings.Jp();
                        break;
                    }

                    // Only Daily confirmation selects JQ(); every other confirmation value,
                    // including an unset one, selects Jq().
                    details.ApptStatus = appointment.ConfirmationStatus == ConfirmationStatus.Daily
                        ? ResourceStrings.JQ()
                        : ResourceStrings.Jq();
                    break;
                case AppointmentClassification.Voided:
                    details.ApptStatus = ResourceStrings.JR();
                    break;
                default:
                    details.ApptStatus = ResourceStrings.BQ();
                    break;
            }

            details.WasDeleted = appointment.WasDeleted;
            // DateTime.TryParse uses the current culture. When StartTime does not parse, both
            // StartDateTime and DurationMins are left unset instead of causing an error.
            if (DateTime.TryParse(appointment.StartTime, out var start))
            {
                start = DateTime.SpecifyKind(start, DateTimeKind.Local);
                details.StartDateTime = start.ToString(ResourceStrings.Jr());
                if (!appointment.AllDayEvent.GetValueOrDefault() && DateTime.TryParse(appointment.EndTime, out var end))
                {
                    DateTime.SpecifyKind(start, DateTimeKind.Local);
                    // The duration is computed only for events that are not all-day and whose
                    // EndTime parses. The cast truncates: a start of 09:00 and an end of 09:45:30
                    // gives 45.5 minutes, stored as 45. DateTime subtraction ignores Kind.
                    details.DurationMins = (int)(end - start).TotalMinutes;
                }
            }

            details.PatientId = appointment.PatientId;
            details.FirstName = appointment.FirstName;
            details.LastName = appointment.LastName;
            details.HomePhone = appointment.HomePhone;
            details.CellPhone = appointment.CellPhone;
            details.WorkPhone = appointment.WorkPhone;
            details.EmailAddress = appointment.EmailAddress;
            // A birth date that does not parse is left unset; one that parses is rewritten with
            // the ih() format.
            if (DateTime.TryParse(appointment.BirthDate, out var birthDate))
            {
                details.BirthDate = birthDate.ToString(ResourceStrings.ih());
            }

            // These fields have no source column here, so they are filled with empty strings.
            details.RecurringApptInstId = string.Empty;
            details.RecurringApptSeqId = string.Empty;
            details.ProviderId = appointment.ProviderId;
            details.LocationId = appointment.PracticeId;
            details.ApptTypeId = appointment.AppointmentTypeId;
            details.ApptReason = string.Empty;
            details.SoonerIfPossible = appointment.SoonerIfPossible.GetValueOrDefault();
            // A parsed LastModified usually has Unspecified kind, which ToUniversalTime treats as
            // local time before formatting it with Jr().
            if (appointment.LastModified != null && DateTime.TryParse(appointment.LastModified, out var lastModified))
            {
                details.LastModifiedUtc = lastModified.ToUniversalTime().ToString(ResourceStrings.Jr());
            }

            return details;
        }

        /// <summary>
        /// Maps a PatientRecord field by field. Inactive and Deceased are exact string comparisons
        /// against resource values. A null input is logged and returns null.
        /// </summary>
        private static IntegrationMessages.PatientDetails ToPatientDetails(PatientRecord patient)
        {
            IntegrationMessages.PatientDetails details = null;
            if (patient != null)
            {
                details = new IntegrationMessages.PatientDetails
                {
                    PatientId = patient.PatientId,
                    FirstName = patient.FirstName,
                    LastName = patient.LastName,
                    Email = patient.EmailAddress,
                    HomePhone = patient.HomePhone,
                    CellPhone = patient.CellPhone,
                    WorkPhone = patient.WorkPhone,
                    Address1 = patient.Address1,
                    Address2 = patient.Address2,
                    City = patient.City,
                    State = patient.State,
                    Zip = patient.ZipCode,
                    ProviderId = patient.PreferredDentist,
                    Inactive = patient.Status == ResourceStrings.Js(),
                    Deceased = patient.DeathIndicator == ResourceStrings.JT(),
                    WasDeleted = patient.WasDeleted
                };
                if (DateTime.TryParse(patient.BirthDate, out var birthDate))
                {
                    details.BirthDate = birthDate.ToString(ResourceStrings.ih());
                }

                if (DateTime.TryParse(patient.LastDateSeen, out var lastSeen))
                {
                    // Unlike LastModified, the last-seen date is formatted as parsed, without a
                    // conversion to UTC.
                    details.MostRecentVisitUtc = lastSeen.ToString(ResourceStrings.Jr());
                }

                if (patient.LastModified != null && DateTime.TryParse(patient.LastModified, out var lastModified))
                {
                    details.LastModifiedUtc = lastModified.ToUniversalTime().ToString(ResourceStrings.Jr());
                }

                // These outbound fields have no counterpart in the record and always get fixed
                // defaults.
                details.PrefersVoice = false;
                details.Language = string.Empty;
                details.PaymentType = string.Empty;
                details.Dnc = false;
                details.LocationId = string.Empty;
            }
            else
            {
                Log.WriteErrorLog(ResourceStrings.Jt());
            }

            return details;
        }

        /// <summary>
        /// Returns the text before the first ordinal occurrence of the hz() marker, or the input
        /// unchanged when the marker is absent. For example, if the marker starts at index 10, the
        /// first 10 characters are kept. A null input throws.
        /// </summary>
        private static string TruncateAtMarker(string value)
        {
            if (!value.Contains(ResourceStrings.hz()))
                return value;
            return value.Remove(value.IndexOf(ResourceStrings.hz(), StringComparison.Ordinal));
        }

        /// <summary>
        /// Turns a cents string into decimal text. It strips leading '0' characters, keeps only the
        /// characters that int.TryParse accepts on their own, and inserts JU() before the last two
        /// digits. Because trimming happens before filtering, "$0012" keeps "0012" and becomes "00"
        /// + JU() + "12". An input with no digits gives an empty string. A null input throws.
        /// </summary>
        private static string FormatCentsAsDecimal(string amount)
        {
            amount = amount.TrimStart('0');
            var digits = amount.ToCharArray(0, amount.Length)
                .Where(ch => int.TryParse(ch.ToString(), out _))
                .Aggregate(string.Empty, (current, ch) => current + ch.ToString());
            if (string.IsNullOrEmpty(digits))
                return string.Empty;
            switch (digits.Length)
            {
                // One- and two-digit results get a resource prefix first, because Substring(0,
                // Length - 2) needs at least two characters to work on.
                case 1:
                    digits = ResourceStrings.il() + digits;
                    break;
                case 2:
                    digits = ResourceStrings.aZ() + digits;
                    break;
            }

            return digits.Substring(0, digits.Length - 2) + ResourceStrings.JU() + digits.Substring(digits.Length - 2);
        }

        /// <summary>
        /// Returns true when both version settings are present and the major equals Ju(), JV() or
        /// Jv(), or when the major equals JW() and the minor is il() or Jw(). Because &amp;&amp;
        /// binds tighter than ||, the minor check applies only to JW(). When either setting is
        /// missing, it logs an error on every call and returns false.
        /// </summary>
        private static bool IsLegacyVersion()
        {
            if (!string.IsNullOrEmpty(SettingsStore.GetSettings().EaglesoftMajorVersion) &&
                !string.IsNullOrEmpty(SettingsStore.GetSettings().EaglesoftMinorVersion))
            {
                return SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.Ju() ||
                       SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.JV() ||
                       SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.Jv() ||
                       SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.JW() &&
                       (SettingsStore.GetSettings().EaglesoftMinorVersion == ResourceStrings.il() ||
                        SettingsStore.GetSettings().EaglesoftMinorVersion == ResourceStrings.Jw());
            }

            Log.WriteErrorLog(ResourceStrings.JX() + SettingsStore.GetSettings().EaglesoftMajorVersion + ResourceStrings.Jx() +
                              SettingsStore.GetSettings().EaglesoftMinorVersion + ResourceStrings.X());
            return false;
        }

        /// <summary>
        /// Chooses a payment type code, then returns the id of that code from the database,
        /// inserting the code if no row has it. The default is JY(). Source Jy() maps six
        /// upper-cased card types, and any other card keeps the default. Source JZ() uses jf(). On
        /// failure it logs, sends a blocking status update and returns null.
        /// </summary>
        private string GetPaymentTypeCode(string requestId, IntegrationMessages.PaymentData payment)
        {
            string typeCode;
            try
            {
                typeCode = ResourceStrings.JY();
                var source = payment.Source;
                if (source == ResourceStrings.Jy())
                {
                    // A null CardType throws NullReferenceException here; the catch turns it into
                    // a status update and a null result.
                    var cardType = payment.CardType.ToUpper();
                    if (cardType == ResourceStrings.Jz())
                        typeCode = ResourceStrings.jc();
                    else if (cardType == ResourceStrings.jA())
                        typeCode = ResourceStrings.jD();
                    else if (cardType == ResourceStrings.ja())
                        typeCode = ResourceStrings.jd();
                    else if (cardType == ResourceStrings.jB())
                        typeCode = ResourceStrings.jE();
                    else if (cardType == ResourceStrings.jb())
                        typeCode = ResourceStrings.je();
                    else if (cardType == ResourceStrings.jC())
                        typeCode = ResourceStrings.jF();
                }
                else if (source == ResourceStrings.JZ())
                {
                    typeCode = ResourceStrings.jf();
                }

                var sql =
                    PatientQueries.BuildPatientByIdQuery(GetProvider(), typeCode, out var
                        paramers);
                var dt = QueryTable(sql, paramers);
                // When the lookup finds no row, the code is inserted and the lookup runs again, so
                // the first caller creates the row and later callers read it.
                if (dt.Rows.Count == 0)
                {
                    var insertSql = PatientQueries.BuildPatientLookupQuery(GetProvider(), typeCode, out paramers);
                    QueryTableInTransaction(insertSql, paramers);
                    dt =
                        QueryTable(sql, paramers);
                    var insertedValue =
                        dt.Rows[0][dt.Columns[0]];
                    return insertedValue.ToString();
                }

                var value =
                    dt.Rows[0][dt.Columns[0]];
                return value.ToString();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.jG());
                GetSettings().SendStatusUpdate(requestId, ResourceStrings.dk()).Wait();
                return null;
            }
        }

        /// <summary>
        /// Returns the first-column value for the given code, inserting the code with jg() when no
        /// row exists and then reading it back. On failure it logs, sends a blocking status update
        /// and returns null.
        /// </summary>
        private string GetOrCreateTransactionCode(string requestId, string code)
        {
            try
            {
                var sql = PatientQueries.BuildAccountQuery(GetProvider(),
                    code, out var paramers);
                var dt = QueryTable(sql, paramers);
                if (dt.Rows.Count == 0)
                {
                    QueryTableInTransaction(PatientQueries.BuildPatientPairQuery(GetProvider(), code, ResourceStrings.jg(),
                            out var insertParameters),
                        insertParameters);
                    dt = QueryTable(sql, paramers);
                    return dt.Rows[0][dt.Columns[0]].ToString();
                }

                return dt.Rows[0][dt.Columns[0]].ToString();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.jH());
                GetSettings().SendStatusUpdate(requestId, ResourceStrings.dk()).Wait();

                return null;
            }
        }

        /// <summary>
        /// Returns the first cell of the lookup for the given code. When there are no rows, the
        /// index access throws, and the catch returns null after sending a status update.
        /// </summary>
        private string GetTransactionCodeId(string requestId, string sProviderCode)
        {
            try
            {
                var dt = QueryTable(PatientQueries.BuildPatientCodeQuery(GetProvider(),
                    sProviderCode, out var paramers), paramers);
                return (dt.Rows[0][dt.Columns[0]].ToString());
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.jh());
                GetSettings().SendStatusUpdate(requestId, ResourceStrings.dk()).Wait();
                return null;
            }
        }

        /// <summary>
        /// Uses statements with no parameters: it selects the default code, inserts it when the
        /// table is empty, and selects again. On failure it returns null after a status update.
        /// </summary>
        private string GetDefaultCode(string requestId)
        {
            try
            {
                var dt = QueryTable(PatientQueries.DefaultSortClause, null);

                if (dt.Rows.Count == 0)
                {
                    QueryTableInTransaction(PatientQueries.DefaultFilterClause, null);
                    dt = QueryTable(PatientQueries.DefaultSortClause, null);
                    return dt.Rows[0][dt.Columns[0]].ToString();
                }

                return dt.Rows[0][dt.Columns[0]].ToString();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.jI());
                GetSettings().SendStatusUpdate(requestId, ResourceStrings.dk()).Wait();
                return null;
            }
        }

        /// <summary>
        /// Returns the first cell of the single-record query for the given id. When there are no
        /// rows, the index access throws, and the catch returns null after sending a status update.
        /// </summary>
        private string GetProviderCode(string requestId, string sProviderId)
        {
            try
            {
                var dt = QueryTable(
                    PatientQueries.BuildSinglePatientQuery(GetProvider(), sProviderId,
                        out var paramers), paramers);
                return (dt.Rows[0][dt.Columns[0]].ToString());
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.ji());
                GetSettings().SendStatusUpdate(requestId, ResourceStrings.dk()).Wait();
                return null;
            }
        }

        /// <summary>
        /// True only when the first cell equals ay(). An empty result, a non-numeric compatibility
        /// level or a query error is logged with the code and rethrown to ExecuteNonQuery.
        /// </summary>
        private bool ProviderExists(string sProviderCode, string compatibilityLevel)
        {
            try
            {
                var paramers = new List<IDbDataParameter>();
                var sql = PatientQueries.BuildPatientAppointmentQuery(GetProvider(), sProviderCode,
                    int.Parse(compatibilityLevel),
                    out paramers);
                var dt = QueryTable(sql, paramers);
                return dt.Rows[0][dt.Columns[0]].ToString() == ResourceStrings.ay();
            }
            catch (Exception ex)
            {
                var msg = ResourceStrings.jJ() + sProviderCode + ResourceStrings.hF();
                Log.LogException(ex, msg);
                throw;
            }
        }

        /// <summary>
        /// Loads appointments by id and makes sure each requested id is accounted for. The query
        /// gets only the ids that parse as integers. If none parse, every id comes back as a
        /// WasDeleted placeholder without a query being run. Errors are logged and rethrown.
        /// </summary>
        private List<JsonAppointment>
            LoadAppointmentsByIds(List<string> appointmentIds)
        {
            List<JsonAppointment> appointments = null;

            try
            {
                Log.WriteInfoLog(ResourceStrings.jj() + string.Join(ResourceStrings.jK(), appointmentIds));

                // The flag is true only for major Ju() with minor il(), and it is passed to the
                // batch query builder.
                var useLocalTime =
                    SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.Ju() &&
                    SettingsStore.GetSettings().EaglesoftMinorVersion == ResourceStrings.il();

                var tempIds = (from appointmentId in appointmentIds
                               where int.TryParse(appointmentId, out _)
                               select appointmentId).ToList();

                if (tempIds.Count == 0)
                {
                    Log.WriteInfoLog(ResourceStrings.jk());
                    return (from id in appointmentIds
                            select new JsonAppointment
                            {
                                AppointmentId = id,
                                WasDeleted = true
                            }).ToList();
                }

                var sql = PatientQueries.BuildPatientBatchQuery(GetProvider(), tempIds, out var paramers, useLocalTime);
                var appointmentsTable = QueryTable(sql, paramers);
                var json = ConvertDatabaseResponseToJson(appointmentsTable);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    json = CoreCommon.NormalizePath(json);
                    appointments = JsonConvert.DeserializeObject<List<JsonAppointment>>(json);
                }

                if (appointments == null)
                {
                    Log.WriteInfoLog(ResourceStrings.jL());
                    appointments = new List<JsonAppointment>();
                }

                var foundCount = appointments.Count;
                // Except compares the strings and yields each missing id once. For example, with
                // ids "5", "x" and "7" and only 5 returned, "x" and "7" become placeholders, found
                // is 1 and missing is 2. A requested "007" that comes back as "7" would also count
                // as missing.
                var missingIds = appointmentIds.Except(appointments.Select(appointment => appointment.AppointmentId)).ToList();
                if (missingIds.Count > 0)
                {
                    Log.WriteInfoLog(string.Format(ResourceStrings.jl(), missingIds.Count));
                    var missingAppointments = missingIds
                        .Select(id => new JsonAppointment { AppointmentId = id, WasDeleted = true })
                        .ToList();
                    appointments.AddRange(missingAppointments);
                }

                Log.WriteInfoLog(ResourceStrings.jM() + Environment.NewLine +
                                 string.Format(ResourceStrings.jm(), foundCount, Environment.NewLine) +
                                 string.Format(ResourceStrings.jN(), missingIds.Count));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.jn());
                throw;
            }

            return appointments;
        }

        /// <summary>
        /// Loads appointments in a range, paged by skip and take, with the query chosen by the same
        /// version flag as LoadAppointmentsByIds. It returns null when the table is empty, and
        /// callers treat that as no rows. Errors are logged and rethrown.
        /// </summary>
        private List<JsonAppointment>
            LoadAppointmentsByDateRange(DateTime startDate, DateTime endDate, int skip, int take)
        {
            List<JsonAppointment> appointments = null;

            try
            {
                Log.WriteInfoLog(string.Format(ResourceStrings.jO(), startDate, endDate) +
                                 string.Format(ResourceStrings.jo(), skip, take));
                var useLocalTime =
                    SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.Ju() &&
                    SettingsStore.GetSettings().EaglesoftMinorVersion == ResourceStrings.il();
                string sql;
                List<IDbDataParameter> paramers;
                if (useLocalTime)
                {
                    sql = PatientQueries.BuildAppointmentChangeQuery(GetProvider(),
                        startDate, endDate, skip, take, out paramers);
                }
                else
                {
                    sql = PatientQueries.BuildAppointmentSearchQuery(GetProvider(),
                        startDate,
                        endDate, skip, take, out paramers);
                }

                var appointmentsTable = QueryTable(sql, paramers);
                var json = ConvertDatabaseResponseToJson(appointmentsTable);
                if (!string.IsNullOrEmpty(json))
                {
                    json = CoreCommon.NormalizePath(json);
                    appointments = JsonConvert.DeserializeObject<List<JsonAppointment>>(json);
                }
                var appointmentsCount = appointments?.Count ?? 0;
                Log.WriteInfoLog(string.Format(ResourceStrings.jP(),
                    appointmentsCount));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ex.Message);
                throw;
            }
            return appointments;
        }

        /// <summary>
        /// Same pattern as LoadAppointmentsByDateRange, but it reads changed appointments using
        /// audit queries chosen by the version flag; null means no rows.
        /// </summary>
        private List<JsonAppointment>
            LoadChangedAppointments(DateTime startDate, DateTime endDate, int skip, int take)
        {
            List<JsonAppointment> appointments = null;

            try
            {
                Log.WriteInfoLog(string.Format(ResourceStrings.jp(), startDate,
                    endDate) +
                                 string.Format(ResourceStrings.jo(), skip, take));
                var useLocalTime =
                    SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.Ju() &&
                    SettingsStore.GetSettings().EaglesoftMinorVersion == ResourceStrings.il();
                string sql;
                List<IDbDataParameter> paramers;
                if (useLocalTime)
                {
                    sql = PatientQueries.BuildPatientAuditQuery(GetProvider(), startDate,
                        endDate, skip, take, out paramers);
                }
                else
                {
                    sql = PatientQueries.BuildAppointmentAuditQuery(GetProvider(), startDate,
                        endDate,
                        skip, take, out paramers);
                }

                var appointmentsTable = QueryTable(sql, paramers);
                var json = ConvertDatabaseResponseToJson(appointmentsTable);

                if (!string.IsNullOrEmpty(json))
                {
                    json = CoreCommon.NormalizePath(json);

                    appointments = JsonConvert.DeserializeObject<List<JsonAppointment>>(json);
                }

                var appointmentsCount = appointments?.Count ?? 0;
                Log.WriteInfoLog(string.Format(ResourceStrings.jQ(),
                    appointmentsCount));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ex.Message);
                throw;
            }
            return appointments;
        }

        /// <summary>
        /// Returns true or throws. On legacy versions it runs the short statement and stops if
        /// IsAppointmentTrackingReady reports that setup is done. Otherwise it picks an unused
        /// reason code from jr() and runs the filter statement built with it. Other versions run
        /// one statement. A null result at any step throws.
        /// </summary>
        private bool PrepareAppointmentTracking()
        {
            try
            {
                var dbVersionCode = (GetDbVersionCode());

                string sql;
                object pStatus;
                if (IsLegacyVersion())
                {
                    sql = PatientQueries.BuildSelectColumnsShort(dbVersionCode);
                    pStatus = QueryTableInTransaction(sql, null);
                    if (pStatus == null)
                        throw new Exception(ResourceStrings.jq());
                    Log.WriteInfoLog(ResourceStrings.jR());
                    if (IsAppointmentTrackingReady())
                        return true;
                    var sReasonCode = GetFreeReasonCode(ResourceStrings.jr());
                    var query = PatientQueries.BuildFormattedFilter(dbVersionCode, sReasonCode);
                    pStatus = QueryTableInTransaction(query, null);
                    if (pStatus == null)
                        throw new Exception(ResourceStrings.jS());
                    Log.WriteInfoLog(ResourceStrings.js());
                }
                else
                {
                    sql = PatientQueries.BuildSelectColumns(dbVersionCode);
                    pStatus = QueryTableInTransaction(sql, null);
                    if (pStatus == null)
                        throw new Exception(ResourceStrings.jT());
                    Log.WriteInfoLog(ResourceStrings.jt());
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Mirrors PrepareAppointmentTracking for patients, using the patient field-list
        /// statements, IsPatientTrackingReady and a free reason code from jV(). It also returns
        /// true or throws.
        /// </summary>
        private bool PreparePatientTracking()
        {
            try
            {
                var dbVersionCode = (GetDbVersionCode());
                string sql;
                object pStatus;
                if (IsLegacyVersion())
                {
                    sql = PatientQueries.BuildPatientFieldListShort(dbVersionCode);
                    pStatus = QueryTableInTransaction(sql, null);
                    if (pStatus == null)
                        throw new Exception(ResourceStrings.jU());
                    Log.WriteInfoLog(ResourceStrings.ju());
                    if (!IsPatientTrackingReady())
                    {
                        var sReasonCode = GetFreeReasonCode(ResourceStrings.jV());
                        var query = PatientQueries.BuildFormattedFilterAlt(dbVersionCode, sReasonCode);
                        pStatus = QueryTableInTransaction(query, null);
                        if (pStatus == null)
                            throw new Exception(ResourceStrings.jv());
                        Log.WriteInfoLog(ResourceStrings.jW());
                    }
                }
                else
                {
                    sql = PatientQueries.BuildPatientFieldList(dbVersionCode);
                    pStatus = QueryTableInTransaction(sql, null);
                    if (pStatus == null)
                        throw new Exception(ResourceStrings.jw());
                    Log.WriteInfoLog(ResourceStrings.jX());
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Compares the first cell of the table-list query with ay(). An empty result throws on the
        /// index access, and the error is logged and rethrown.
        /// </summary>
        private bool IsAppointmentTrackingReady()
        {
            try
            {
                var dt = QueryTable(
                    PatientQueries.GetTableListQuery(), null);
                return dt.Rows[0][dt.Columns[0]].ToString() == ResourceStrings.ay();
            }
            catch (Exception ex)
            {
                Log.LogException(ex,
                    ResourceStrings.jx());
                throw;
            }
        }

        /// <summary>
        /// Same check as IsAppointmentTrackingReady, run against the provider-list query.
        /// </summary>
        private bool IsPatientTrackingReady()
        {
            try
            {
                var dt = QueryTable(
                    PatientQueries.GetProviderListQuery(), null);
                return dt.Rows[0][dt.Columns[0]].ToString() == ResourceStrings.ay();
            }
            catch (Exception ex)
            {
                Log.LogException(ex,
                    ResourceStrings.jY());
                throw;
            }
        }

        /// <summary>
        /// True when the insert returns a non-null result. Exceptions are logged and rethrown to
        /// UpdateRecordDate, which catches them.
        /// </summary>
        private bool InsertAppointment(int appointmentId, DateTime startTime, string providerId)
        {
            try
            {
                Log.WriteInfoLog(string.Format(ResourceStrings.jy(),
                    appointmentId, startTime));
                string sql;
                List<IDbDataParameter> paramers;
                sql = PatientQueries.BuildAppointmentInsertQuery(GetProvider(), appointmentId, startTime, providerId, out paramers);
                return (QueryTableInTransaction(sql, paramers) != null);
            }
            catch (Exception ex)
            {
                Log.LogException(ex,
                    ResourceStrings.jZ());
                throw;
            }
        }

        /// <summary>
        /// Builds the update with the current database version code, so it relies on
        /// GetDbVersionCode's fallback when the connection name has no version key. It returns true
        /// on a non-null result.
        /// </summary>
        private bool UpdateAppointmentProvider(int appointmentId)
        {
            try
            {
                Log.WriteInfoLog(string.Format(ResourceStrings.jz(),
                    appointmentId));
                string sql;
                List<IDbDataParameter> paramers;
                sql = PatientQueries.BuildProviderUpdateQuery(GetProvider(), appointmentId, GetDbVersionCode(), out paramers);
                var pStatus = QueryTableInTransaction(sql, paramers);
                return (pStatus != null);
            }
            catch (Exception ex)
            {
                Log.LogException(ex,
                    ResourceStrings.KA());
                throw;
            }
        }

        /// <summary>
        /// Loads patients in a range, paged by skip and take, through the same JSON pipeline as the
        /// appointment loaders; null means no rows. Errors are logged and rethrown.
        /// </summary>
        private List<PatientRecord>
            LoadPatients(DateTime startDate, DateTime endDate, int skip, int take)
        {
            List<PatientRecord> feedbacks = null;

            try
            {
                Log.WriteInfoLog(string.Format(ResourceStrings.Ka(), startDate, endDate) +
                                 string.Format(ResourceStrings.jo(), skip, take));
                string sql;
                List<IDbDataParameter> parameters;
                sql = PatientQueries.BuildAppointmentFullQuery(GetProvider(), startDate, endDate,
                    skip, take, out parameters);
                var feedbackTable = QueryTable(sql, parameters);
                var json = ConvertDatabaseResponseToJson(feedbackTable);

                if (!string.IsNullOrEmpty(json))
                {
                    json = CoreCommon.NormalizePath(json);

                    feedbacks = JsonConvert.DeserializeObject<List<PatientRecord>>(json);
                }
                var feedbackCount = feedbacks?.Count ?? 0;
                Log.WriteInfoLog(string.Format(ResourceStrings.KB(), feedbackCount));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.Kb());
                throw;
            }
            return feedbacks;
        }

        /// <summary>
        /// Like LoadPatients, but it uses the change-set query so only changed patients are
        /// returned; null means no rows.
        /// </summary>
        private List<PatientRecord>
            LoadChangedPatients(DateTime startDate, DateTime endDate, int skip, int take)
        {
            List<PatientRecord> feedbacks = null;

            try
            {
                Log.WriteInfoLog(string.Format(ResourceStrings.KC(), startDate,
                    endDate) +
                                 string.Format(ResourceStrings.jo(), skip, take));
                string sql;
                List<IDbDataParameter> paramers;
                sql = PatientQueries.BuildAppointmentChangeSetQuery(GetProvider(), startDate,
                    endDate, skip, take, out paramers);
                var feedbackTable = QueryTable(sql, paramers);
                var json = ConvertDatabaseResponseToJson(feedbackTable);

                if (!string.IsNullOrEmpty(json))
                {
                    json = CoreCommon.NormalizePath(json);

                    feedbacks = JsonConvert.DeserializeObject<List<PatientRecord>>(json);
                }

                var feedbackCount = feedbacks?.Count ?? 0;
                Log.WriteInfoLog(string.Format(ResourceStrings.Kc(), feedbackCount));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ex.Message);
                throw;
            }
            return feedbacks;
        }

        /// <summary>
        /// Starts at 99 and, if 99 is already used in the given table, scans down from 98 to 2 for
        /// the first free integer. For example, with used codes 99, 98 and 96 the result is 97. If
        /// 98 to 2 are all taken, 99 is kept. A query error is logged and 99 is returned.
        /// </summary>
        private int GetFreeReasonCode(string tableName)
        {
            var edsReasonCode = 99;

            try
            {
                var sql = PatientQueries.BuildTableFilter(tableName);
                var table = QueryTable(sql, null);

                var reasonCodes = new List<int>();

                if (table?.Rows != null)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        // Rows whose first cell does not parse as an integer are skipped, so they
                        // never block a code.
                        if (row?.ItemArray != null && row.ItemArray.Any() && (int.TryParse(row.ItemArray[0].ToString(),
                            out var reasonCode)))
                        {
                            reasonCodes.Add(reasonCode);
                        }
                    }
                }

                Log.WriteInfoLog(ResourceStrings.KD() + tableName + ResourceStrings.Kd() + string.Join(ResourceStrings.jK(), reasonCodes));

                if (reasonCodes.Contains(edsReasonCode))
                {
                    for (var i = edsReasonCode - 1; i > 1; i--)
                    {
                        if (reasonCodes.Contains(i)) continue;
                        edsReasonCode = i;
                        break;
                    }
                }

                Log.WriteInfoLog(string.Format(ResourceStrings.KE(), edsReasonCode, tableName));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ex.Message);
            }

            return edsReasonCode;
        }

        /// <summary>
        /// Reads a version value from the connection name using the provider's connection-string
        /// builder. When that fails or finds nothing, it falls back to Kg() for the legacy version
        /// set and KH() for all others. Errors are logged, not thrown.
        /// </summary>
        private string GetDbVersionCode()
        {
            string dbVersion = null;

            try
            {
                var connectionString = GetConnectionName();
                if (!string.IsNullOrEmpty(connectionString))
                {
                    var connectionStringBuilder = GetProvider().CreateConnectionStringBuilder();
                    // The match is found in an upper-cased copy but applied to the original
                    // string. The text is kept up to startIndex + 4, followed by BP() and then the
                    // rest from the next KF() onward, before the builder parses it.
                    var startIndex =
                        connectionString.ToUpper().IndexOf(ResourceStrings.Ke(), StringComparison.Ordinal);
                    if (startIndex >= 0)
                    {
                        var endIndex = connectionString.IndexOf(ResourceStrings.KF(),
                            startIndex + 4,
                            StringComparison.Ordinal);

                        if (endIndex > startIndex)
                        {
                            connectionString = connectionString.Substring(0, startIndex + 4) + ResourceStrings.BP() +
                                               connectionString
                                                   .Substring(endIndex);
                        }
                    }

                    connectionStringBuilder.ConnectionString = connectionString;

                    if (connectionStringBuilder.ContainsKey(ResourceStrings.Kf()))
                    {
                        dbVersion = connectionStringBuilder[ResourceStrings.Kf()].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.KG());
            }

            if (string.IsNullOrEmpty(dbVersion))
            {
                // Same version set as IsLegacyVersion, but without its check that both settings
                // are present.
                if (SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.Ju() ||
                    SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.JV() ||
                    SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.Jv() ||
                    SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.JW() &&
                    SettingsStore.GetSettings().EaglesoftMinorVersion == ResourceStrings.il() ||
                    SettingsStore.GetSettings().EaglesoftMajorVersion == ResourceStrings.JW() &&
                    SettingsStore.GetSettings().EaglesoftMinorVersion == ResourceStrings.Jw())
                {
                    dbVersion = ResourceStrings.Kg();
                    
                }
                else
                {
                    dbVersion = ResourceStrings.KH();
                }
            }

            return dbVersion;
        }

        /// <summary>
        /// Runs the setup statement only when the check query returns no rows. Its result is not
        /// checked, and exceptions go up to GetConnectionString.
        /// </summary>
        private void EnsurePatientSchema()
        {
            var dt = QueryTable(
                PatientQueries.GetPatientSchemaQuery(), null);
            if (dt.Rows.Count == 0)
            {
                QueryTableInTransaction(PatientQueries.GetAppointmentSchemaQuery(), null);
            }
        }
    }
}
