/*
 * Keeps the backup history and the PIN-bound devices in one SQLite file, reached through a single
 * process-wide instance. Each public method first makes sure the tables exist, then opens a fresh
 * connection for that one call under dbLock, so calls are serialized and no connection stays open
 * between them. A record added again for the same device and local path replaces the older row
 * inside one transaction. Binding is a single upsert keyed by device id, and IsBound counts the
 * matching rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using loggers;

namespace ZapyaUtilities.CamelLib
{
  /// <summary>One backed-up file kept on this PC for a device.</summary>
  public class DmBackupRecord
  {
    public long Id;
    public string DeviceId;
    public string Platform;
    public string FileName;
    /// <summary>Where the file is kept on this PC.</summary>
    public string LocalPath;
    /// <summary>The file's path on the device.</summary>
    public string RemotePath;
    public long Size;
    public long BackupTime;
  }

  /// <summary>
  /// The backup data kept in a SQLite file beside the settings: the backup history (one row per
  /// backed-up file) and the devices bound to this PC by PIN.
  /// </summary>
  public class DmBackupData
  {
    /// <summary>
    /// The path is fixed when the type is first used; DbPath can be reassigned later, and
    /// tableReadyIn makes the tables get created again in the new file.
    /// </summary>
    private static readonly DmBackupData instance = new DmBackupData(Path.Combine(IniFile.DataFolder, "backup.db"));
    private readonly object dbLock = new object();
    /// <summary>
    /// The DbPath the tables were last created in, or null before the first success.
    /// </summary>
    private string tableReadyIn;

    public static DmBackupData Instance
    {
      get { return instance; }
    }

    /// <summary>The SQLite file; tests point it elsewhere.</summary>
    internal string DbPath { get; set; }

    internal DmBackupData(string dbPath)
    {
      DbPath = dbPath;
    }

    /// <summary>
    /// Creates the parent folder first, because opening a database file in a missing folder fails;
    /// a bare file name has no folder and skips this step.
    /// </summary>
    private SqliteConnection Open()
    {
      string folder = Path.GetDirectoryName(DbPath);
      if (!string.IsNullOrEmpty(folder))
        Directory.CreateDirectory(folder);
      // Building the connection string through the builder keeps a path holding characters such as
      // ';' from being read as extra connection settings.
      SqliteConnection conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath }.ToString());
      conn.Open();
      return conn;
    }

    /// <summary>
    /// Binds args by position to $p0, $p1 and so on, so the SQL must name its parameters in the
    /// same order as args. A null argument becomes DBNull and is stored as SQL NULL: Command(conn,
    /// "... $p0 ... $p1", "dev", null) binds $p0 = "dev" and $p1 = NULL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection conn, string sql, params object[] args)
    {
      SqliteCommand cmd = conn.CreateCommand();
      cmd.CommandText = sql;
      for (int i = 0; i < args.Length; i++)
        cmd.Parameters.AddWithValue("$p" + i, args[i] ?? DBNull.Value);
      return cmd;
    }

    /// <summary>Creates the backup history table (and the bound devices table) when missing.</summary>
    public void CreateBackupHistoryTable()
    {
      try
      {
        lock (dbLock)
        {
          // The work is skipped only when the tables were made for this same path and the file
          // still exists, so a deleted database file is created again on the next call.
          if (tableReadyIn == DbPath && File.Exists(DbPath))
            return;
          using (SqliteConnection conn = Open())
          {
            // One command runs all four statements, and IF NOT EXISTS makes running them again
            // harmless.
            using (SqliteCommand cmd = Command(conn,
              "CREATE TABLE IF NOT EXISTS backup_history ("
              + "id INTEGER PRIMARY KEY AUTOINCREMENT, "
              + "device_id TEXT NOT NULL, "
              + "platform TEXT, "
              + "file_name TEXT, "
              + "local_path TEXT NOT NULL, "
              + "remote_path TEXT, "
              + "size INTEGER, "
              + "backup_time INTEGER);"
              + "CREATE INDEX IF NOT EXISTS backup_history_device ON backup_history(device_id);"
              + "CREATE TABLE IF NOT EXISTS bound_device ("
              + "device_id TEXT PRIMARY KEY, "
              + "bound_time INTEGER);"))
            {
              cmd.ExecuteNonQuery();
            }
          }
          // Set only after success, so a failed attempt is retried on the next call.
          tableReadyIn = DbPath;
        }
      }
      catch (Exception ex)
      {
        // The error is logged and swallowed; the caller's own query that follows then fails with
        // its own exception.
        loger.Instance.Error("CreateBackupHistoryTable: " + ex.Message);
      }
    }

    /// <summary>Records a backed-up file; a file backed up again at the same place replaces its row.</summary>
    public void AddBackupRecord(DmBackupRecord record)
    {
      // dbLock is taken again inside CreateBackupHistoryTable; C# lock is re-entrant, so this
      // would also work if that call were moved inside the lock below.
      CreateBackupHistoryTable();
      lock (dbLock)
      {
        using (SqliteConnection conn = Open())
        using (SqliteTransaction tx = conn.BeginTransaction())
        {
          // The delete and the insert share one transaction, so either both apply or neither does.
          // The new row gets a new id, which moves the file to the end of the id order.
          using (SqliteCommand del = Command(conn,
            "DELETE FROM backup_history WHERE device_id = $p0 AND local_path = $p1;",
            record.DeviceId, record.LocalPath))
          {
            del.Transaction = tx;
            del.ExecuteNonQuery();
          }
          using (SqliteCommand ins = Command(conn,
            "INSERT INTO backup_history (device_id, platform, file_name, local_path, remote_path, size, backup_time) "
            + "VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6); SELECT last_insert_rowid();",
            record.DeviceId, record.Platform, record.FileName, record.LocalPath, record.RemotePath,
            record.Size, record.BackupTime))
          {
            ins.Transaction = tx;
            // last_insert_rowid comes back as a long and is written back into the caller's record.
            record.Id = (long)ins.ExecuteScalar();
          }
          // Without this commit, disposing the transaction rolls back both the delete and the
          // insert.
          tx.Commit();
        }
      }
    }

    /// <summary>The files kept for a device, oldest first.</summary>
    public List<DmBackupRecord> GetBackupRecords(string deviceId)
    {
      CreateBackupHistoryTable();
      List<DmBackupRecord> list = new List<DmBackupRecord>();
      lock (dbLock)
      {
        using (SqliteConnection conn = Open())
        using (SqliteCommand cmd = Command(conn,
          "SELECT id, device_id, platform, file_name, local_path, remote_path, size, backup_time "
          + "FROM backup_history WHERE device_id = $p0 ORDER BY id;", deviceId))
        using (SqliteDataReader r = cmd.ExecuteReader())
        {
          while (r.Read())
          {
            // Nullable columns come back as "" or 0; device_id and local_path are NOT NULL, so
            // they are read directly.
            list.Add(new DmBackupRecord
            {
              Id = r.GetInt64(0),
              DeviceId = r.GetString(1),
              Platform = r.IsDBNull(2) ? "" : r.GetString(2),
              FileName = r.IsDBNull(3) ? "" : r.GetString(3),
              LocalPath = r.GetString(4),
              RemotePath = r.IsDBNull(5) ? "" : r.GetString(5),
              Size = r.IsDBNull(6) ? 0 : r.GetInt64(6),
              BackupTime = r.IsDBNull(7) ? 0 : r.GetInt64(7),
            });
          }
        }
      }
      return list;
    }

    public bool IsBound(string deviceId)
    {
      // Null or empty ids count as not bound, and the database is not touched.
      if (string.IsNullOrEmpty(deviceId))
        return false;
      CreateBackupHistoryTable();
      lock (dbLock)
      {
        using (SqliteConnection conn = Open())
        using (SqliteCommand cmd = Command(conn, "SELECT COUNT(*) FROM bound_device WHERE device_id = $p0;", deviceId))
        {
          // device_id is the primary key, so the count is 0 or 1.
          return (long)cmd.ExecuteScalar() > 0;
        }
      }
    }

    public void AddBound(string deviceId)
    {
      CreateBackupHistoryTable();
      lock (dbLock)
      {
        using (SqliteConnection conn = Open())
        using (SqliteCommand cmd = Command(conn,
          "INSERT OR REPLACE INTO bound_device (device_id, bound_time) VALUES ($p0, $p1);",
          deviceId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
        {
          cmd.ExecuteNonQuery();
        }
      }
    }
  }
}
