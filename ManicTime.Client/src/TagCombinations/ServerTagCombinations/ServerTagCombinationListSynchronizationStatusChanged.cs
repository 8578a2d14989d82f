/*
 * Describes one status change of a tag combination list synchronization: its kind and, for errors
 * only, the exception.
 */
using System;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationStatusChanged
	{
		/// <summary>
		/// These three are shared instances with a null Exception, so the same object is published
		/// on every run and can be compared by reference.
		/// </summary>
		public static readonly ServerTagCombinationListSynchronizationStatusChanged Started = new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.Started, null);
		public static readonly ServerTagCombinationListSynchronizationStatusChanged Completed = new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.Completed, null);
		public static readonly ServerTagCombinationListSynchronizationStatusChanged Canceled = new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.Canceled, null);

		public ServerTagCombinationListSynchronizationStatusChangeType ChangeType { get; }
		public Exception Exception { get; }

		public ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType changeType, Exception exception)
		{
			ChangeType = changeType;
			Exception = exception;
		}

		/// <summary>
		/// Builds a new instance on each call because each one carries its own exception.
		/// </summary>
		public static ServerTagCombinationListSynchronizationStatusChanged ErrorOccured(Exception exception)
		{
			return new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.ErrorOccured, exception);
		}
	}
}
