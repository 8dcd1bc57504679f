/*
 * Appends text entries to one log file per day in the root of drive C, and after each write
 * deletes such files older than ten days. A static field keeps the last text, so consecutive
 * identical standard entries are written only once.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.IO;
using System.Text;
using System.Data.SqlClient;

namespace VELRENIA.SmileSvc {
  /// <summary>
  /// Summary description for Log.
  /// </summary> 
  class GTLog {
    private static string _LastLog = null;

    private GTLog() {
    }

    public static void Append(Exception ex) {
      string Text = GetExceptionMessage(ex);
      Text += "\r\n" + "---------Stack Trace:" + "\r\n" + ex.StackTrace;
      Append(Text, false, false);
    }

    public static void Append(string Text) {
      Append(Text, false, false);
    }

    /// <summary>
    /// Extended entries are written only when the extended service log setting is on. Simple
    /// entries are written as bare text, with no separator or time header. Only standard entries
    /// are dropped as repeats, but every written entry replaces the remembered text.
    /// </summary>
    public static void Append(string Text, bool ExtendedLog, bool SimpleLog) {
      if (ExtendedLog && !GT.Settings.ExtendedServiceLog) {
        return;
      }
      if ((Text == _LastLog) && !ExtendedLog && !SimpleLog) {
        return;
      }
      _LastLog = Text;

      // S starts as null; in C#, appending to a null string yields just the appended text.
      string S = null;

      if (!SimpleLog) {
        S += "------------------------------------------------------------------" + "\r\n";
        S += "Date/Time: " + GT.DateTimeToString() + "\r\n";
      }
      S += Text;

      if (!SimpleLog) {
        S += "\r\n\r\n";
      }

      string F = System.IO.Path.Combine("C:\\", "log " + DateTime.Now.ToString("yyyy MM dd") + ".txt");
      FileStream fs = System.IO.File.Open(F, FileMode.Append, FileAccess.Write);
      byte[] b;
      try {        
        // ASCII encoding writes any non-ASCII character as a question mark.
        b = System.Text.Encoding.ASCII.GetBytes(S);
        fs.Write(b, 0, b.Length);
        fs.Flush();
      } finally {
        fs.Close();
      }
      DeleteOldLogFiles();
    }


    private static void DeleteOldLogFiles() {
      string[] TextFilePaths = Directory.GetFiles("C:\\", "*???? ?? ??.txt");
      // A file dated exactly ten days before today is kept, because only strictly earlier dates
      // are deleted.
      DateTime CutOffDate = DateTime.Now.Date.Subtract(new TimeSpan(10, 0, 0, 0));
      foreach (string logFilePath in TextFilePaths) {
        string FN = Path.GetFileName(logFilePath);
        DateTime LogFileDate = GetDateFromLogFileName(FN);
        if ((LogFileDate != DateTime.MinValue) && (LogFileDate < CutOffDate)) {
          File.Delete(logFilePath);          
        }
      }
    }

    /// <summary>
    /// Reads fixed offsets of a name like "log yyyy MM dd.txt": year at 4, month at 9 and day at
    /// 12. ToInt32 turns non-numeric parts into 0, the DateTime constructor then throws, and
    /// MinValue tells the caller to keep the file.
    /// </summary>
    private static DateTime GetDateFromLogFileName(string FileName) {
      try {
        int y = GT.ToInt32(FileName.Substring(4, 4));
        int m = GT.ToInt32(FileName.Substring(9, 2));
        int d = GT.ToInt32(FileName.Substring(12, 2));
        return new DateTime(y, m, d);
      } catch {
        return DateTime.MinValue;
      }
    }

    public static string GetExceptionMessage(Exception ex) {
      if (ex is SqlException) {
        return ((SqlException)ex).Message;
      } else {
        return ex.Message;
      }
    }
  }
}
