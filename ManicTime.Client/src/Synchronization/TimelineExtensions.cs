/*
 * Asks a server timeline setting whether it includes a timeline, by the timeline's schema type
 * name and the given home.
 */
using Shared.Storage.Timelines;

namespace ManicTime.Client.Synchronization
{
	public static class TimelineExtensions
	{
		public static bool IsIncludedByServerTimeline(this Timeline timeline, string timelineHome, SettingsServerTimeline serverTimeline)
		{
			return serverTimeline.Includes(timeline.Schema.Type.Name, timelineHome);
		}
	}
}
