/*
 * Reads settings from smile.ini and the stored configuration; the assembly attribute below runs
 * every test one at a time because they all share the database, the ini file and the run folder.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELRENIA.SmileSvc.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void ReadsSmileIni()
		{
			Settings sett = new Settings();
			Assert.Equal("127.0.0.1", sett.DatabaseServer);
			Assert.Equal("Smile", sett.DatabaseName);
			Assert.False(sett.DatabaseIntegratedSecurity);
		}

		[Fact]
		public void ConfigValueIsWrittenChangedAndDeleted()
		{
			Settings sett = new Settings();
			sett.BackupDir = "/srv/backup";
			Assert.Equal("/srv/backup", new Settings().BackupDir);
			sett.BackupDir = "/srv/other";
			Assert.Equal("/srv/other", new Settings().BackupDir);
			// An empty value removes the stored entry, so the default "C:\images" comes back.
			sett.BackupDir = "";
			Assert.Equal("C:\\images", new Settings().BackupDir);
		}
	}
}
