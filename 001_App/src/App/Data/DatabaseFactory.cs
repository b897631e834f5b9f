/*
 * Creates ADO.NET connection, command, adapter, parameter and connection-string builder objects
 * behind one interface, so callers work with the Db base types without naming a provider.
 * CreateParameter's size defaults to 0.
 */
using System.Data;
using System.Data.Common;

namespace App.Data
{
    internal interface DatabaseFactory
    {
        DbConnection CreateConnection(string connectionString);

        DbCommand CreateCommand(string commandText, DbConnection connection);

        DbDataAdapter CreateAdapter(DbCommand command);

        DbParameter CreateParameter(string name, DbType type, object value, int size = 0);

        DbConnectionStringBuilder CreateConnectionStringBuilder();
    }
}
