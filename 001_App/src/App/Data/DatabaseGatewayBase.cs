/*
 * Base for database gateways. Subclasses supply the abstract read and update operations. The base
 * holds the settings, the DatabaseFactory provider and the connection name, and offers two helpers
 * that run a query into a DataTable. Both helpers take the same instance semaphore, so queries on
 * one gateway run one at a time. Each call opens a fresh connection from the provider and closes
 * it before returning. The provider and connection name must be set through the protected setters
 * before either helper runs; if the provider is still null, the outer handler logs the error and
 * the helper returns null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Agent;
using Common.Log;
using Microsoft.CSharp.RuntimeBinder;
using nj;

namespace App.Data {
   internal abstract class DatabaseGatewayBase {
      private AppSettings settings;
      private DatabaseFactory provider;
      private string connectionName;

      /// <summary>
      /// None of the abstract members are called by this base class, so each subclass alone decides
      /// how records are read and written.
      /// </summary>
      public abstract string GetDatabaseName();

      public abstract bool IsConnected();

      public abstract string GetConnectionString(string name);

      public abstract bool ExecuteWithOptions(string recordId, string branchId, IntegrationMessages.PaymentData payment);

      public abstract bool ExecuteWithOptionsAlt(string recordId, string branchId, IntegrationMessages.RefundData refund);

      public abstract bool ExecuteNonQuery(string recordId, string branchId);

      public abstract List<IntegrationMessages.AppointmentDetails> GetRecordsByIds(List<string> ids);

      public abstract List<IntegrationMessages.AppointmentDetails> GetRecordsByDateRange(DateTime rangeStart, DateTime rangeEnd, int timeoutMinutes, int maxRecords);

      public abstract List<IntegrationMessages.AppointmentDetails> GetSummariesByDateRange(DateTime rangeStart, DateTime rangeEnd, int timeoutMinutes, int maxRecords);

      public abstract bool UpdateRecordDate(string recordId, string branchId, string value, DateTime timestamp);

      public abstract bool TryUpdateRecordDate(string recordId, string branchId, string value, DateTime timestamp);

      public abstract List<IntegrationMessages.PatientDetails> GetRecordsForPeriod(DateTime rangeStart, DateTime rangeEnd, int timeoutMinutes, int maxRecords);

      public abstract List<IntegrationMessages.PatientDetails> TryGetRecordsForPeriod(DateTime rangeStart, DateTime rangeEnd, int timeoutMinutes, int maxRecords);

      public abstract bool HasPendingChanges();

      public abstract bool IsReady();
      [System.Reflection.Obfuscation(Exclude = true)]
      protected abstract string ConvertDatabaseResponseToJson(DataTable dataTable);

      [global::System.Runtime.CompilerServices.SpecialName]
      protected AppSettings GetSettings() {
         return this.settings;
      }

      [global::System.Runtime.CompilerServices.SpecialName]
      public void SetSettings(AppSettings value) {
         this.settings = value;
      }

      [global::System.Runtime.CompilerServices.SpecialName]
      protected DatabaseFactory GetProvider() {
         return this.provider;
      }

      [global::System.Runtime.CompilerServices.SpecialName]
      protected void SetProvider(DatabaseFactory value) {
         this.provider = value;
      }

      [global::System.Runtime.CompilerServices.SpecialName]
      protected string GetConnectionName() {
         return this.connectionName;
      }

      [global::System.Runtime.CompilerServices.SpecialName]
      protected void SetConnectionName(string value) {
         this.connectionName = value;
      }

      [global::System.Runtime.CompilerServices.SpecialName]
      private SemaphoreSlim GetQueryLock() {
         return this.queryLock;
      }

      /// <summary>
      /// Returns null when the failure comes before the table exists, for example when Open throws.
      /// A failure in Fill or in the connection log is caught by the inner handler, which logs it
      /// and returns the table as it stands, so a caller can get an empty or partly filled table
      /// instead of null. Errors from creating the connection, command or adapter reach the outer
      /// handler, which returns null.
      /// </summary>
      protected DataTable QueryTable(string query, List<IDbDataParameter> parameters = null) {
         // Wait comes before the try, so the Release in finally runs only once the permit is held.
         this.GetQueryLock().Wait();
         try {
            DataTable table = null;
            using (DbConnection connection = this.GetProvider().CreateConnection(this.GetConnectionName())) {
               using (DbCommand command = this.GetProvider().CreateCommand(query, connection)) {
                  using (DbDataAdapter adapter = this.GetProvider().CreateAdapter(command)) {
                     try {
                        connection.Open();
                        table = new DataTable();
                        // A null or empty list skips AddRange and the query runs without
                        // parameters.
                        if (parameters != null && parameters.Any()) {
                           adapter.SelectCommand.Parameters.AddRange(parameters.ToArray());
                        }
                        adapter.Fill(table);
                        // Logging runs only after a successful Fill; a binder error while reading
                        // connection members is handled as a query failure.
                        LogConnectionInfo(connection, ResourceStrings.EP());
                     }
                     catch (Exception ex) {
                        Log.LogException(ex, ResourceStrings.Ep());
                     }
                     finally {
                        connection.Close();
                     }
                  }
               }
            }
            return table;
         }
         catch (Exception ex) {
            Log.LogException(ex, ResourceStrings.EQ());
            return null;
         }
         finally {
            this.GetQueryLock().Release();
         }
      }

      /// <summary>
      /// Like QueryTable, but the select runs in a transaction begun on the new connection and
      /// committed after Fill. Any failure inside, including one during rollback, is logged and
      /// yields null, so a caller never sees a partial table. Nothing is logged on success.
      /// </summary>
      protected DataTable QueryTableInTransaction(string query, List<IDbDataParameter> parameters = null) {
         this.GetQueryLock().Wait();
         try {
            DataTable table;
            using (DbConnection connection = this.GetProvider().CreateConnection(this.GetConnectionName())) {
               using (DbCommand command = this.GetProvider().CreateCommand(query, connection)) {
                  using (DbDataAdapter adapter = this.GetProvider().CreateAdapter(command)) {
                     try {
                        connection.Open();
                        adapter.SelectCommand.Transaction = connection.BeginTransaction();
                        table = new DataTable();
                        if (parameters != null && parameters.Any()) {
                           adapter.SelectCommand.Parameters.AddRange(parameters.ToArray());
                        }
                        adapter.Fill(table);
                        adapter.SelectCommand.Transaction.Commit();
                     }
                     catch (Exception ex) {
                        Log.LogException(ex, ResourceStrings.Eq());
                        command.Transaction.Rollback();
                        table = null;
                     }
                     finally {
                        connection.Close();
                     }
                  }
               }
            }
            return table;
         }
         catch (Exception ex) {
            Log.LogException(ex, ResourceStrings.ER());
            return null;
         }
         finally {
            this.GetQueryLock().Release();
         }
      }

      /// <summary>
      /// Builds one info line from a fixed prefix, three formatted values read from the connection,
      /// and the caller's message, in that order. The members are resolved at run time against the
      /// provider's actual connection type, and a type that lacks one of them throws.
      /// </summary>
      private static void LogConnectionInfo(object connection, string message) {
         var parts = new string[5];
         parts[0] = ResourceStrings.Er();
         parts[1] = string.Format(ResourceStrings.ES(), GetMemberValue(ref CallSiteCache.ServerNameCall, ResourceStrings.Es(), connection));
         parts[2] = string.Format(ResourceStrings.ET(), GetMemberValue(ref CallSiteCache.DataSourceCall, ResourceStrings.Et(), connection));
         parts[3] = string.Format(ResourceStrings.EU(), GetMemberValue(ref CallSiteCache.ConnectionNameCall, ResourceStrings.Eu(), connection));
         parts[4] = message;
         Log.WriteInfoLog(string.Concat(parts));
      }

      /// <summary>
      /// Creates the call site on first use and stores it through ref in the static cache field, so
      /// the binder is built once per member for the whole process; later calls go straight to the
      /// cached Target delegate. Each cache field must always be paired with the same member name,
      /// because the name is fixed into the site when it is created.
      /// </summary>
      private static object GetMemberValue(ref CallSite<Func<CallSite, object, object>> site, string memberName, object target) {
         if (site == null) {
            site = CallSite<Func<CallSite, object, object>>.Create(
               Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(DatabaseGatewayBase),
                  new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
         }
         return site.Target(site, target);
      }

      /// <summary>
      /// With one permit, at most one helper runs per gateway instance, while separate instances
      /// don't block each other.
      /// </summary>
      private readonly SemaphoreSlim queryLock = new SemaphoreSlim(1, 1);

      private static class CallSiteCache {
         public static CallSite<Func<CallSite, object, object>> ConnectionNameCall;
         public static CallSite<Func<CallSite, object, object>> DataSourceCall;
         public static CallSite<Func<CallSite, object, object>> ServerNameCall;
      }
   }
}
