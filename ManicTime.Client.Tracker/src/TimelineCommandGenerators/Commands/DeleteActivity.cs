using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// Sent only for activities created by an earlier call.
    /// </summary>
    public class DeleteActivity
    {
        public Guid ActivityKey { get; }

        public DeleteActivity(Guid activityKey)
        {
            ActivityKey = activityKey;
        }
    }
}
