namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// Replaced with a later end while still in a call's command list.
    /// </summary>
    public class CreateActivity
    {
        public TimelineActivity Activity { get; }

        public CreateActivity(TimelineActivity activity)
        {
            Activity = activity;
        }
    }
}
