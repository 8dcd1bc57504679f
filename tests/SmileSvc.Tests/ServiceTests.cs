/*
 * Covers timing and lifecycle: a task whose Run throws must not run again before its interval, and
 * the service's non-public handlers, called by reflection, must send SMS rows only while running
 * and end the main thread on stop.
 */
using System;
using System.Reflection;
using System.Threading;
using Xunit;

namespace VELRENIA.SmileSvc.Tests
{
	public class ServiceTests
	{
		/// <summary>
		/// Task resolves to the project's own type, since System.Threading.Tasks isn't imported.
		/// </summary>
		private class FailingTask : Task
		{
			public int Runs;
			public FailingTask() : base(200) { }
			public override void Run() { Runs++; throw new InvalidOperationException("Database unreachable"); }
		}

		[Fact]
		public void FailedTaskWaitsItsInterval()
		{
			FailingTask task = new FailingTask();
			// 300 ms is past the 200 given to the base, so the first Tick is due and rethrows,
			// while the immediate second Tick must not run.
			Thread.Sleep(300);
			Assert.Throws<InvalidOperationException>(() => task.Tick());
			task.Tick();
			Assert.Equal(1, task.Runs);
		}

		private static void Call(SmileService Service, string Name, params object[] Args)
		{
			typeof(SmileService).GetMethod(Name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, Args);
		}

		private static bool SentWithin(int ID, int Seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(Seconds);
			// Polls every 250 ms, and the check after the loop also counts a send that lands right
			// at the deadline.
			while (DateTime.Now < end && Db.Message(ID, "MessageFolderID") != (int)enumMessageFolder.SentItems)
			{
				Thread.Sleep(250);
			}
			return Db.Message(ID, "MessageFolderID") == (int)enumMessageFolder.SentItems;
		}

		[Fact]
		public void StartPauseContinueStop()
		{
			new Settings().SMSEnabled = true;
			Db.Execute("DELETE FROM tblMessage");
			int first = Db.AddMessage(enumMessageFolder.Outbox, enumMessageType.SMS, "0400000001", "Started");
			SmileService service = new SmileService();

			// The string array is wrapped so Invoke passes it as the single argument OnStart
			// takes, not as the argument list.
			Call(service, "OnStart", new object[] { new string[0] });
			Assert.True(SentWithin(first, 15));

			Call(service, "OnPause");
			int second = Db.AddMessage(enumMessageFolder.Outbox, enumMessageType.SMS, "0400000002", "Paused");
			Assert.False(SentWithin(second, 12));

			Call(service, "OnContinue");
			Assert.True(SentWithin(second, 15));

			Call(service, "OnStop");
			Thread mainThread = (Thread)typeof(SmileService).GetField("_MainThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
			// OnStop must not return before the main thread has ended.
			Assert.False(mainThread.IsAlive);
		}
	}
}
