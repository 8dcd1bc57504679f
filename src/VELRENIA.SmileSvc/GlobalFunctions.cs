/*
 * Holds the process entry point, which runs SmileService as a Windows service. It also holds
 * shared helpers: one settings object per process, connection factories driven by it, lenient
 * integer conversion, time formatting, and a cached check of whether this machine should run the
 * service. The connection factories log a failure and return null instead of throwing, so callers
 * must handle null.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Web.Mail;
using System.IO;
using VELRENIA.SmileSvc.Gorgeous;
using System.Data.OleDb;

namespace VELRENIA.SmileSvc {
  /// <summary>
  /// Summary description for Globals.
  /// </summary>

  class GT {
    /// <summary>
    /// Built once, when the class is first used, and shared through the Settings property.
    /// </summary>
    private static Settings _Settings = new Settings();

    private GT() {                
    }

    public static Settings Settings {
      get {
        return _Settings;
      }
    }

    static void Main() {
      System.ServiceProcess.ServiceBase[] ServicesToRun;
      ServicesToRun = new System.ServiceProcess.ServiceBase[] { new SmileService() };
      System.ServiceProcess.ServiceBase.Run(ServicesToRun);
    }

    public static SqlConnection NewConnection() {
      return NewConnection(false);
    }

    /// <summary>
    /// Follows the same steps as NewConnection but adds the SQLOLEDB provider prefix. An empty
    /// server name returns null without logging.
    /// </summary>
    public static OleDbConnection NewOleDBConnection(bool NoDatabase) {

      try {
        string Server = Settings.DatabaseServer;
        if (Server.Length == 0) {
          return null;
        }
        string Instance = Settings.DatabaseInstance;
        string Database = NoDatabase ? string.Empty : Settings.DatabaseName;
        string UserName = Settings.DatabaseUser;
        string Password = Settings.DatabasePassword;
        bool WindowsSecurity = Settings.DatabaseIntegratedSecurity;

        string ConnectionString = GTData.BuildConnectionString(Server, Instance, Database, UserName, Password, WindowsSecurity, true);
        ConnectionString = "Provider=SQLOLEDB.1;" + ConnectionString;

        OleDbConnection connection = new OleDbConnection(ConnectionString);
        connection.Open();
        return connection;
      } catch (Exception ex) {
        GTLog.Append(ex);
        return null;
      }

    }

    /// <summary>
    /// With NoDatabase, the initial catalog is left out, so the login's default database is used.
    /// The connection comes back already open and belongs to the caller.
    /// </summary>
    public static SqlConnection NewConnection(bool NoDatabase) {
      try {
        string Server = Settings.DatabaseServer;
        if (Server.Length == 0) {
          return null;
        }
        string Instance = Settings.DatabaseInstance;
        string Database = NoDatabase ? string.Empty : Settings.DatabaseName;
        string UserName = Settings.DatabaseUser;
        string Password = Settings.DatabasePassword;
        bool WindowsSecurity = Settings.DatabaseIntegratedSecurity;

        string ConnectionString = GTData.BuildConnectionString(Server, Instance, Database, UserName, Password, WindowsSecurity, true);

        SqlConnection connection = new SqlConnection(ConnectionString);
        connection.Open();
        return connection;
      } catch (Exception ex) {
        GTLog.Append(ex);
        return null;
      }
    }

    /// <summary>
    /// Returns 0 for null, DBNull, an empty string, or anything Convert.ToInt32 rejects. So "12"
    /// gives 12 and "abc" gives 0, and a failed conversion looks the same as a real zero.
    /// </summary>
    public static int ToInt32(object Value) {
      if ((Value == null) || (Value == DBNull.Value)) {
        return 0;
      }

      if ((Value is string) && (((string)Value).Length == 0)) {
        return 0;
      }

      try {
        return Convert.ToInt32(Value);
      } catch {
        return 0;
      }
    }

    public static string AppPath {
      get {
        string fn = Process.GetCurrentProcess().MainModule.FileName;
        string dir = System.IO.Path.GetDirectoryName(fn);
        return dir;
      }
    }
    
    private static bool _ServiceActive = true;
    private static DateTime _ServiceActiveLastCheck = DateTime.MinValue;    

    /// <summary>
    /// While the last result was active, the database is asked on every call. After an inactive
    /// result, it is asked again only when ten minutes have passed, or sooner if the clock moved
    /// back. For example, if the check finds the service inactive at 10:00, calls until 10:10
    /// return false without a query.
    /// </summary>
    public static bool ServiceActive(SqlConnection Connection) {
      bool Check = false;

      if (_ServiceActive) {
        // We think this service is active, so check every time
        Check = true;
      } else {
        // We think this service is inactive, only check every 10 minutes
        DateTime FutureTime = _ServiceActiveLastCheck.AddMinutes(10);
        DateTime CurTime = DateTime.Now;
        
        Check = ((CurTime < _ServiceActiveLastCheck) || (CurTime > FutureTime));
      }
      if (Check) {
        _ServiceActive = CheckServiceActive(Connection);
        _ServiceActiveLastCheck = DateTime.Now;
      }

      return _ServiceActive;
    }

    /// <summary>
    /// If no machine name is configured, the host part of the database server setting is used:
    /// DBHOST\INST becomes DBHOST, and (local) counts as a match at once. The chosen name is
    /// compared with this computer's name, ignoring case.
    /// </summary>
    private static bool CheckServiceActive(SqlConnection Connection) {
      Settings Settings = new Settings(Connection);
      string ThisMachine = Settings.ServiceMachineName;
      if (ThisMachine.Length == 0) {
        ThisMachine = GT.Settings.DatabaseServer;
        int p = ThisMachine.IndexOf("\\");
        if (p > 0) {
          ThisMachine = ThisMachine.Substring(0, p);
        }
        if (string.Compare(ThisMachine, "(local)", true) == 0) {
          return true;
        }
      }
      string Current = System.Environment.MachineName;
      return (string.Compare(ThisMachine, Current, true) == 0);
    }

    public static string DateTimeToString() {
      return DateTimeToString(DateTime.Now);
    }

    /// <summary>
    /// Gives the day without a leading zero, the current culture's abbreviated month name, a
    /// four-digit year and 24-hour time.
    /// </summary>
    public static string DateTimeToString(DateTime Value) {
      return Value.ToString("d/MMM/yyyy HH:mm:ss");
    }

  }
}
