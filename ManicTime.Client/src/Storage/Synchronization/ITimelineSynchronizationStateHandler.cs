/*
 * Lets each timeline home set up the local and remote synchronization states and react to
 * failures. The server-home implementation returns true from HandleSynchronizationExceptionAsync
 * when it has dealt with the exception, and false otherwise.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.Synchronization
{
    public interface ITimelineSynchronizationStateHandler
    {
        Task<TimelineSynchronizationStates> InitializeStatesAsync(
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            CancellationToken cancellationToken);

        Task<bool> HandleSynchronizationExceptionAsync(
            Exception exception,
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            TimelineSynchronizationStates states,
            CancellationToken cancellationToken);
    }
}
