/*
 * Wraps a backup file name and parses a timestamp out of it once, in the constructor; after that
 * the name and the parsed time are read-only.
 */
using System;

namespace VELRENIA.SmileSvc {
    /// <summary>
    /// Summary description for BackupFile
    /// </summary>
    public class BackupFile {
        private string _FileName = null;
        private DateTime _BackupTime;

        public BackupFile(string FileName) {
            _FileName = FileName;
            _BackupTime = DateTimeFromFileName(FileName);
        }

        public string FileName {
            get {
                return _FileName;
            }
        }

        public DateTime BackupDateTime {
            get {
                return _BackupTime;
            }
        }

        /// <summary>
        /// Removes hyphens and spaces, then takes the 14 characters that end four before the end
        /// and reads them as yyyyMMddHHmmss. After stripping, the name must end in those digits
        /// plus four more characters, such as a dot and a three-letter extension. A short or null
        /// name, a non-digit or an impossible date throws, and the method returns
        /// DateTime.MinValue.
        /// </summary>
        private DateTime DateTimeFromFileName(string FileName) {
            try {
                string FN = FileName.Replace("-", "");
                FN = FN.Replace(" ", "");
                FN = FN.Substring(FN.Length - 18, 14);
                int Year = int.Parse(FN.Substring(0, 4));
                int Month = int.Parse(FN.Substring(4, 2));
                int Day = int.Parse(FN.Substring(6, 2));
                int Hour = int.Parse(FN.Substring(8, 2));
                int Minute = int.Parse(FN.Substring(10, 2));
                int Second = int.Parse(FN.Substring(12, 2));                
                return new DateTime(Year, Month, Day, Hour, Minute, Second);
            } catch {
                return DateTime.MinValue;
            }
        }
    }
}
