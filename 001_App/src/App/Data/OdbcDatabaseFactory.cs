using System.Data;
using System.Data.Common;
using System.Data.Odbc;

namespace App.Data
{
    /// <summary>
    /// ODBC implementation of DatabaseFactory. Each Create method returns a new ODBC object, and the
    /// casts require the connection and command passed in to be ODBC objects.
    /// </summary>
    internal class OdbcDatabaseFactory : DatabaseFactory
    {
        public DbConnection CreateConnection(string cs) => new OdbcConnection(cs);

        public DbCommand CreateCommand(string sql, DbConnection cn) => new OdbcCommand
        {
            Connection = (OdbcConnection)cn,
            CommandText = sql
        };

        public DbDataAdapter CreateAdapter(DbCommand command) => new OdbcDataAdapter
        {
            SelectCommand = (OdbcCommand)command
        };

        /// <summary>
        /// Size is set only when size is positive. The default of 0 leaves the provider's default
        /// size in place.
        /// </summary>
        public DbParameter CreateParameter(string paramName, DbType dbType, object value, int size = 0)
        {
            var p = new OdbcParameter
            {
                ParameterName = paramName,
                DbType = dbType,
                Value = value
            };
            if (size > 0)
            {
                p.Size = size;
            }
            return p;
        }

        public DbConnectionStringBuilder CreateConnectionStringBuilder() => new OdbcConnectionStringBuilder();
    }
}
