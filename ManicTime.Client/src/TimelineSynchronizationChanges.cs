using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
	/// <summary>
	/// Pairs the timeline state with the batch of changes read at the same time.
	/// </summary>
	public class TimelineSynchronizationChanges
	{
		public TimelineSynchronizationState TimelineSynchronizationState { get; }
		public Change[] Changes { get; }

		public TimelineSynchronizationChanges(TimelineSynchronizationState timelineSynchronizationState, Change[] changes)
		{
			TimelineSynchronizationState = timelineSynchronizationState;
			Changes = changes;
		}
	}
}
