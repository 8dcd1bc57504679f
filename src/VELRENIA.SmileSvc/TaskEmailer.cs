/*
 * Every 30 seconds, if EmailServiceEnabled is set, passes a freshly opened connection to
 * MessageCentre.EmailSend; the using block disposes the connection on every path, including the
 * early returns.
 */
using System.Net.Mail;

namespace VELRENIA.SmileSvc
{
	public class TaskEmailer : Task
	{
		public TaskEmailer() : base(30000)
		{
		}

		public override void Run()
		{
			GTLog.Append("TaskEmailer.Run", true, false);
			using(System.Data.SqlClient.SqlConnection Conn = GT.NewConnection())
			{
				if(Conn == null)
				{
					GTLog.Append("TaskEmailer.Run exited as connection is null.", true, true);
					return;
				}

				Settings sett = new Settings(Conn);


				if(sett.EmailServiceEnabled == false)
				{
                    GTLog.Append("TaskEmailer.Run exited as email is disabled", true, true);
					return;
				}


                MessageCentre.EmailSend(Conn);
			}
		}
	}
}
