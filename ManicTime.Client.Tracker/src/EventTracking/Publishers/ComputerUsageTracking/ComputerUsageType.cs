namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking
{
    public enum ComputerUsageType
    {
        /// <summary>
        /// Never published: EventTracker and the generator both drop it.
        /// </summary>
        Unknown,

        Active,

        Inactive,

        Locked,

        Unlocked
    }
}
