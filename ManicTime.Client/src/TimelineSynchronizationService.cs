/*
 * Synchronizes one timeline's change log between a remote and a local database. SynchronizeAsync
 * gets both sides' states from a state handler and runs DoSynchronizeAsync. If that throws, the
 * handler decides whether to reinitialize and retry or to let the exception propagate.
 * DoSynchronizeAsync repeatedly compares the two last public change ids. When they are equal it
 * sends local private changes to the remote; when the remote is ahead it pulls remote changes;
 * when the local side is ahead it pushes local public changes. After each batch, states is
 * replaced with the states the databases return. An optional remote lock key is created for full
 * batches and released in finally.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Storage;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
    public class TimelineSynchronizationService
    {
        public async Task SynchronizeAsync(IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            ITimelineSynchronizationStateHandler stateHandler,
            TimelineSynchronizationDirection synchronizationDirection,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            Func<bool> continueSync,
            CancellationToken cancellationToken)
        {
            // Loops again only after a recovered exception, each time reinitializing the states.
            while (true)
            {
                var states = await stateHandler.InitializeStatesAsync(local, remote, cancellationToken).ConfigureAwait(false);
                // The handler returning null ends the sync silently.
                if (states == null)
                {
                    return;
                }

                try
                {
                    await DoSynchronizeAsync(remote, local, states, synchronizationDirection, maxBatchSize, enableRemoteLocking,
                        maxChangeIdFilterProvider, continueSync, cancellationToken).ConfigureAwait(false);
                    break;
                }
                catch (Exception e)
                {
                    var shouldRecover = await stateHandler.HandleSynchronizationExceptionAsync(e, local, remote, states, cancellationToken).ConfigureAwait(false);
                    if (!shouldRecover)
                    {
                        // Bare throw keeps the original stack trace.
                        throw;
                    }
                }
            }
        }

        private async Task DoSynchronizeAsync(IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            TimelineSynchronizationStates states,
            TimelineSynchronizationDirection synchronizationDirection,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            Func<bool> continueSync,
            CancellationToken cancellationToken)
        {
            string remoteLockKey = null;
            try
            {
                while (true)
                {
                    // Checked before every batch, so a stop request takes effect between batches,
                    // never in the middle of one.
                    if (!continueSync())
                    {
                        return;
                    }

                    // These exceptions leave the loop and reach
                    // HandleSynchronizationExceptionAsync in SynchronizeAsync, which decides
                    // whether to recover.
                    if (states.Local == null)
                    {
                        throw new LocalTimelineNotFoundException(null);
                    }

                    // A master local timeline is allowed only when changes flow solely from local
                    // to remote.
                    if (states.Local.IsMaster &&
                        synchronizationDirection != TimelineSynchronizationDirection.LocalToRemote)
                    {
                        throw new InvalidOperationException("Local timeline must be replica.");
                    }

                    if (states.Remote == null)
                    {
                        throw new RemoteTimelineNotFoundException(null);
                    }

                    //check environment id                    
                    if (states.Remote.HomeEnvironment.EnvironmentId != states.Local.HomeEnvironment.EnvironmentId)
                    {
                        throw new InvalidRemoteTimelineEnvironmentException(
                            states.Local.TimelineKey,
                            states.Local.HomeEnvironment.EnvironmentId,
                            states.Remote.HomeEnvironment.EnvironmentId);
                    }

                    // Static Equals also treats two null ids as equal, meaning neither side has
                    // any public changes yet.
                    if (Equals(states.Local.LastPublicChangeId, states.Remote.LastPublicChangeId))
                    {
                        //public changes equals
                        if (!states.Local.PrivateChangesExist || synchronizationDirection == TimelineSynchronizationDirection.RemoteToLocal)
                        {
                            //no private changes to sync
                            return;
                        }

                        //send private to remote server
                        var localPrivateChanges = await local
                            .PrepareAndGetPrivateChangesAsync(states.Local.TimelineKey,
                                states.Local.LastPublicChangeId, maxBatchSize, cancellationToken)
                            .ConfigureAwait(false);

                        bool stop = false;
                        // The provider can cap the batch. A null id drops every change. An id that
                        // is not the last one keeps changes up to its sequence: with sequences 5,
                        // 6 and 7 and a cap at 6, it keeps 5 and 6. TakeWhile relies on the
                        // changes being in ascending sequence order.
                        if (maxChangeIdFilterProvider != null && localPrivateChanges.Any())
                        {
                            var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(localPrivateChanges, out stop);
                            if (maxChangeId == null)
                            {
                                localPrivateChanges = new Change[0];
                            }
                            else if (!maxChangeId.Equals(localPrivateChanges.Last().ChangeId))
                            {
                                localPrivateChanges = localPrivateChanges.TakeWhile(c => c.ChangeId.Sequence <= maxChangeId.Sequence).ToArray();
                            }
                        }

                        // Nothing left to send, or the filter removed everything.
                        if (localPrivateChanges.Length == 0)
                        {
                            return;
                        }

                        // The key is generated only when a batch is full, and it is then reused
                        // for later batches. With enableRemoteLocking false it is never created,
                        // so there is never anything to unlock.
                        if (enableRemoteLocking && localPrivateChanges.Length == maxBatchSize )
                        {
                            remoteLockKey = remoteLockKey ?? Guid.NewGuid().ToString();
                        }

                        // The remote's current last public change id is passed along with the
                        // batch, so the changes are appended after it.
                        var newRemoteState = await remote
                            .AddPublicChangesAsync(states.Local.TimelineKey, states.Local.SchemaType,
                                states.Remote.HomeEnvironment.EnvironmentId, states.Remote.LastPublicChangeId,
                                localPrivateChanges, remoteLockKey, cancellationToken)
                            .ConfigureAwait(false);

                        //store public changes to local database
                        var newLocalState = await local
                            .AddPublicChangesAsync(states.Local.TimelineKey, states.Local.LastPublicChangeId,
                                localPrivateChanges,
                                newRemoteState.LastPublicChangeId?.Sequence, cancellationToken)
                            .ConfigureAwait(false);

                        //continue sync
                        states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

                        // The provider's stop flag is honoured only after the batch has been
                        // stored on both sides.
                        if (stop)
                        {
                            return;
                        }

                        continue;
                    }

                    // The remote is ahead if it has public changes and the local side has none or
                    // a lower sequence.
                    if (states.Remote.LastPublicChangeId != null &&
                        (states.Local.LastPublicChangeId == null ||
                         states.Local.LastPublicChangeId.Sequence < states.Remote.LastPublicChangeId.Sequence))
                    {
                        //remote is ahead or local never synced
                        if (synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
                        {
                            throw new TimelineSynchronizationException(
                                "Remote timeline contains more public changes than local.");
                        }

                        // Checked against the old remote state before fetching and again against
                        // the returned state, because the remote's garbage-collected id can
                        // advance in between.
                        if (!IsGarbageCollectedChangeIdValid(states.Local.LastPublicChangeId,
                            states.Remote.LastGarbageCollectedChangeId))
                        {
                            throw new TimelineSynchronizationException(
                                "Remote last garbage collected change ID has moved beyond last local public change ID.");
                        }

                        var newRemoteChanges = await remote.GetNewPublicChangesAsync(states.Local.TimelineKey,
                                states.Local.LastPublicChangeId, maxBatchSize,
                                cancellationToken)
                            .ConfigureAwait(false);

                        // Null means the local last public change id was not found among the
                        // remote's public changes.
                        if (newRemoteChanges == null)
                        {
                            throw new TimelineSynchronizationException(
                                "Local last public change ID not present in remote public changes.");
                        }

                        var newRemoteState = newRemoteChanges.TimelineSynchronizationState;

                        if (!IsGarbageCollectedChangeIdValid(states.Local.LastPublicChangeId,
                            newRemoteState.LastGarbageCollectedChangeId))
                        {
                            throw new TimelineSynchronizationException(
                                "Remote last garbage collected change ID has moved beyond last local public change ID.");
                        }

                        var newLocalState = await local
                            .AddPublicChangesAsync(states.Local.TimelineKey, states.Local.LastPublicChangeId,
                                newRemoteChanges.Changes, newRemoteState.LastPublicChangeId?.Sequence,
                                cancellationToken)
                            .ConfigureAwait(false);

                        //continue sync
                        states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

                        continue;
                    }

                    // Mirror of the branch above: local changes after the remote's last public
                    // change id are pushed to the remote.
                    if (states.Local.LastPublicChangeId != null &&
                        (states.Remote.LastPublicChangeId == null ||
                         states.Remote.LastPublicChangeId.Sequence < states.Local.LastPublicChangeId.Sequence))
                    {
                        //local is ahead
                        if (!IsGarbageCollectedChangeIdValid(states.Remote.LastPublicChangeId,
                                states.Local.LastGarbageCollectedChangeId)
                        )
                        {
                            throw new TimelineSynchronizationException(
                                "Local last garbage collected change ID has moved beyond last remote public change ID.");
                        }

                        var localNewChanges = await local.GetNewPublicChangesAsync(states.Remote.TimelineKey,
                                states.Remote.LastPublicChangeId,
                                maxBatchSize,
                                cancellationToken)
                            .ConfigureAwait(false);

                        if (localNewChanges == null)
                        {
                            throw new TimelineSynchronizationException(
                                "Remote last change ID not present in local public changes.");
                        }

                        var newLocalState = localNewChanges.TimelineSynchronizationState;

                        if (!IsGarbageCollectedChangeIdValid(states.Remote.LastPublicChangeId,
                            newLocalState.LastGarbageCollectedChangeId))
                        {
                            throw new TimelineSynchronizationException(
                                "Local last garbage collected change ID has moved beyond last remote public change ID.");
                        }

                        // Same rule as for private changes: a lock key is created only when the
                        // batch is full.
                        if (enableRemoteLocking && localNewChanges.Changes.Length == maxBatchSize)
                        {
                            remoteLockKey = remoteLockKey ?? Guid.NewGuid().ToString();
                        }

                        var newRemoteState = await remote.AddPublicChangesAsync(states.Local.TimelineKey, states.Local.SchemaType,
                                states.Remote.HomeEnvironment.EnvironmentId, states.Remote.LastPublicChangeId,
                                localNewChanges.Changes,
                                remoteLockKey, cancellationToken)
                            .ConfigureAwait(false);

                        //continue sync
                        states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

                        continue;
                    }

                    // Reached when neither side is ahead but the ids differ. For example, two ids
                    // with sequence 7 that do not compare as Equal.
                    throw new TimelineSynchronizationException(
                        "Sequences equal, but remote last change ID not present in local public changes.");
                }
            }
            finally
            {
                // states.Remote is null when the loop threw RemoteTimelineNotFoundException, so
                // unlocking is then skipped.
                if (states.Remote?.TimelineKey != null)
                {
                    // Blocks synchronously because finally cannot await; unlock errors are logged
                    // inside and do not mask the original exception. Not cancelled, so a cancelled
                    // sync still unlocks.
                    UnlockIfLockedAsync(remote, states.Remote.TimelineKey, remoteLockKey, CancellationToken.None).Wait();
                }
            }
        }

        private async Task UnlockIfLockedAsync(IRemoteTimelineSynchronizationDatabase remote, string timelineKey, string lockKey, CancellationToken cancellationToken)
        {
            // A null key means no lock was requested during this run.
            if (lockKey == null)
            {
                return;
            }

            try
            {
                await remote.UnlockPublicIfLockedAsync(timelineKey, lockKey, cancellationToken);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// True when the source still keeps every change after the target's last one. That holds
        /// when the target has no changes, the source has collected nothing, the collected id
        /// equals the target's last id, or the collected sequence is lower. Example: target last 10
        /// with source collected 8 is valid; collected 12 is not, since changes 11 and 12 may be
        /// gone.
        /// </summary>
        private bool IsGarbageCollectedChangeIdValid(RandomSequence targetLastChangeId,
            RandomSequence sourceLastGarbageCollectedChangeId)
        {
            return targetLastChangeId == null || sourceLastGarbageCollectedChangeId == null ||
                   Equals(sourceLastGarbageCollectedChangeId, targetLastChangeId) ||
                   sourceLastGarbageCollectedChangeId.Sequence < targetLastChangeId.Sequence;
        }
    }
}
