/*
 * Stages of a server tag combination list synchronization, including cancellation.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public enum ServerTagCombinationListSynchronizationStatusChangeType
    {
        Started,

        Completed,

        Canceled,

        ErrorOccured,
    }
}
