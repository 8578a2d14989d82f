namespace ManicTime.Client
{
	/// <summary>
	/// Thrown for a timeline key that is absent on the remote side.
	/// </summary>
	public class RemoteTimelineNotFoundException : Shared.Storage.Timelines.TimelineNotFoundException
	{
		public RemoteTimelineNotFoundException(string timelineKey) : base(timelineKey)
		{
		}
	}
}
