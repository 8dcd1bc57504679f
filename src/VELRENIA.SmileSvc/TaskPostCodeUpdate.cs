/*
 * Runs PostcodeUpdater once a day (86,400,000 ms) when enabled, passing a callback that reports
 * _Stop, so a service stop or pause cancels an update in progress and rolls it back.
 */
namespace VELRENIA.SmileSvc
{
	public class TaskPostCodeUpdate : Task
	{
		private bool _Stop = false;


		public TaskPostCodeUpdate() : base(86400000)
		{
		}

		public override void Run()
		{
			GTLog.Append("TaskPostCodeUpdate.Run", true, false);
			if (GT.Settings.PostcodeServiceEnabled == false)
			{
				GTLog.Append("TaskPostCodeUpdate.Run exited as postcode service not active.", true, true);
				return;
			}

			_Stop = false;
			PostcodeUpdater.Run(new StatusDelegate(Status));
		}

		private void Status(int PercentComplete, ref bool CancelPushed)
		{
			CancelPushed = _Stop;
		}

		public override void OnStop()
		{
			_Stop = true;
		}

		public override void OnPause()
		{
			_Stop = true;
		}
	}
}
