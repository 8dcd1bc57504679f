/*
 * Scheduled full database backup with pruning of old backup files. Every minute Run checks that
 * the service is active on this machine, backups are enabled, today is allowed by BackupDays and
 * the time lies in the ten minutes after BackupTime. BackupDatabase has the server create the
 * folder and write a timestamped .bak file. DeleteOldBackupFiles then lists the folder through the
 * server, keeps the newest BackupCount matching files and deletes the rest. The class is its own
 * comparer for sorting files oldest first.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;



namespace VELRENIA.SmileSvc
{
	public class TaskBackup : Task, IComparer
	{
		/// <summary>
		/// Time of the previous check, starting at construction, so a service started inside the
		/// backup window does not back up until the next day's window.
		/// </summary>
		private DateTime _LastRunTime = DateTime.Now;
		public TaskBackup() : base(60000)
		{
				
		}

		public override void Run()
		{
			GTLog.Append("TaskBackup.Run called", true, false);

			SqlConnection		conn;
			DateTime			lastRunTime;


			lastRunTime = _LastRunTime;
			_LastRunTime = DateTime.Now;

			conn = GT.NewConnection();
			if (conn == null)
			{
				GTLog.Append("TaskBackup.Run exited as connection is null", true, true);
				return;
			}
			try
			{
				if (!GT.ServiceActive(conn))
				{
					GTLog.Append("TaskBackup.Run exited as service is not active on this machine", true, true);
					return;
				}

				Settings		sett;
				string			backupDays;

				sett = new Settings(conn);

				if (!sett.BackupEnabled)
				{
					GTLog.Append("TaskBackup.Run exited as backup is disabled.", true, true);
					return;
				}

				DateTime now = System.DateTime.Now;
				backupDays = sett.BackupDays;
				// DayOfWeek counts Sunday as 0; a day past the end of a short BackupDays string is
				// treated as allowed.
				int today = (int)now.DayOfWeek;

				if ((today < backupDays.Length) && (backupDays[today] == '0'))
				{
					GTLog.Append("TaskBackup.Run exited as backup not set to run for today.", true, true);
					return;
				}

				DateTime scheduleTime = now.Date.Add(sett.BackupTime);
				DateTime scheduleTimePlus = scheduleTime.Add(new TimeSpan(0,10,0));

				// e.g. BackupTime 01:00 gives a window from 01:00 to 01:10, and requiring the
				// previous check to be before 01:00 makes only the first check inside the window
				// start a backup.
				if (now > scheduleTime && now < scheduleTimePlus && lastRunTime < scheduleTime) 
				{
					GTLog.Append("TaskBackup.Run starting backup.", true, true);
					string backupFileName;
					string dbname;
					string backupDir;

					dbname = sett.DatabaseName;
					backupFileName = dbname + now.ToString("yyyy-MM-dd HH-mm-ss")+".bak";
					backupDir = sett.BackupDir;

					// Closed before the backup, which opens its own connection; setting it to null
					// keeps the finally block from closing it again.
					conn.Close();
					conn = null;
					BackupDatabase(dbname, backupDir, backupFileName);
				}
				else
				{
					GTLog.Append("TaskBackup.Run exited as backup not due to run.", true, true);
				}
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
		}

		public void BackupDatabase(string DatabaseName, string BackupDir, string BackupFileName)
		{
			string	destFile;
			string	SQL;

			destFile = Path.Combine(BackupDir,BackupFileName);			

			GTLog.Append("TaskBackup.BackupDatabase " + destFile, true, true);

			try
			{
				SqlCommand		cmdMain;
				SqlConnection		conn;
				
				conn = GT.NewConnection(false);
				if (conn == null)
				{
					GTLog.Append("TaskBackup.BackupDatabase exited as oledb connectio is null.", true, true);
					return;
				}
				try
				{
					GTLog.Append("TaskBackup.BackupDatabase creating dir " + BackupDir, true, true);
 					// The directory is created by a server-side procedure because BACKUP DATABASE
 					// writes to the path as the SQL Server machine sees it.
 					SQL = "EXEC dbo.FileCreateDir " + GTData.SQLQuote(BackupDir);
					cmdMain = new SqlCommand(SQL, conn);
					cmdMain.ExecuteNonQuery();

					
					// A ] in the database name is doubled to stay inside the brackets, and a
					// CommandTimeout of 0 lets a long backup run without limit.
					SQL = "BACKUP DATABASE [" + DatabaseName.Replace("]", "]]") + "] TO DISK";
					SQL = SQL + " = " + GTData.SQLQuote(destFile);

					GTLog.Append("TaskBackup.BackupDatabase executing " + SQL, true, true);
					cmdMain.CommandText = SQL;
					cmdMain.CommandTimeout = 0;
					cmdMain.ExecuteNonQuery();
					cmdMain.Dispose();

					conn.Close();
				}
				finally
				{
					conn.Close();
				}
			}
			catch (Exception e)
			{
				// After a failed backup the error is logged and pruning is skipped, so no old file
				// is deleted.
				GTLog.Append(e);
				return;
			}

			DeleteOldBackupFiles(DatabaseName);
		}

		private void DeleteOldBackupFiles(string DatabaseName)
		{
			GTLog.Append("TaskBackup.DeleteOldBackupFiles", true, true);

			SqlConnection			conn;
			SqlCommand				cmdFiles;
			SqlDataReader			rdrFiles;
			ArrayList				files;
			BackupFile				bf;
			SqlCommand				cmdDelete;
			int						i;

			files = new ArrayList();

			conn = GT.NewConnection();
			if (conn == null)
			{
				GTLog.Append("TaskBackup.DeleteOldBackupFiles exited as connection is null.", true, true);
				return;
			}

			try
			{
				Settings	sett;
				int			backupCount;
				string		backupDir;
				
				sett = new Settings(conn);
				backupCount = sett.BackupCount;
				// A count of zero keeps every backup file.
				if (backupCount == 0)
				{
					GTLog.Append("TaskBackup.DeleteOldBackupFiles exited as backup file count is set to zero in settings.", true, true);
					return;
				}
				backupDir = sett.BackupDir;
				
				
				GTLog.Append("TaskBackup.DeleteOldBackupFiles getting list of backup files.", true, true);
				// xp_dirtree with depth 1 and files included lists only the folder's top level,
				// one row per entry, with file = 1 marking files.
				cmdFiles = new SqlCommand("master..xp_dirtree " + GTData.SQLQuote(backupDir) + ", 1, 1", conn);
				rdrFiles = cmdFiles.ExecuteReader();
				try
				{
					while(rdrFiles.Read())
					{
						if (GT.ToInt32(rdrFiles["file"]) == 1)
						{
							string	fileName;
							fileName = rdrFiles["subdirectory"].ToString();
							// Keeps names shaped like the ones Run writes: the database name
							// followed by exactly the 23 characters of "yyyy-MM-dd HH-mm-ss.bak";
							// files whose date BackupFile cannot read are ignored.
							if (fileName.StartsWith(DatabaseName) && fileName.Length == (DatabaseName + "yyyy-MM-dd HH-mm-ss.bak").Length)
							{
								bf = new BackupFile(fileName);
								if (bf.BackupDateTime > DateTime.MinValue)
								{	
									GTLog.Append("TaskBackup.DeleteOldBackupFiles found file " + fileName, true, true);
									files.Add(bf);
								}
							}
						}
					}
				}
				finally
				{
					rdrFiles.Close();
				}
				cmdFiles.Dispose();
				
				// With exactly backupCount files the delete loop below runs zero times.
				if (files.Count < backupCount)
				{
					GTLog.Append("TaskBackup.DeleteOldBackupFiles exited as files found is less than " + backupCount.ToString(), true, true);
					return;
				}
				
				files.Sort(this);


				cmdDelete = new SqlCommand("", conn);
				// Deletes the oldest files beyond backupCount, e.g. 12 files with a count of 10
				// deletes indexes 0 and 1; a failed delete is logged and the loop moves on.
				for(i=0; i<=files.Count-(backupCount+1); i++)
				{
					bf = (BackupFile)files[i];
					cmdDelete.CommandText = "EXEC dbo.FileDelete " + GTData.SQLQuote(System.IO.Path.Combine(backupDir,bf.FileName));
					try
					{
						GTLog.Append("TaskBackup.DeleteOldBackupFiles deleting file " + bf.FileName, true, true);
						cmdDelete.ExecuteNonQuery();
					}
					catch(Exception ex)
					{
						GTLog.Append(ex);
					}
				}
				cmdDelete.Dispose();

			}
			finally
			{
				conn.Close();
			}
		}
		
		#region IComparer Members

		/// <summary>
		/// Orders BackupFile entries by BackupDateTime ascending, so the oldest come first.
		/// </summary>
		int System.Collections.IComparer.Compare(object x, object y)
		{
			BackupFile		xT;
			BackupFile		yT;


			xT = (BackupFile)x;
			yT = (BackupFile)y;
			if (xT.BackupDateTime < yT.BackupDateTime) 
			{
				return -1;
			}
			if (xT.BackupDateTime > yT.BackupDateTime) 
			{
				return 1;
			}
			return 0;
		}

		#endregion
	}
}
