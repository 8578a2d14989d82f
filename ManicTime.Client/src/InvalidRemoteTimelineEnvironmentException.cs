using System;

namespace ManicTime.Client
{
	/// <summary>
	/// Carries both environment IDs so callers can inspect the mismatch without parsing the
	/// message.
	/// </summary>
	public class InvalidRemoteTimelineEnvironmentException : Exception
	{
		public string TimelineKey { get; private set; }
		public string ExpectedEnvironmentId { get; private set; }
		public string ActualEnvironmentId { get; private set; }

		public InvalidRemoteTimelineEnvironmentException(string timelineKey, string expectedEnvironmentId, string actualEnvironmentId)
			: base(string.Format("Invalid remote timeline environmentId for timelineKey {0}. Expected environmentId {1}, but is {2}.", timelineKey, expectedEnvironmentId, actualEnvironmentId))
		{
			TimelineKey = timelineKey;
			ExpectedEnvironmentId = expectedEnvironmentId;
			ActualEnvironmentId = actualEnvironmentId;
		}
	}
}
