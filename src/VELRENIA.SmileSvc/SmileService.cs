/*
 * Windows service host that runs four background tasks on one worker thread. OnStart and
 * OnContinue start MainLoop, which calls each task's OnStart with the original startup arguments
 * and then calls Tick on every enabled task about every 100 ms. Exceptions are logged and
 * swallowed, so one failing task does not stop the others. OnStop and OnPause first notify each
 * task, then set _Stop and wait for the loop to end its current pass.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace VELRENIA.SmileSvc
{
	public class SmileService : System.ServiceProcess.ServiceBase
	{
		private Task[]  _Tasks;
		private System.Threading.Thread _MainThread;
		private string[]	_StartupArgs;
		private bool		_Stop = false;

		public SmileService()
		{
			InitTasks();
			
			InitializeComponent();
		}

		private void InitTasks()
		{
			_Tasks = new Task[4];
			_Tasks[0] = new TaskEmailer();
			_Tasks[1] = new TaskBackup();
			_Tasks[2] = new TaskSMS();
			_Tasks[3] = new TaskPostCodeUpdate();
		}

		private void InitializeComponent()
		{
			this.CanPauseAndContinue = true;
			this.ServiceName = "Smile Store Service";
		}

		protected override void OnStart(string[] args)
		{
			_StartupArgs = args;
			DoStart();
			base.OnStart(_StartupArgs);
		}

		private void DoStart()
		{
			_Stop = false;
			_MainThread = new Thread(new ThreadStart(MainLoop));
			_MainThread.Start();
		}
		private void DoStop()
		{
			_Stop = true;
			// Waits until any Run in progress on the worker thread returns, so a long task delays
			// the stop or pause until it finishes or cancels.
			while (_MainThread.IsAlive)
			{
				Thread.Sleep(100);
			}
		}

		protected override void OnStop()
		{
			foreach(Task t in _Tasks)
			{
				t.OnStop();
			}
			DoStop();

			base.OnStop();
		}

		protected override void OnContinue()
		{
			DoStart();
			base.OnContinue();
		}

		protected override void OnPause()
		{
			foreach(Task t in _Tasks)
			{
				t.OnPause();
			}
			DoStop();

			base.OnPause();
		}

		private void MainLoop()
		{
			foreach(Task t in _Tasks)
			{
				t.OnStart(_StartupArgs);
			}

			while(_Stop == false)
			{
				foreach(Task t in _Tasks)
				{
					try
					{
						if (t.Enabled)
						{
							t.Tick();
						}
					}
					catch(Exception ex)
					{
						GTLog.Append(ex);
					}
				}
				Thread.Sleep(100);
			}
		}

	}
}
