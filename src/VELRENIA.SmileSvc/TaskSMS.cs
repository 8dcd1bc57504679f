/*
 * Defines message folder and type codes and a ten-second task that reads the SMS setting on a
 * short-lived connection, returns if it is off or no connection was made, and otherwise calls
 * MessageCentre.SMSSend after the connection is disposed.
 */
namespace VELRENIA.SmileSvc
{
	public enum enumMessageFolder
	{
		Inbox = 1,
		Outbox = 2,
		SentItems = 3,
		DeletedItems = 4,
		Drafts = 5
	}

	public enum enumMessageType
	{
		Email = 1,
		SMS = 2,
		Fax = 3,
		System = 4
	}

	public class TaskSMS : Task
	{
		public TaskSMS() : base(10000)
		{
		}

		public override void Run()
		{
			using(System.Data.SqlClient.SqlConnection conn = GT.NewConnection())
			{
				if(conn == null)
				{
					return;
				}

				Settings sett = new Settings(conn);


				if(sett.SMSEnabled == false)
					return;

			}
			MessageCentre.SMSSend();
		}

	}
}
