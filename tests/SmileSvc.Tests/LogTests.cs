/*
 * Confirms that appending to the log deletes old dated log files under C:\, and that a failed
 * database connection is written to today's log instead of being thrown.
 */
using System;
using System.IO;
using Xunit;

namespace VELRENIA.SmileSvc.Tests
{
	public class LogTests
	{
		[Fact]
		public void DeletesOldLogsAndLogsWhyTheDatabaseIsUnreachable()
		{
			string old = Path.Combine("C:\\", "log 2020 01 01.txt");
			File.WriteAllText(old, "old");
			string marker = "Marker " + Guid.NewGuid().ToString("N");
			GTLog.Append(marker);
			Assert.False(File.Exists(old));

			INI ini = new INI(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "smile.ini"));
			string instance = new Settings().DatabaseInstance;
			// This instance value is expected to make the connection fail; the finally block
			// restores the old value so later tests can still connect.
			ini.SetIniSetting("Main", "DefaultInstance", "14399");
			try
			{
				new TaskSMS().Run();
			}
			finally
			{
				ini.SetIniSetting("Main", "DefaultInstance", instance);
			}
			string log = File.ReadAllText(Path.Combine("C:\\", "log " + DateTime.Now.ToString("yyyy MM dd") + ".txt"));
			// Searching only after the marker skips entries written earlier to the same day's
			// file.
			Assert.Contains("GT.NewConnection", log.Substring(log.IndexOf(marker)));
		}
	}
}
