/*
 * Drives the emailer against an SMTP server on the loopback address and reads delivered messages
 * back from the run folder's Maildir/new. Each test empties tblMessage, seeds Outbox and Drafts
 * rows, runs TaskEmailer, then checks both the delivered text and the folder each row ends in.
 * Subjects carry a per-test tag because mail files from earlier tests stay in that folder.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace VELRENIA.SmileSvc.Tests
{
	public class EmailTests
	{
		private string _Tag = Guid.NewGuid().ToString("N");

		public EmailTests()
		{
			Db.Execute("DELETE FROM tblMessage");
			// The instance is dropped, so these values take effect only through what the setters
			// store.
			Settings sett = new Settings();
			sett.SMTPServer = "127.0.0.1";
			sett.SMTPPort = 2525;
			sett.EmailServiceEnabled = true;
		}

		private string[] Mails()
		{
			return Directory.GetFiles(Db.RunPath("Maildir/new")).Select(File.ReadAllText).Where(m => m.Contains(_Tag)).ToArray();
		}

		[Fact]
		public void SendsOutboxEmailsWithAttachments()
		{
			int high = Db.AddMessage(enumMessageFolder.Outbox, enumMessageType.Email, "patient@example.com", "Reminder " + _Tag);
			// Priority 2 must come out as "X-Priority: 1" in the sent mail.
			Db.Execute("UPDATE tblMessage SET MessagePriorityID = 2 WHERE ID = " + high);
			byte[] data = { 0, 1, 2, 250, 251, 252, 65, 66 };
			byte[] other = { 9, 8, 7, 200, 201, 202 };
			using (SqlConnection conn = GT.NewConnection())
			using (SqlCommand cmd = new SqlCommand("INSERT INTO tblMessageAttachment (MessageID, Name, Data) VALUES (@ID, 'xray.bin', @Data)", conn))
			{
				cmd.Parameters.AddWithValue("@ID", high);
				cmd.Parameters.AddWithValue("@Data", data);
				cmd.ExecuteNonQuery();
				// The same command inserts a second attachment for the same message with only the
				// data swapped, and both must appear Base64-encoded in one mail.
				cmd.Parameters["@Data"].Value = other;
				cmd.ExecuteNonQuery();
			}
			int plain = Db.AddMessage(enumMessageFolder.Outbox, enumMessageType.Email, "other@example.com", "Invoice " + _Tag);
			Db.Execute("UPDATE tblMessage SET CC = 'copy@example.com' WHERE ID = " + plain);
			// A Drafts row must stay unsent, which is why exactly two mails are expected.
			int draft = Db.AddMessage(enumMessageFolder.Drafts, enumMessageType.Email, "other@example.com", "Draft " + _Tag);

			new TaskEmailer().Run();

			string[] mails = Mails();
			Assert.Equal(2, mails.Length);
			string first = mails.Single(m => m.Contains("Subject: Reminder " + _Tag));
			Assert.Contains("From: <clinic@example.com>", first);
			Assert.Contains("To: <patient@example.com>", first);
			Assert.Contains("Body of Reminder " + _Tag, first);
			Assert.Contains("X-Priority: 1", first);
			Assert.Contains(Convert.ToBase64String(data), first);
			Assert.Contains(Convert.ToBase64String(other), first);
			string second = mails.Single(m => m.Contains("Subject: Invoice " + _Tag));
			Assert.Contains("copy@example.com", second);
			Assert.Equal((int)enumMessageFolder.SentItems, Db.Message(high, "MessageFolderID"));
			Assert.Equal((int)enumMessageFolder.SentItems, Db.Message(plain, "MessageFolderID"));
			Assert.Equal((int)enumMessageFolder.Drafts, Db.Message(draft, "MessageFolderID"));
		}

		[Fact]
		public void FailureWaitsForItsRetryTimeAndDisabledSendsNothing()
		{
			// Sending is expected to fail on this port, leaving the row in the Outbox with one
			// retry counted and a retry time in the future.
			new Settings().SMTPPort = 2599;
			int id = Db.AddMessage(enumMessageFolder.Outbox, enumMessageType.Email, "patient@example.com", "Retry " + _Tag);

			new TaskEmailer().Run();
			Assert.Equal((int)enumMessageFolder.Outbox, Db.Message(id, "MessageFolderID"));
			Assert.Equal(1, Db.Message(id, "RetryCount"));
			Assert.Equal(1, GT.ToInt32(Db.Scalar("SELECT COUNT(*) FROM tblMessage WHERE RetryDateTime > GETDATE() AND ID = " + id)));

			new Settings().SMTPPort = 2525;
			// With the working port back, the row is still skipped because its retry time hasn't
			// come, so the count stays at 1.
			new TaskEmailer().Run();
			Assert.Equal(1, Db.Message(id, "RetryCount"));
			Assert.Empty(Mails());

			new Settings().EmailServiceEnabled = false;
			// Clearing the retry time leaves the disabled setting as the only thing that can hold
			// the row back.
			Db.Execute("UPDATE tblMessage SET RetryDateTime = NULL WHERE ID = " + id);
			new TaskEmailer().Run();
			Assert.Equal((int)enumMessageFolder.Outbox, Db.Message(id, "MessageFolderID"));
			Assert.Empty(Mails());
		}
	}
}
