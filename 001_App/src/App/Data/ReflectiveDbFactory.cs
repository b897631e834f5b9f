/*
 * Implements DatabaseFactory by loading a provider assembly at run time and creating its
 * connection, command, adapter, parameter and connection-string-builder types by name. Each type
 * name is the constructor's prefix plus a fixed suffix, so the one prefix must fit all five
 * lookups.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;
using nj;

namespace App.Data
{
    class ReflectiveDbFactory : DatabaseFactory
    {
        private readonly string typePrefix;
        private readonly Assembly providerAssembly;

        public ReflectiveDbFactory(string libraryPath, string dbPrefix)
        {
            typePrefix = dbPrefix;
            // The path is resolved against the application base directory, not the working
            // directory. The assembly is loaded once here for the factory's lifetime.
            providerAssembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, libraryPath));
        }

        public DbConnection CreateConnection(string connectionString)
        {
            // If prefix plus suffix names no type, GetType returns null and CreateInstance throws.
            // A wrong prefix therefore fails on first use, not in the constructor.
            var connection = (DbConnection)Activator.CreateInstance(providerAssembly.GetType(typePrefix + ResourceStrings.Kh()));
            connection.ConnectionString = connectionString;
            return connection;
        }

        public DbCommand CreateCommand(string commandText, DbConnection connection)
        {
            var command = (DbCommand)Activator.CreateInstance(providerAssembly.GetType(typePrefix + ResourceStrings.KI()));
            command.Connection = connection;
            command.CommandText = commandText;
            return command;
        }

        public DbDataAdapter CreateAdapter(DbCommand command)
        {
            var adapter = (DbDataAdapter)Activator.CreateInstance(providerAssembly.GetType(typePrefix + ResourceStrings.Ki()));
            adapter.SelectCommand = command;
            return adapter;
        }

        public DbParameter CreateParameter(string name, DbType type, object value, int size = 0)
        {
            var parameter = (DbParameter)Activator.CreateInstance(providerAssembly.GetType(typePrefix + ResourceStrings.KJ()));
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            // Size stays at the provider default unless a positive size is given.
            if (size > 0)
            {
                parameter.Size = size;
            }

            return parameter;
        }

        public DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return (DbConnectionStringBuilder)Activator.CreateInstance(providerAssembly.GetType(typePrefix + ResourceStrings.Kj()));
        }
    }
}
