namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public enum TimelineCommandType
    {
        /// <summary>
        /// Applications and Documents timelines.
        /// </summary>
        TimeTracker,

        ComputerUsage
    }
}
