using System;
using System.Diagnostics;

namespace ManicTime.Client
{
	/// <summary>
	/// Due time is measured from construction on a monotonic stopwatch. For example, with a 5 s
	/// delay, TimeUntilNextSync is about 2 s after 3 s and goes negative once due.
	/// </summary>
	public class ScheduledServerSynchronization
	{
		private readonly Stopwatch _syncTimer;
		private readonly TimeSpan _nextSyncTime;

		public string ServerId { get; }

		public TimeSpan TimeUntilNextSync => _nextSyncTime - _syncTimer.Elapsed;

		public ScheduledServerSynchronization(string serverId, TimeSpan nextSyncTime)
		{
			ServerId = serverId;

			_syncTimer = Stopwatch.StartNew();
			_nextSyncTime = nextSyncTime;
		}
	}
}
