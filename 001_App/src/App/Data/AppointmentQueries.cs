/*
 * Produces SQL text and matching parameter lists for paged appointment and patient queries, and
 * leaves running them to the caller. Each Build method creates a new parameter list through its
 * out argument and fills it using DatabaseFactory.CreateParameter. It returns SQL assembled from
 * ResourceStrings fragments. The date builders nest a formatted paging fragment inside an outer
 * template, while the integer and string builders return a fixed fragment and only bind values.
 * The caller must pair the returned SQL with the parameters from the same call, since parameter
 * names and counts differ between methods.
 */
using System.Data;
using System.Collections.Generic;
using nj;

namespace App.Data
{
    /// <summary>
    /// Builds parameterized, paginated queries for patient and appointment data.
    /// </summary>
    internal static class AppointmentQueries
    {
        /// <summary>
        /// Column list for patient rows; {0} sits right after SELECT, so string.Format can place
        /// text before the first column.
        /// </summary>
        private const string PatientSelectTemplate = @"SELECT {0}
p.patient_id, p.first_name, p.last_name,
p.email, p.home_phone, p.mobile_phone,
p.work_phone, p.other_phone,
p.address_line1, p.address_line2,
p.city, p.state, p.zipcode,
p.birth_date, p.last_visit_date, p.status,
p.privacy_flags, p.modifiedtimestamp
FROM admin.v_patients p ";

        /// <summary>
        /// Appointment columns plus chosen patient fields; the LEFT OUTER JOIN on patient_guid
        /// keeps appointments with no matching patient, and their p columns come back NULL.
        /// </summary>
        private const string AppointmentSelectTemplate = @"SELECT {0}
a.appointment_id, a.appointment_date, a.start_hour,
a.start_minute, a.length, a.broken, a.broken_date, a.status_id,
a.provider_id, a.production_type, a.operatory_id, a.reason, a.appt_flag,
a.patient_id, a.patient_name, a.patient_phone,
a.modified_time_stamp,
p.first_name, p.last_name,
p.home_phone, p.mobile_phone, p.work_phone, p.other_phone,
p.email, p.birth_date
FROM admin.v_appt a
LEFT OUTER JOIN admin.v_patients p
    ON a.patient_guid = p.patient_guid ";

        public static string BuildAppointmentDateTimeFilter(DatabaseFactory dataAccess, System.DateTime dateTimeStart, System.DateTime dateTimeEnd,
            int page, int perPage, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            // The inner format receives perPage and a zero-based page because page is decremented
            // in place, so page 3 with perPage 20 passes 20 and 2, and page 1 passes 0; the result
            // fills {0} of the outer template.
            string sql = string.Format(ResourceStrings.Fv(), string.Format(ResourceStrings.FW(), perPage, page = page - 1))
                       + string.Format(ResourceStrings.Fw(), 1);
            // Start and end are each bound twice under four distinct names, so the SQL can test
            // the same range in two places.
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.FX(), DbType.DateTime, dateTimeStart, 0));
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.Fx(), DbType.DateTime, dateTimeEnd, 0));
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.FY(), DbType.DateTime, dateTimeStart, 0));
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.Fy(), DbType.DateTime, dateTimeEnd, 0));
            return sql;
        }

        public static string BuildAppointmentDateTimeFilterWithSuffix(DatabaseFactory dataAccess, System.DateTime dateTimeStart, System.DateTime dateTimeEnd,
            int page, int perPage, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            // Same paging as the four-parameter builder, but the trailing fragment binds just one
            // start and one end.
            string sql = string.Format(ResourceStrings.Fv(), string.Format(ResourceStrings.FW(), perPage, page = page - 1))
                       + ResourceStrings.FZ();
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.Fz(), DbType.DateTime, dateTimeStart, 0));
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fA(), DbType.DateTime, dateTimeEnd, 0));
            return sql;
        }

        public static string BuildAppointmentDateOnlyFilter(DatabaseFactory dataAccess, System.DateTime dateTimeStart, System.DateTime dateTimeEnd,
            int page, int perPage, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            string sql = string.Format(ResourceStrings.fa(), string.Format(ResourceStrings.FW(), perPage, page = page - 1))
                       + ResourceStrings.fB();
            // Values are cut to their day with .Date and sent as DbType.Date, so a start of 14:30
            // binds as that day's midnight.
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.Fz(), DbType.Date, dateTimeStart.Date, 0));
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fA(), DbType.Date, dateTimeEnd.Date, 0));
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fb(), DbType.Date, dateTimeStart.Date, 0));
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fC(), DbType.Date, dateTimeEnd.Date, 0));
            return sql;
        }

        public static string BuildAppointmentDateOnlyFilterWithSuffix(DatabaseFactory dataAccess, System.DateTime dateTimeStart, System.DateTime dateTimeEnd,
            int page, int perPage, out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            string sql = string.Format(ResourceStrings.fa(), string.Format(ResourceStrings.FW(), perPage, page = page - 1))
                       + ResourceStrings.fc();
            // Unlike the four-parameter date-only builder, these keep the full date-time values
            // and use DbType.DateTime.
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.Fz(), DbType.DateTime, dateTimeStart, 0));
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fA(), DbType.DateTime, dateTimeEnd, 0));
            return sql;
        }

        public static string BuildIntPairFilter(DatabaseFactory dataAccess, int perPage, int page,
            out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            // Here page is bound as given with no decrement, and perPage is added first.
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fD(), DbType.Int32, perPage, 0));
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fd(), DbType.Int32, page, 0));
            return ResourceStrings.fE();
        }

        public static string BuildSingleIntFilter(DatabaseFactory dataAccess, int page,
            out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            // The single value is page, bound under the same name the pair builder uses for
            // perPage.
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fD(), DbType.Int32, page, 0));
            return ResourceStrings.fe();
        }

        public static string BuildIntAndStringFilter(DatabaseFactory dataAccess, int patientID, string sortClause,
            out List<IDbDataParameter> parameters)
        {
            parameters = new List<IDbDataParameter>();
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fD(), DbType.Int32, patientID, 0));
            // A null sortClause stays null through ?.; otherwise it is cut to at most 500
            // characters, so a 620-character clause binds its first 500, matching the declared
            // size.
            parameters.Add(dataAccess.CreateParameter(ResourceStrings.fF(), DbType.String,
                sortClause?.Substring(0, System.Math.Min(sortClause.Length, 500)), 500));
            return ResourceStrings.ff();
        }
    }
}
