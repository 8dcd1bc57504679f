/*
 * Static helpers for running SQL Server commands and queries, and for building a connection string
 * from separate settings.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace VELRENIA.SmileSvc {
  /// <summary>
  /// Summary description for GTData.
  /// </summary>
  public class GTData {
    private GTData() {
    }

    /// <summary>
    /// Wraps the value in single quotes and doubles any quote inside, so it's becomes 'it''s'.
    /// </summary>
    public static string SQLQuote(string Value) {
      return "'" + Value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Opens a connection from the shared settings and closes it in finally, even when the command
    /// throws.
    /// </summary>
    public static void ExecuteSQL(string SQL) {
      SqlConnection Connection = GT.NewConnection();
      try {
        ExecuteSQL(SQL, Connection);
      } finally {
        Connection.Close();
      }
    }

    /// <summary>
    /// Runs on a connection the caller owns and leaves it open; only the command is disposed.
    /// </summary>
    public static void ExecuteSQL(string SQL, SqlConnection Connection) {
      SqlCommand cmd = new SqlCommand(SQL, Connection);
      try {
        cmd.ExecuteNonQuery();
      } finally {
        cmd.Dispose();
      }
    }

    /// <summary>
    /// Loads every row into memory before returning, so the connection is free for other commands
    /// while the caller walks the table.
    /// </summary>
    public static DataTable GetDataTable(string SQL, SqlConnection Connection) {
      DataTable dt = new DataTable();

      SqlDataAdapter da = new SqlDataAdapter(SQL, Connection);
      da.Fill(dt);
      da.Dispose();
      return dt;
    }


    /// <summary>
    /// A numeric instance becomes a port after a comma, and anything else becomes a named instance
    /// after a backslash. For example, srv with 1433 gives data source=srv,1433; and srv with SQLX
    /// gives data source=srv\SQLX;. An empty database adds no initial catalog.
    /// </summary>
    public static string BuildConnectionString(string Server, string Instance, string Database, string UserName, string Password, bool WindowsSecurity, bool DisablePooling) {
      string ConnectionString = "data source=" + Server;
      if (Instance.Length > 0) {
        int Port = GT.ToInt32(Instance);
        if (Port != 0) {
          ConnectionString += "," + Port.ToString();
        } else {
          ConnectionString += "\\" + Instance;
        }
      }
      ConnectionString += ";";

      if (Database.Length > 0) {
        ConnectionString += "initial catalog=" + Database + ";";
      }

      if (WindowsSecurity) {
        ConnectionString += "Integrated Security=SSPI;";
      } else {
        ConnectionString += "user id=" + UserName + ";";
        ConnectionString += "password=" + Password + ";";
      }

      return ConnectionString;
    }
  }
}
