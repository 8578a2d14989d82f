/*
 * Stages reported for a timeline synchronization: started, completed, or error.
 */
namespace ManicTime.Client.Synchronization
{
    public enum TimelineStatusChangeType
    {
        Started,

        Completed,

        ErrorOccured
    }
}
