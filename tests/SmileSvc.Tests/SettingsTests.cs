using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELRENIA.SmileSvc.Tests
{
	public class SettingsTests
	{
		public SettingsTests()
		{
			Directory.CreateDirectory("C:\\");
		}

		[Fact]
		public void ReadsSmileIni()
		{
			Settings sett = new Settings();
			Assert.Equal("Smile", sett.DatabaseName);
			Assert.Equal("127.0.0.1", sett.DatabaseServer);
			Assert.False(sett.DatabaseIntegratedSecurity);
		}

		[Fact]
		public void ConfigValueIsWrittenChangedAndDeleted()
		{
			Settings sett = new Settings();
			sett.EmailName = "Front Desk";
			Assert.Equal("Front Desk", new Settings().EmailName);
			sett.EmailName = "Reception";
			Assert.Equal("Reception", new Settings().EmailName);
			sett.BackupCount = 3;
			sett.BackupCount = 0;
			sett.EmailName = "";
			Assert.Equal("", new Settings().EmailName);
		}
	}
}
