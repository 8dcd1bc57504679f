/*
 * Exercises the scheduled backup in a fresh temporary folder: each test sets the backup settings,
 * makes tasks, lets the backup time set just ahead of them pass, then runs them and inspects the
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace VELRENIA.SmileSvc.Tests
{
	public class BackupTests
	{
		private string _Dir = Path.Combine(Path.GetTempPath(), "smile-backup-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// This object is never passed to the tasks, so its values reach TaskBackup only if the
		/// setters store them where the task reads them.
		/// </summary>
		private Settings _Settings = new Settings();

		public BackupTests()
		{
			Directory.CreateDirectory(_Dir);
			_Settings.ServiceMachineName = Environment.MachineName;
			_Settings.BackupDir = _Dir;
			_Settings.BackupEnabled = true;
			_Settings.BackupDays = "1111111";
			_Settings.BackupCount = 2;
		}

		// Tasks made now, with "Backup Time" a little ahead; returns once that time has passed.
		private TaskBackup[] TasksBeforeBackupTime(int Count)
		{
			TaskBackup[] tasks = Enumerable.Range(0, Count).Select(i => new TaskBackup()).ToArray();
			_Settings.BackupTime = DateTime.Now.AddSeconds(2).TimeOfDay;
			Thread.Sleep(3000);
			return tasks;
		}

		[Fact]
		public void BacksUpAndKeepsTheNewest()
		{
			foreach (string old in new string[] { "Smile2020-01-01 01-00-00.bak", "Smile2020-01-02 01-00-00.bak", "Smile2020-01-03 01-00-00.bak", "SmileTest2020-01-01 01-00-00.bak", "notes.txt" })
			{
				File.WriteAllText(Path.Combine(_Dir, old), old);
			}
			string marker = "Marker " + Guid.NewGuid().ToString("N");
			// The backup must contain this marker, so the value ends up in the database that gets
			// copied.
			_Settings.EmailName = marker;

			TasksBeforeBackupTime(1)[0].Run();

			// In ordinal order, "Smile2020-01-03" comes before the new backup's later date,
			// "SmileTest" comes after it because '2' precedes 'T', and lowercase "notes.txt" is
			// last; with a count of 2, the 01-01 and 01-02 backups are removed.
			string[] files = Directory.GetFiles(_Dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
			Assert.Equal(4, files.Length);
			Assert.Equal("Smile2020-01-03 01-00-00.bak", files[0]);
			Assert.Matches(@"^Smile\d{4}-\d\d-\d\d \d\d-\d\d-\d\d\.bak$", files[1]);
			Assert.Equal("SmileTest2020-01-01 01-00-00.bak", files[2]);
			Assert.Equal("notes.txt", files[3]);
			string backup = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(_Dir, files[1])));
			Assert.StartsWith("SQLite format 3", backup);
			Assert.Contains(marker, backup);
		}

		[Fact]
		public void NoBackupOnAnOffDayOrWhenDisabled()
		{
			TaskBackup[] tasks = TasksBeforeBackupTime(2);

			StringBuilder days = new StringBuilder("1111111");
			// Sunday is index 0, so on a Wednesday this gives "1110111".
			days[(int)DateTime.Now.DayOfWeek] = '0';
			_Settings.BackupDays = days.ToString();
			tasks[0].Run();
			Assert.Empty(Directory.GetFiles(_Dir));

			_Settings.BackupDays = "1111111";
			// A fresh task checks the disabled flag, so the result doesn't depend on any state the
			// first Run left behind.
			_Settings.BackupEnabled = false;
			tasks[1].Run();
			Assert.Empty(Directory.GetFiles(_Dir));
		}
	}
}
