/*
 * Keeps in-memory registries as DataTables: websocket connections keyed by their connection guid
 * and grouped by an integer workstation id, process connections tagged with a RelatedProcessType,
 * and owner entries keyed by a serial number. Each mutating method takes the shared one-slot gate,
 * discards uncommitted edits, makes its change and commits it with AcceptChanges. On an exception
 * it rolls back with RejectChanges, logs, and returns false or nothing. The lookup methods take no
 * gate and query the rows with LINQ. In ConnectionTable, AddConnection and the removal method
 * GetIdByGuid keep one active row per workstation, which FindById and FindByGuid rely on because
 * their SingleOrDefault throws if two rows match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using nj;

namespace Agent {
  /// <summary>
  /// Base of every table here; the semaphore starts with one free slot, so only one gated call runs
  /// at a time per table instance, and each Wait must be paired with a Release in finally or later
  /// calls block forever.
  /// </summary>
  internal abstract class IConnectionCount : DataTable {
    public int RowCount() => Rows.Count;
    protected System.Threading.SemaphoreSlim Gate() => semaphore;
    readonly System.Threading.SemaphoreSlim semaphore = new System.Threading.SemaphoreSlim(1, 1);
  }
}
namespace App.Data {
  using Fleck;
  internal class ConnectionTable : ConnectionTableBase {
    #region  Constructors and Destructors 
    public ConnectionTable() {
      // add BlackSide parameter
      Columns.Add(ResourceStrings.KX(), typeof(bool));
      Columns[ResourceStrings.KX()].DefaultValue = false;

      // TransactionIdentifier
      Columns.Add(ResourceStrings.Kx(), typeof(string));
      Columns[ResourceStrings.Kx()].Unique = false;
      // The key is the base guid column again, so adding a guid already present throws a
      // constraint error that the callers catch.
      PrimaryKey = new[] {
        Columns[ResourceStrings.Iz()]
      };
    }
    #endregion

    #region Methods 
    /// <summary>
    /// The first connection for a workstation is always marked active, whatever isActive says,
    /// because FindById finds no active row for it; a later one added as active replaces the active
    /// row. Values go in column order: guid, connection,
    /// workstation id, active flag. The name column stays null. A guid already present breaks the
    /// primary key, is logged, and returns false.
    /// </summary>
    public bool AddConnection(IWebSocketConnection connection, int id, bool isActive = false) {
      Gate().Wait();
      try {
        // Discards edits left uncommitted by anyone else, so the AcceptChanges below commits only
        // this call's changes.
        RejectChanges();

        if (FindById(id) == default) isActive = true;
        // An active newcomer takes over from the workstation's active row, so one stays active.
        else if (isActive) foreach (var row in this.AsEnumerable().Where(dr => dr.Field<int>(ResourceStrings.ia()) == id)) row[ResourceStrings.KX()] = false;

        // Add new connections
        Rows.Add(connection.ConnectionInfo.Id, connection, id, isActive);

        AcceptChanges();

        return true;
      }
      catch (Exception ex) {
        // Also undoes the active flags cleared above, so a failed add leaves the workstation's
        // previous active row in place.
        RejectChanges();
        Common.Log.Log.LogException(ex, ResourceStrings.KY());
        return false;
      }
      finally {
        Gate().Release();
      }
    }
    /// <summary>
    /// Despite its name, removes the row with this guid and, if that row was active, promotes the
    /// first inactive row of the same workstation; it hides the base int GetIdByGuid, which
    /// FindByGuid still reaches through base. An unknown guid changes nothing.
    /// </summary>
    public new void GetIdByGuid(System.Guid guid) {
      Gate().Wait();
      try {
        foreach (DataRow row in Rows)
          // matched Guid
          if ((Guid)row[ResourceStrings.Iz()] == guid) {
            RejectChanges();

            if ((bool)row[ResourceStrings.KX()]) {
              // Get another BlackSide in APR
              var newBlackSide = this.AsEnumerable().Where(dr => dr.Field<int>(ResourceStrings.ia()) == (int)row[ResourceStrings.ia()] && !dr.Field<bool>(ResourceStrings.KX())).FirstOrDefault();

              // Set another BlackSide in APR
              if (newBlackSide != null) newBlackSide[ResourceStrings.KX()] = true;
            }

            row.Delete();
            AcceptChanges();

            // Leaving the loop is required: the row is gone after AcceptChanges, and continuing to
            // enumerate the changed Rows collection would throw.
            break;
          }
      }
      catch (Exception ex) {
        RejectChanges();
        Common.Log.Log.LogException(ex, ResourceStrings.Ky());
      }
      finally {
        Gate().Release();
      }
    }
    public void SetName(Guid id, string transactionId) {
      // find DataRow with same
      Gate().Wait();
      try {
        // Commits pending edits instead of discarding them; an absent guid leaves the table
        // unchanged and logs nothing.
        AcceptChanges();
        var dataRow = this.AsEnumerable().Where(dr => dr.Field<Guid>(ResourceStrings.Iz()) == id).FirstOrDefault();
        if (dataRow != null) {
          // Set transactionId
          dataRow[ResourceStrings.Kx()] = transactionId;
        }
        AcceptChanges();
      }
      catch (Exception ex) {
        RejectChanges();
        Common.Log.Log.LogException(ex, ResourceStrings.KZ());
      }
      finally {
        Gate().Release();
      }
    }
    /// <summary>
    /// Returns null both for an unknown guid and for a row whose name was never set, since
    /// Field&lt;string&gt; maps DBNull to null.
    /// </summary>
    public string GetName(Guid guid) => this.AsEnumerable().Where(dr => dr.Field<Guid>(ResourceStrings.Iz()) == guid).Select(dr => dr.Field<string>(ResourceStrings.Kx())).SingleOrDefault();
    /// <summary>
    /// Returns the workstation's active connection or null; SingleOrDefault throws if two of its
    /// rows are active.
    /// </summary>
    public IWebSocketConnection FindById(int id) => this.AsEnumerable().Where(dr => dr.Field<bool>(ResourceStrings.KX()) && dr.Field<int>(ResourceStrings.ia()) == id).Select(dr => dr.Field<IWebSocketConnection>(ResourceStrings.iA())).SingleOrDefault();
    /// <summary>
    /// Resolves the guid's workstation through the base GetIdByGuid, evaluated for each row, then
    /// returns that workstation's active connection; an unknown guid yields 0, so it matches an
    /// active row of workstation 0 if one exists.
    /// </summary>
    public IWebSocketConnection FindByGuid(Guid guid) => this.AsEnumerable().Where(dr => dr.Field<bool>(ResourceStrings.KX()) && dr.Field<int>(ResourceStrings.ia()) == base.GetIdByGuid(guid)).Select(dr => dr.Field<IWebSocketConnection>(ResourceStrings.iA())).SingleOrDefault();
    public IWebSocketConnection FindByKey(Guid guid) => this.AsEnumerable().Where(dr => dr.Field<Guid>(ResourceStrings.Iz()) == guid).Select(dr => dr.Field<IWebSocketConnection>(ResourceStrings.iA())).SingleOrDefault();
    /// <summary>
    /// Returns every connection of the workstation, active or not, and an empty list when it has
    /// none.
    /// </summary>
    public List<IWebSocketConnection> FindAllById(int id) => this.AsEnumerable().Where(dr => dr.Field<int>(ResourceStrings.ia()) == id).Select(dr => dr.Field<IWebSocketConnection>(ResourceStrings.iA())).ToList();
    /// <summary>
    /// Uses the base RowCount, which lists the connection objects, and compares their
    /// ConnectionInfo.Id rather than the guid column.
    /// </summary>
    public bool ContainsGuid(Guid guid) => RowCount().Any(connection => connection.ConnectionInfo.Id == guid);
    /// <summary>
    /// Only positive ids can report true: a missing id gives FirstOrDefault's 0, and the result is
    /// compared with 0, so IdExists(0) or IdExists(-1) is false even when such rows exist.
    /// </summary>
    public bool IdExists(int id) => this.AsEnumerable().Where(dr => dr.Field<int>(ResourceStrings.ia()) == id).Select(dr => dr.Field<int>(ResourceStrings.ia())).FirstOrDefault() > 0;

    #endregion
  }
}
namespace App.Data {
  using Core.Utilities;
  using Fleck;
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>
  /// Tracks process connections per workstation, each tagged with a RelatedProcessType that
  /// defaults to Unknown.
  /// </summary>
  internal class ProcessTable : ConnectionTableBase {
    #region  Constructors and Destructors 
    public ProcessTable() {
      Columns.Add(ResourceStrings.Kz(), typeof(RelatedProcessType));
      Columns[ResourceStrings.Kz()].DefaultValue = RelatedProcessType.Unknown;
      Columns[ResourceStrings.Kz()].Unique = false;

      PrimaryKey = new[] {
        Columns[ResourceStrings.Iz()]
      };
    }
    #endregion
    #region Methods 
    public bool AddProcess(IWebSocketConnection connection, int id, RelatedProcessType processType = RelatedProcessType.Unknown) {
      Gate().Wait();
      try {
        RejectChanges();
        // A guid already present throws on the primary key; the catch logs it and returns false.
        Rows.Add(connection.ConnectionInfo.Id, connection, id, processType);
        AcceptChanges();
        return true;
      }
      catch (System.Exception ex) {
        RejectChanges();
        Common.Log.Log.LogException(ex, ResourceStrings.kA());
        return false;
      }
      finally {
        Gate().Release();
      }
    }
    /// <summary>
    /// Removes the row for the guid and returns true; returns false when the guid is absent or the
    /// delete fails. Returning from inside try still releases the gate in finally.
    /// </summary>
    public new bool GetIdByGuid(System.Guid guid) {
      Gate().Wait();
      try {
        foreach (DataRow row in Rows)
          // matched Guid
          if ((Guid)row[ResourceStrings.Iz()] == guid) {
            RejectChanges();
            row.Delete();
            AcceptChanges();
            return true;
          }
      }
      catch (System.Exception ex) {
        RejectChanges();
        Common.Log.Log.LogException(ex, ResourceStrings.ka());
      }
      finally {
        Gate().Release();
      }
      return false;
    }
    public void SetProcessType(System.Guid guid, RelatedProcessType processType) {
      Gate().Wait();
      try {
        RejectChanges();
        var dataRow = this.AsEnumerable().Where(dr => dr.Field<Guid>(ResourceStrings.Iz()) == guid).FirstOrDefault();
        if (dataRow != null) {
          dataRow[ResourceStrings.Kz()] = processType;
        }
        AcceptChanges();
      }
      catch (Exception ex) {
        RejectChanges();
        Common.Log.Log.LogException(ex, ResourceStrings.kB());
      }
      finally {
        Gate().Release();
      }
    }
    /// <summary>
    /// An unknown guid yields default(RelatedProcessType), the enum's zero value.
    /// </summary>
    public RelatedProcessType GetProcessType(Guid guid) => this.AsEnumerable().Where(dr => dr.Field<Guid>(ResourceStrings.Iz()) == guid).Select(dr => dr.Field<RelatedProcessType>(ResourceStrings.Kz())).SingleOrDefault();
    public IEnumerable<IWebSocketConnection> FindConnectionsById(int id) => this.AsEnumerable().Where(dr => dr.Field<int>(ResourceStrings.ia()) == id).Select(dr => dr.Field<IWebSocketConnection>(ResourceStrings.iA())).ToList();
    /// <summary>
    /// Returns null when no row matches; SingleOrDefault throws if two processes of the same type
    /// share a workstation.
    /// </summary>
    public IWebSocketConnection FindConnection(int id, RelatedProcessType processType) => this.AsEnumerable().Where(dr => dr.Field<int>(ResourceStrings.ia()) == id && dr.Field<RelatedProcessType>(ResourceStrings.Kz()) == processType).Select(dr => dr.Field<IWebSocketConnection>(ResourceStrings.iA())).SingleOrDefault();
    public bool ContainsProcess(System.Guid guid) => RowCount().Any(connection => connection.ConnectionInfo.Id == guid);
    #endregion
  }
}
namespace App.Data {
  /// <summary>
  /// Tracks sessions by serial number, the primary key, and by connection string; both columns are
  /// unique, so a session repeating either value is rejected.
  /// </summary>
  internal class OwnerTable : Agent.IConnectionCount {
    #region  Constructors and Destructors 
    public OwnerTable() {
      Columns.Add(ResourceStrings.Bk(), typeof(string));
      Columns[ResourceStrings.Bk()].Unique = true;

      Columns.Add(ResourceStrings.Dq(), typeof(string));
      Columns[ResourceStrings.Dq()].Unique = true;

      Columns.Add(ResourceStrings.IY(), typeof(Agent.PaymentSessionBase));
      PrimaryKey = new[] {
        Columns[ResourceStrings.Bk()]
      };
    }
    #endregion
    #region Methods
    /// <summary>
    /// Insert new entry
    /// </summary>
    public bool AddEntry(Agent.PaymentSessionBase session) {
      Gate().Wait();
      try {
        RejectChanges();
        // Only the first two columns are filled, so the session column stays DBNull; a repeated
        // serial number or connection string throws a constraint error, which is logged and
        // returns false.
        Rows.Add(session.SerialNumber, session.ConnectionString);
        AcceptChanges();
        return true;
      }
      catch (System.Exception ex) {
        RejectChanges();
        Common.Log.Log.LogException(ex, ResourceStrings.Iy());
        return false;
      }
      finally {
        Gate().Release();
      }
    }
    /// <summary>
    /// Delete entry
    /// </summary>
    public void RemoveEntry(Agent.PaymentSessionBase session) {
      Gate().Wait();
      try {
        RejectChanges();
        // Rows.Find searches the primary key, the serial number column; a serial number not
        // present leaves the table unchanged.
        var dataRow = Rows.Find(session.SerialNumber);
        if (dataRow != null) {
          Rows.Remove(dataRow);
        }
        AcceptChanges();
      }
      catch (Exception ex) {
        RejectChanges();
        Common.Log.Log.LogException(ex, ResourceStrings.IZ());
      }
      finally {
        Gate().Release();
      }
    }
    #endregion
  }
}
namespace App.Data {
  using System.Collections.Generic;
  using System.Linq;
  using Fleck;
  /// <summary>
  /// Columns shared by the connection tables: a unique connection guid that is also the primary
  /// key, the websocket connection object, and the workstation id, which defaults to -1.
  /// </summary>
  abstract class ConnectionTableBase : Agent.IConnectionCount {
    #region  Constructors and Destructors 
    protected ConnectionTableBase() {
      // connectionInfo ID guid
      Columns.Add(ResourceStrings.Iz(), typeof(System.Guid));
      Columns[ResourceStrings.Iz()].Unique = true;

      // websocket connection
      Columns.Add(ResourceStrings.iA(), typeof(IWebSocketConnection));
      Columns[ResourceStrings.iA()].DefaultValue = null;
      Columns[ResourceStrings.iA()].Unique = false;

      // workstationId
      Columns.Add(ResourceStrings.ia(), typeof(int));
      Columns[ResourceStrings.ia()].DefaultValue = -1;
      Columns[ResourceStrings.ia()].Unique = false;

      PrimaryKey = new[] {
        Columns[ResourceStrings.Iz()]
      };
    }
    #endregion
    #region Methods 
    /// <summary>
    /// Convert the database to agentWebsocketCollection
    /// </summary>
    /// <returns>list of connectins</returns>
    public new List<IWebSocketConnection> RowCount() => Rows.Cast<DataRow>().Select(row => row.Field<IWebSocketConnection>(ResourceStrings.iA())).ToList();
    /// <summary>
    /// Returns the workstation id for the guid, or 0 when the guid is absent.
    /// </summary>
    public int GetIdByGuid(System.Guid guid) => this.AsEnumerable().Where(dr => dr.Field<System.Guid>(ResourceStrings.Iz()) == guid).Select(dr => dr.Field<int>(ResourceStrings.ia())).SingleOrDefault();
    #endregion
  }
}
