/*
 * Immutable event data for a timeline's synchronization status change: the server, the server
 * timeline, the change type and an exception.
 */
using System;

namespace ManicTime.Client.Synchronization
{
	public class TimelineSynchronizationStatusChanged
	{
		public SettingsServer Server { get; }

		public SettingsServerTimeline Timeline { get; }

		public TimelineStatusChangeType ChangeType { get; }

		public Exception Exception { get; }

		public TimelineSynchronizationStatusChanged(SettingsServer server, SettingsServerTimeline timeline, TimelineStatusChangeType changeType, Exception exception)
		{
			Server = server;
			Timeline = timeline;
			ChangeType = changeType;
			Exception = exception;
		}
	}
}
