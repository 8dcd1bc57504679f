/*
 * Runs the SMS and postcode tasks against emptied message and postcode tables. SMS output is read
 * from the run folder's sms.txt as tab-separated lines of registration code, number, body and
 * sender, filtered by a per-test tag carried in the registration code. The postcode tests start
 * from version 0 and check what one or two update runs leave in tblPostCode and in the stored
 * version.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VELRENIA.SmileSvc.Tests
{
	public class GorgeousTests
	{
		private string _Tag = Guid.NewGuid().ToString("N");

		public GorgeousTests()
		{
			Db.Execute("DELETE FROM tblMessage");
			Settings sett = new Settings();
			sett.RegoCode = "REGO-" + _Tag;
			sett.SMSEnabled = true;
			sett.PostcodeServiceEnabled = true;
			sett.PostCodeVersion = 0;
			Db.Execute("DELETE FROM tblPostCode");
		}

		private string[] Sent()
		{
			string file = Db.RunPath("sms.txt");
			// A missing file means nothing was sent, so an empty array is returned rather than an
			// exception.
			return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Contains(_Tag)).ToArray() : new string[0];
		}

		[Fact]
		public void SendsOutboxSMS()
		{
			int first = Db.AddMessage(enumMessageFolder.Outbox, enumMessageType.SMS, "0400000001", "SMS one " + _Tag);
			int second = Db.AddMessage(enumMessageFolder.Outbox, enumMessageType.SMS, "0400000002", "SMS two " + _Tag);
			// This Email row sits in the Outbox, and TaskSMS must leave it there.
			int email = Db.AddMessage(enumMessageFolder.Outbox, enumMessageType.Email, "patient@example.com", "Email " + _Tag);

			new TaskSMS().Run();

			string[] sent = Sent();
			Assert.Equal(2, sent.Length);
			Assert.Contains("REGO-" + _Tag + "\t0400000001\tBody of SMS one " + _Tag + "\tclinic@example.com", sent);
			Assert.Contains("REGO-" + _Tag + "\t0400000002\tBody of SMS two " + _Tag + "\tclinic@example.com", sent);
			Assert.Equal((int)enumMessageFolder.SentItems, Db.Message(first, "MessageFolderID"));
			Assert.Equal((int)enumMessageFolder.SentItems, Db.Message(second, "MessageFolderID"));
			Assert.Equal((int)enumMessageFolder.Outbox, Db.Message(email, "MessageFolderID"));
		}

		[Fact]
		public void DisabledSMSSendsNothing()
		{
			new Settings().SMSEnabled = false;
			int id = Db.AddMessage(enumMessageFolder.Outbox, enumMessageType.SMS, "0400000001", "SMS " + _Tag);
			new TaskSMS().Run();
			Assert.Empty(Sent());
			Assert.Equal((int)enumMessageFolder.Outbox, Db.Message(id, "MessageFolderID"));
		}

		[Fact]
		public void UpdatesPostcodesOnce()
		{
			new TaskPostCodeUpdate().Run();

			Assert.Equal(5, GT.ToInt32(Db.Scalar("SELECT COUNT(*) FROM tblPostCode")));
			Assert.Equal("Adelaide", Db.Scalar("SELECT Suburb FROM tblPostCode WHERE ID = 4"));
			// The update keeps row 4 but flags it Deleted rather than removing it.
			Assert.Equal(true, Db.Scalar("SELECT Deleted FROM tblPostCode WHERE ID = 4"));
			Assert.Equal(false, Db.Scalar("SELECT Deleted FROM tblPostCode WHERE ID = 5"));
			Assert.Equal(3, new Settings().PostCodeVersion);

			// The second run must leave this local edit in place, and the stored version stays at
			// 3.
			Db.Execute("UPDATE tblPostCode SET Suburb = 'Changed' WHERE ID = 1");
			new TaskPostCodeUpdate().Run();
			Assert.Equal("Changed", Db.Scalar("SELECT Suburb FROM tblPostCode WHERE ID = 1"));
			Assert.Equal(3, new Settings().PostCodeVersion);
		}

		[Fact]
		public void DisabledPostcodeServiceFetchesNothing()
		{
			new Settings().PostcodeServiceEnabled = false;
			new TaskPostCodeUpdate().Run();
			Assert.Equal(0, GT.ToInt32(Db.Scalar("SELECT COUNT(*) FROM tblPostCode")));
			Assert.Equal(0, new Settings().PostCodeVersion);
		}
	}
}
