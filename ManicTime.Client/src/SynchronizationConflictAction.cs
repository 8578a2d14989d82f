/*
 * The two actions offered for a synchronization conflict: republish or merge.
 */
namespace ManicTime.Client
{
    public enum SynchronizationConflictAction
    {
        Republish,

        Merge
    }
}
