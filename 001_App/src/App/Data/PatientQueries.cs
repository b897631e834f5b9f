/*
 * Assembles SQL command text and matching parameter lists for patient and appointment data. Each
 * Build...Query method creates provider-specific parameters through the DatabaseFactory it is
 * given and returns them through the out list alongside the command text, so the caller must run
 * that text with exactly that list. All returned text is built from ResourceStrings accessors,
 * while the inline constants hold complete statements of their own. Fragment helpers splice an
 * alias, number or value between fixed pieces to form column lists and filters.
 * BuildAppointmentColumns serves the full and change-set appointment builders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using nj;

namespace App.Data
{
    internal static class PatientQueries
    {
        /// <summary>
        /// Sums each responsible party's balances across every patient row that names it, counting
        /// only rows where at least one balance column is non-zero. It then inner-joins the party's
        /// own patient row, its account row and the rows of
        /// usp_Report_AccountsReceivableByResponsibleParty(NULL). CURRENT already adds estimated
        /// insurance and Amount Due subtracts it again: current 100, estimated insurance 40 and
        /// thirty-day 20 give CURRENT 140 and Amount Due 140 + 20 - 40 = 120. Only practice_id 1
        /// rows whose function row has contract 0.00 remain, sorted by last name and then first
        /// name.
        /// </summary>
        public const string AccountsReceivableReportQuery = "SELECT\r\n  \"P\".\"patient_id\" AS \"Patient ID\",\r\n  \"P\".\"first_name\" AS \"First Name\",\r\n  \"P\".\"last_name\" AS \"Last Name\",\r\n  \"P\".\"cell_phone\" AS \"Cell Phone\",\r\n  \"RESP\".\"RespPartyId\" AS \"RespParty ID\",\r\n  \"P\".\"practice_id\" AS \"Practice Id\",\r\n  \"P\".\"preferred_dentist\" AS \"Provider\",\r\n        (\"RESP\".\"CURRENT\" + \"RESP\".\"ThirtyDay\" + \"RESP\".\"SixtyDay\" + \"RESP\".\"NinetyDay\" + \"RESP\".\"CONTRACT\" - \"RESP\".\"EstIns\") AS \"Amount Due\",\r\n  \"p\".\"email_address\" AS \"Email Address\",\r\n  \"p\".\"sex\" AS \"Sex\",\r\n  \"p\".\"birth_date\" AS \"Birth Date\"\r\nFROM(SELECT\r\n            P1.responsible_party AS \"RespPartyId\",\r\n            SUM(P1.current_bal) + sum(P1.estimated_insurance) AS \"CURRENT\",\r\n            SUM(P1.thirty_day) AS \"ThirtyDay\",\r\n            SUM(P1.sixty_day) AS \"SixtyDay\",\r\n            SUM(P1.ninety_day) AS \"NinetyDay\",\r\n            SUM(P1.contract_balance) AS \"CONTRACT\",\r\n            SUM(P1.estimated_insurance) AS \"EstIns\"\r\n        FROM patient P1\r\n        WHERE (P1.current_bal<> 0.00 OR P1.thirty_day<> 0.00 OR P1.sixty_day<> 0.00 OR P1.ninety_day<> 0.00 OR P1.contract_balance<> 0.00 OR P1.estimated_insurance<> 0.00)\r\n        GROUP BY P1.responsible_party) AS \"RESP\"\r\n    JOIN patient P ON \"P\".\"patient_id\" = \"RESP\".\"RespPartyId\"\r\nJOIN account A ON P.patient_id = A.patient_id\r\nJOIN usp_Report_AccountsReceivableByResponsibleParty(NULL) BAL ON P.patient_id = BAL.\"RespPartyId\"\r\nWHERE practice_id = 1 AND BAL.contract = 0.00\r\nORDER BY P.last_name, P.first_name;";


        /// <summary>
        /// Unqualified table names, the same spelling the inline accounts-receivable query and the
        /// appointment log insert use for these tables.
        /// </summary>
        public const string AppointmentTableName = "appointment";
        public const string PatientTableName = "patient";

        private const string AppointmentChangeTable = "solvavik_appointment_change";
        private const string AuditAppointmentTable = "solvavik_audit_appointment";
        private const string PatientChangeTable = "solvavik_patient_change";
        private const string AuditPatientTable = "solvavik_audit_patient";

        /// <summary>
        /// Picks each appointment's earliest provider by start_time with TOP 1 inside OUTER APPLY,
        /// so an appointment with no provider row still appears with a NULL provider_id. The LEFT
        /// joins likewise keep appointments lacking a patient, chair or practice. ISNULL turns
        /// missing status values into 0, and was_deleted and last_modified are constant literals.
        /// The text ends after the FROM clause, with no WHERE or ORDER BY.
        /// </summary>
        private const string AppointmentSelectOuterApply = "SELECT\r\n    a.appointment_id, \r\n    ISNULL(a.classification, 0) as classification, \r\n    ISNULL(a.confirmation_status, 0) as confirmation_status, \r\n    ISNULL(a.arrival_status, 0) as arrival_status, \r\n    a.start_time, a.end_time, a.allday_event, \r\n    a.patient_id, p.first_name, p.last_name, p.home_phone, p.cell_phone, \r\n    p.work_phone, p.email_address, p.birth_date,\r\n    first_prov.provider_id, a.appointment_type_id, s.practice_id, a.sooner_if_possible, \r\n    'false' AS was_deleted, '' as last_modified,\r\n    date_appointed\r\nFROM PPM.appointment a\r\nLEFT OUTER JOIN PPM.patient p\r\n    ON p.patient_id = a.patient_id\r\nLEFT OUTER JOIN PPM.chairs c\r\n    ON c.chair_num = a.location_id\r\nLEFT OUTER JOIN PPM.practice s\r\n    ON s.practice_id = c.practice_id\r\nOUTER APPLY\r\n(\r\n    -- find the first provider for this appointment\r\n    SELECT TOP 1 provider_id\r\n    FROM PPM.appointment_provider ap\r\n    WHERE ap.appointment_id = a.appointment_id\r\n    ORDER BY ap.start_time\r\n) AS first_prov\r\n";

        /// <summary>
        /// Returns the same columns as the OUTER APPLY form but finds the earliest provider by
        /// numbering each appointment's provider rows by start_time and joining only row 1. An
        /// appointment with no provider row still gets a NULL provider_id through the LEFT join.
        /// </summary>
        private const string AppointmentSelectRowNumber = "SELECT\r\n    a.appointment_id, \r\n    ISNULL(a.classification, 0) as classification, \r\n    ISNULL(a.confirmation_status, 0) as confirmation_status, \r\n    ISNULL(a.arrival_status, 0) as arrival_status, \r\n    a.start_time, a.end_time, a.allday_event, \r\n    a.patient_id, p.first_name, p.last_name, p.home_phone, p.cell_phone, \r\n    p.work_phone, p.email_address, p.birth_date,\r\n    first_prov.provider_id, a.appointment_type_id, s.practice_id, a.sooner_if_possible, \r\n    'false' AS was_deleted, '' as last_modified,\r\n    date_appointed\r\nFROM PPM.appointment a\r\nLEFT OUTER JOIN PPM.patient p\r\n    ON p.patient_id = a.patient_id\r\nLEFT OUTER JOIN PPM.chairs c\r\n    ON c.chair_num = a.location_id\r\nLEFT OUTER JOIN PPM.practice s\r\n    ON s.practice_id = c.practice_id\r\nLEFT OUTER JOIN\r\n(\r\n    -- find the first provider for this appointment\r\n    SELECT ROW_NUMBER() OVER (PARTITION BY appointment_id ORDER BY start_time) AS RowNum,\r\n    ap.provider_id, ap.appointment_id\r\n        FROM PPM.appointment_provider ap\r\n) AS first_prov\r\n    on first_prov.appointment_id = a.appointment_id\r\n        and first_prov.rownum = 1\r\n";

        /// <summary>
        /// Copies the appointment's current start_time into new_date and passes :UserName through
        /// user_id(). Because this is INSERT ... SELECT, an :AppointmentId with no matching
        /// appointment inserts no row instead of failing.
        /// </summary>
        private const string AppointmentLogInsert = "INSERT INTO appt_log \r\n(appt_id, user_id, new_date, appt_log_action) \r\nselect appointment_id, user_id(:UserName), start_time, :ApptLogAction from appointment where appointment_id = :AppointmentId";
        /// <summary>
        /// Sets status, confirmation date and note together for the single appointment matching
        /// :AppointmentId. The colon-prefixed names must match the names of the parameters bound
        /// with it.
        /// </summary>
        private const string ConfirmationUpdate = "UPDATE PPM.appointment \r\nSET confirmation_status = :ConfirmationStatus,\r\n    date_confirmed = :DateConfirmed,\r\n    confirmation_note = :ConfirmationNote\r\nWHERE appointment_id = :AppointmentId";

        /// <summary>
        /// Read once from ResourceStrings when the class is first initialized, after which every
        /// caller shares the same text.
        /// </summary>
        public static readonly string DefaultSortClause = ResourceStrings.Fu();
        public static readonly string DefaultFilterClause = ResourceStrings.FV();

        /// <summary>
        /// Binds value as one string parameter under the EV() name. BuildPatientLookupQuery and
        /// BuildAccountQuery bind the same name the same way, so the three differ only in the
        /// returned text.
        /// </summary>
        public static string BuildPatientByIdQuery(DatabaseFactory db, string value, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.EV(), DbType.String, value)
            };
            return ResourceStrings.Ev();
        }

        public static string BuildPatientLookupQuery(DatabaseFactory db, string value, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.EV(), DbType.String, value)
            };
            return ResourceStrings.EW();
        }

        /// <summary>
        /// Binds five parameters. The fourth is a new Guid created on every call, so two calls with
        /// equal arguments still differ, and it is passed as a Guid object declared DbType.String.
        /// text goes under Ex(), the name BuildPaymentPostQuery uses for its third argument.
        /// </summary>
        public static string BuildPaymentInsertQuery(DatabaseFactory db, decimal amount, int number, string patientId, string text, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.Ew(), DbType.Decimal, amount),
                db.CreateParameter(ResourceStrings.EX(), DbType.Int32, number),
                db.CreateParameter(ResourceStrings.Ex(), DbType.String, text),
                db.CreateParameter(ResourceStrings.EY(), DbType.String, Guid.NewGuid()),
                db.CreateParameter(ResourceStrings.Ey(), DbType.String, patientId)
            };
            return ResourceStrings.EZ();
        }

        /// <summary>
        /// Binds only patientId, under the Ey() name that every builder here taking a patient id
        /// reuses.
        /// </summary>
        public static string BuildSinglePatientQuery(DatabaseFactory db, string patientId, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.Ey(), DbType.String, patientId)
            };
            return ResourceStrings.Ez();
        }

        /// <summary>
        /// Binds patientId and then number under eA(), exactly as BuildPatientAppointmentCountQuery
        /// does, so the row query and the count query accept one argument set.
        /// </summary>
        public static string BuildPatientAppointmentQuery(DatabaseFactory db, string patientId, int number, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.Ey(), DbType.String, patientId),
                db.CreateParameter(ResourceStrings.eA(), DbType.Int32, number)
            };
            return ResourceStrings.ea();
        }

        public static string BuildPatientAppointmentCountQuery(DatabaseFactory db, string patientId, int number, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.Ey(), DbType.String, patientId),
                db.CreateParameter(ResourceStrings.eA(), DbType.Int32, number)
            };
            // Only the returned text, eB() instead of ea(), separates this from
            // BuildPatientAppointmentQuery.
            return ResourceStrings.eB();
        }

        /// <summary>
        /// first goes under the EV() name shared with the single-value lookups, and second under
        /// eb().
        /// </summary>
        public static string BuildPatientPairQuery(DatabaseFactory db, string first, string second, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.EV(), DbType.String, first),
                db.CreateParameter(ResourceStrings.eb(), DbType.String, second)
            };
            return ResourceStrings.eC();
        }

        public static string BuildAccountQuery(DatabaseFactory db, string value, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.EV(), DbType.String, value)
            };
            return ResourceStrings.ec();
        }

        /// <summary>
        /// code is bound under eD(), a name no other builder in this class uses.
        /// </summary>
        public static string BuildPatientCodeQuery(DatabaseFactory db, string code, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.eD(), DbType.String, code)
            };
            return ResourceStrings.ed();
        }

        /// <summary>
        /// second under eF() is added before first under eb(), so the list order differs from the
        /// argument order. third is bound under Ex(), the name BuildPaymentInsertQuery gives its
        /// text argument.
        /// </summary>
        public static string BuildPaymentPostQuery(DatabaseFactory db, decimal amount, string patientId, int number, string first, string second, string third,
            out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.eE(), DbType.Decimal, amount),
                db.CreateParameter(ResourceStrings.Ey(), DbType.String, patientId),
                db.CreateParameter(ResourceStrings.ee(), DbType.Int32, number),
                db.CreateParameter(ResourceStrings.eF(), DbType.String, second),
                db.CreateParameter(ResourceStrings.eb(), DbType.String, first),
                db.CreateParameter(ResourceStrings.Ex(), DbType.String, third)
            };
            return ResourceStrings.ef();
        }

        /// <summary>
        /// Creates one parameter per id, named by formatting KK() with the id's zero-based index.
        /// It splices the same formatted names, joined by eh(), between eH() and eI(). Because
        /// names and placeholders come from the same format and index, placeholder k always refers
        /// to patientIds[k]; three ids give indices 0, 1 and 2, three parameters and three
        /// placeholders. An empty list yields no parameters and nothing between eH() and eI(), and
        /// a null list throws from Select.
        /// </summary>
        public static string BuildPatientBatchQuery(DatabaseFactory db, List<string> patientIds, out List<IDbDataParameter> parameters, bool useAlternateSource = false)
        {
            parameters = new List<IDbDataParameter>();


            parameters.AddRange(patientIds.Select((id, index) => db.CreateParameter(string.Format(ResourceStrings.KK(), index), DbType.String, id)));

            // useAlternateSource chooses eg() over eG() as the leading text, the same pair that
            // separates BuildAppointmentChangeQuery from BuildAppointmentSearchQuery.
            return (useAlternateSource ? ResourceStrings.eg() : ResourceStrings.eG()) + ResourceStrings.eH() + string.Join(ResourceStrings.eh(), patientIds.Select((id, index) => string.Format(ResourceStrings.KK(), index))) + ResourceStrings.eI();
        }

        /// <summary>
        /// Prefixes eG() to the ei() format filled with 2, 1, 32, 16 and 64 in that order. It then
        /// binds secondValue first, followed by fromDate, toDate and firstValue. All six date-range
        /// builders in this class bind these four names in this order, so one argument set fits any
        /// of them.
        /// </summary>
        public static string BuildAppointmentSearchQuery(DatabaseFactory db, DateTime fromDate, DateTime toDate, int firstValue, int secondValue, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            var query = ResourceStrings.eG() +
                    string.Format(ResourceStrings.ei(), 2, 1, 32, 16, 64);
            parameters.Add(db.CreateParameter(ResourceStrings.eJ(), DbType.Int32, secondValue));
            parameters.Add(db.CreateParameter(ResourceStrings.ej(), DbType.DateTime, fromDate));
            parameters.Add(db.CreateParameter(ResourceStrings.eK(), DbType.DateTime, toDate));
            parameters.Add(db.CreateParameter(ResourceStrings.ek(), DbType.Int32, firstValue));
            return query;
        }

        /// <summary>
        /// Identical to BuildAppointmentSearchQuery except that the text starts with eg() instead
        /// of eG().
        /// </summary>
        public static string BuildAppointmentChangeQuery(DatabaseFactory db, DateTime fromDate, DateTime toDate, int firstValue, int secondValue, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            var query = ResourceStrings.eg() +
                    string.Format(ResourceStrings.ei(), 2, 1, 32, 16, 64);
            parameters.Add(db.CreateParameter(ResourceStrings.eJ(), DbType.Int32, secondValue));
            parameters.Add(db.CreateParameter(ResourceStrings.ej(), DbType.DateTime, fromDate));
            parameters.Add(db.CreateParameter(ResourceStrings.eK(), DbType.DateTime, toDate));
            parameters.Add(db.CreateParameter(ResourceStrings.ek(), DbType.Int32, firstValue));
            return query;
        }

        /// <summary>
        /// Fixed text from eL() with the four date-range parameters. BuildPatientAuditQuery differs
        /// only in taking its text from el().
        /// </summary>
        public static string BuildAppointmentAuditQuery(DatabaseFactory db, DateTime fromDate, DateTime toDate, int firstValue, int secondValue, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            var query = ResourceStrings.eL();
            parameters.Add(db.CreateParameter(ResourceStrings.eJ(), DbType.Int32, secondValue));
            parameters.Add(db.CreateParameter(ResourceStrings.ej(), DbType.DateTime, fromDate));
            parameters.Add(db.CreateParameter(ResourceStrings.eK(), DbType.DateTime, toDate));
            parameters.Add(db.CreateParameter(ResourceStrings.ek(), DbType.Int32, firstValue));
            return query;
        }

        public static string BuildPatientAuditQuery(DatabaseFactory db, DateTime fromDate, DateTime toDate, int firstValue, int secondValue, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            var query = ResourceStrings.el();
            parameters.Add(db.CreateParameter(ResourceStrings.eJ(), DbType.Int32, secondValue));
            parameters.Add(db.CreateParameter(ResourceStrings.ej(), DbType.DateTime, fromDate));
            parameters.Add(db.CreateParameter(ResourceStrings.eK(), DbType.DateTime, toDate));
            parameters.Add(db.CreateParameter(ResourceStrings.ek(), DbType.Int32, firstValue));
            return query;
        }

        /// <summary>
        /// Appends em() to a column list over eM() with no change table, so BuildAppointmentColumns
        /// closes that list with Fs().
        /// </summary>
        public static string BuildAppointmentFullQuery(DatabaseFactory db, DateTime fromDate, DateTime toDate, int firstValue, int secondValue, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            var query = BuildAppointmentColumns(ResourceStrings.eM(), null) + ResourceStrings.em();
            parameters.Add(db.CreateParameter(ResourceStrings.eJ(), DbType.Int32, secondValue));
            parameters.Add(db.CreateParameter(ResourceStrings.ej(), DbType.DateTime, fromDate));
            parameters.Add(db.CreateParameter(ResourceStrings.eK(), DbType.DateTime, toDate));
            parameters.Add(db.CreateParameter(ResourceStrings.ek(), DbType.Int32, firstValue));
            return query;
        }

        /// <summary>
        /// Joins two column lists with eO() and ends with eo(). The first list names eN() as table
        /// and en() as change table, taking the change-table branch. The second is the plain eM()
        /// list used by BuildAppointmentFullQuery.
        /// </summary>
        public static string BuildAppointmentChangeSetQuery(DatabaseFactory db, DateTime fromDate, DateTime toDate, int firstValue, int secondValue, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            var query = BuildAppointmentColumns(ResourceStrings.eN(), ResourceStrings.en()) +
                    ResourceStrings.eO() + BuildAppointmentColumns(ResourceStrings.eM(), null) + ResourceStrings.eo();
            parameters.Add(db.CreateParameter(ResourceStrings.eJ(), DbType.Int32, secondValue));
            parameters.Add(db.CreateParameter(ResourceStrings.ej(), DbType.DateTime, fromDate));
            parameters.Add(db.CreateParameter(ResourceStrings.eK(), DbType.DateTime, toDate));
            parameters.Add(db.CreateParameter(ResourceStrings.ek(), DbType.Int32, firstValue));
            return query;
        }

        /// <summary>
        /// The middle parameter does not come from an argument; it always carries the fixed string
        /// from eQ(). appointmentId goes under eq(), the same name BuildAppointmentInsertQuery
        /// uses.
        /// </summary>
        public static string BuildProviderUpdateQuery(DatabaseFactory db, int appointmentId, string value, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.eP(), DbType.String, value),
                db.CreateParameter(ResourceStrings.ep(), DbType.String, ResourceStrings.eQ()),
                db.CreateParameter(ResourceStrings.eq(), DbType.Int32, appointmentId)
            };
            return ResourceStrings.eR();
        }

        /// <summary>
        /// The status parameter is always ConfirmationStatus.Daily bound as Int32; only the date,
        /// note and appointment id come from the caller.
        /// </summary>
        public static string BuildAppointmentInsertQuery(DatabaseFactory db, int appointmentId, DateTime date, string note, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>
            {
                db.CreateParameter(ResourceStrings.er(), DbType.Int32, ConfirmationStatus.Daily),
                db.CreateParameter(ResourceStrings.eS(), DbType.DateTime, date),
                db.CreateParameter(ResourceStrings.es(), DbType.String, note),
                db.CreateParameter(ResourceStrings.eq(), DbType.Int32, appointmentId)
            };
            return ResourceStrings.eT();
        }


        /// <summary>
        /// Places alias six times between fixed fragments, as literal text rather than as a
        /// parameter. BuildSelectColumnsShort shares the first five fragments and five aliases,
        /// then ends with eX() where this version has eW(), alias and ew().
        /// </summary>
        public static string BuildSelectColumns(string alias)
        {
            return ResourceStrings.et() + alias + ResourceStrings.eU() + alias + ResourceStrings.eu() + alias + ResourceStrings.eV() + alias +
                   ResourceStrings.ev() + alias + ResourceStrings.eW() + alias + ResourceStrings.ew();
        }

        public static string BuildSelectColumnsShort(string alias)
        {
            return ResourceStrings.et() + alias + ResourceStrings.eU() + alias + ResourceStrings.eu() + alias + ResourceStrings.eV() + alias + ResourceStrings.ev() + alias +
                   ResourceStrings.eX();
        }

        /// <summary>
        /// Returns fixed text and creates no parameters, like the other Get...Query methods.
        /// </summary>
        public static string GetTableListQuery()
        {
            return ResourceStrings.ex();
        }

        public static string GetProviderListQuery()
        {
            return ResourceStrings.eY();
        }

        /// <summary>
        /// value is placed between ey() and eZ() as literal text, with no parameter, so it becomes
        /// part of the SQL exactly as given.
        /// </summary>
        public static string BuildTableFilter(string value)
        {
            return ResourceStrings.ey() + value + ResourceStrings.eZ();
        }

        /// <summary>
        /// Fills the ez() format: slot 0 gets FA(), slot 1 the number, and alias and Fa() alternate
        /// three times in slots 2 through 7. BuildFormattedFilterAlt fills FB() with Fb() and FC()
        /// in the same slot layout.
        /// </summary>
        public static string BuildFormattedFilter(string alias, int number)
        {
            return string.Format(ResourceStrings.ez(), ResourceStrings.FA(), number, alias, ResourceStrings.Fa(), alias, ResourceStrings.Fa(), alias,
                ResourceStrings.Fa());
        }

        public static string BuildFormattedFilterAlt(string alias, int number)
        {
            return string.Format(ResourceStrings.FB(), ResourceStrings.Fb(), number, alias, ResourceStrings.FC(), alias, ResourceStrings.FC(), alias,
                ResourceStrings.FC());
        }

        /// <summary>
        /// Uses the same interleaving as BuildSelectColumns with the Fc() to Ff() fragments. alias
        /// appears six times here and five times in the short form, which ends with FG().
        /// </summary>
        public static string BuildPatientFieldList(string alias)
        {
            return ResourceStrings.Fc() + alias + ResourceStrings.FD() + alias + ResourceStrings.Fd() + alias + ResourceStrings.FE() + alias +
                   ResourceStrings.Fe() + alias + ResourceStrings.FF() + alias + ResourceStrings.Ff();
        }

        public static string BuildPatientFieldListShort(string alias)
        {
            return ResourceStrings.Fc() + alias + ResourceStrings.FD() + alias + ResourceStrings.Fd() + alias + ResourceStrings.FE() + alias +
                   ResourceStrings.Fe() + alias + ResourceStrings.FG();
        }

        /// <summary>
        /// Inserts value four times, between Fg(), FH(), Fh(), FH() again and FI(), so every
        /// occurrence carries the same text.
        /// </summary>
        public static string BuildSearchClause(string value)
        {
            return ResourceStrings.Fg() + value + ResourceStrings.FH() + value + ResourceStrings.Fh() + value + ResourceStrings.FH() + value +
                   ResourceStrings.FI();
        }

        public static string GetAuditSchemaQuery()
        {
            return ResourceStrings.Fi();
        }

        public static string GetPatientSchemaQuery()
        {
            return ResourceStrings.FJ();
        }

        public static string GetAppointmentSchemaQuery()
        {
            return ResourceStrings.Fj();
        }

        /// <summary>
        /// The first splice uses source, which is changeTable when one is given and tableName
        /// otherwise; each of the fifteen later splices uses tableName. For example,
        /// BuildAppointmentChangeSetQuery passes eN() and en(), so en() leads and eN() fills the
        /// rest.
        /// </summary>
        private static string BuildAppointmentColumns(string tableName, string changeTable = null)
        {
            var source = changeTable ?? tableName;
            var query = ResourceStrings.FK() + source + ResourceStrings.Fk() + tableName + ResourceStrings.FL() + tableName + ResourceStrings.Fl() + tableName +
                    ResourceStrings.FM() + tableName + ResourceStrings.Fm() + tableName + ResourceStrings.FN() + tableName + ResourceStrings.Fn() + tableName +
                    ResourceStrings.FO() + tableName + ResourceStrings.Fo() + tableName + ResourceStrings.FP() + tableName + ResourceStrings.Fp() + tableName +
                    ResourceStrings.FQ() + tableName + ResourceStrings.Fq() + tableName + ResourceStrings.FR() + tableName + ResourceStrings.Fr() + tableName +
                    ResourceStrings.FS();
            // With no change table the list is closed by Fs(). Otherwise FT(), tableName, Ft(),
            // changeTable and FU() are appended instead, so the change table name appears a second
            // time.
            if (string.IsNullOrEmpty(changeTable))
            {
                query += ResourceStrings.Fs();
            }
            else
            {
                query = query + ResourceStrings.FT() + tableName +
                    ResourceStrings.Ft() + changeTable + ResourceStrings.FU();
            }

            return query;
        }
    }
}
