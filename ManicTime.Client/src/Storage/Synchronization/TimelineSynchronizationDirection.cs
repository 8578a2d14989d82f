/*
 * Names which way timeline synchronization runs: both ways or one way.
 */
namespace ManicTime.Client.Storage.Synchronization
{
    public enum TimelineSynchronizationDirection
    {
        Both,

        LocalToRemote,

        RemoteToLocal
    }
}
