/*
 * Base class for periodic service jobs. The service loop calls Tick repeatedly, and Tick runs the
 * subclass's Run only once more than Interval milliseconds have passed since the last start. While
 * a run is in progress Tick does nothing. Times are milliseconds from DateTime.Now, and _LastTick
 * starts at construction, so the first run comes one interval after the object is created.
 */
using System;

namespace VELRENIA.SmileSvc
{
	public abstract class Task
	{
		public abstract void Run();
		private long _Interval = 1000;
		private long _LastTick = DateTime.Now.Ticks/TimeSpan.TicksPerMillisecond;
		private bool _Running = false;
		private bool _Enabled = true;

		protected Task()
		{

		}

		protected Task(long Interval)
		{
			_Interval = Interval;
		}

		public virtual bool Enabled
		{
			get
			{
				return _Enabled;
			}
			set
			{
				_Enabled = value;
			}
		}

		public bool IsRunning
		{
			get
			{
				return _Running;
			}
		}

		public void Tick()
		{
			if (_Running) return;
			long ticks = DateTime.Now.Ticks/TimeSpan.TicksPerMillisecond;
			
			// e.g. with the default 1000 ms, a tick 1001 ms after the last start runs, but one at
			// exactly 1000 ms waits for the next tick.
			if (ticks - _LastTick > _Interval)
			{
				_LastTick = ticks;
				DoRun();
			}
		}
		private void DoRun()
		{
			_Running = true;

			try
			{
				Run();
			}
			finally
			{
				_Running = false;
			}
		}

		protected long Interval
		{
			get
			{
				return _Interval;
			}
			set
			{
				_Interval = value;
			}
		}

		public virtual void OnStart(string[] args)
		{

		}

		public virtual void OnStop()
		{

		}

		public virtual void OnPause()
		{

		}

		public virtual void OnContinue()
		{

		}

	}
}
