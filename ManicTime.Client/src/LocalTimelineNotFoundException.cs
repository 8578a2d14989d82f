namespace ManicTime.Client
{
	/// <summary>
	/// Thrown for a timeline key that is absent locally.
	/// </summary>
	public class LocalTimelineNotFoundException : Shared.Storage.Timelines.TimelineNotFoundException
	{
		public LocalTimelineNotFoundException(string timelineKey) : base(timelineKey)
		{
		}
	}
}
