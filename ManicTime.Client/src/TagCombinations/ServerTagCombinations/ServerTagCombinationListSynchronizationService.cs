/*
 * Runs at most one synchronization of the server tag combination list into the local database at a
 * time; callers during a run get the same task. A continuation clears the task and disposes its
 * cancellation source when the run ends, however it ends. A run reads the stored list, asks the
 * server using its cache timestamp, then saves, deletes or keeps the stored list. It reports
 * Started, then Completed, Canceled or ErrorOccured, to the status observer, and failures are
 * logged and rethrown to whoever awaits the task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationService
	{
		private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
		private readonly ServerTagCombinationListService _serverTagCombinationListService;
		private readonly IObserver<ServerTagCombinationListSynchronizationStatusChanged> _statusChangedObserver;

		/// <summary>
		/// Non-null only while a run is in progress; cleared by the continuation in
		/// SynchronizeAsync.
		/// </summary>
		private Task _synchronizationTask;
		private CancellationTokenSource _synchronizationCancellationTokenSource;

		private readonly object _syncRoot = new object();

		public ServerTagCombinationListSynchronizationService
		(
			ITagCombinationListDatabase tagCombinationListDatabase,
			ServerTagCombinationListService serverTagCombinationListService,
			IObserver<ServerTagCombinationListSynchronizationStatusChanged> statusChangedObserver
		)
		{
			_tagCombinationListDatabase = tagCombinationListDatabase;
			_serverTagCombinationListService = serverTagCombinationListService;
			_statusChangedObserver = statusChangedObserver;
		}

		public Task SynchronizeAsync()
		{
			lock (_syncRoot)
			{
				if (_synchronizationTask == null)
				{
					_synchronizationCancellationTokenSource = new CancellationTokenSource();
					_synchronizationTask = DoSynchronizeAsync(_synchronizationCancellationTokenSource.Token);
					// Runs on success, failure or cancellation alike, so the next SynchronizeAsync
					// call always starts a fresh run.
					_synchronizationTask.ContinueWith
					(
						t =>
						{
							lock (_syncRoot)
							{
								_synchronizationTask = null;

								_synchronizationCancellationTokenSource.Dispose();
								_synchronizationCancellationTokenSource = null;
							}
						}
					);
				}

				return _synchronizationTask;
			}
		}

		public void CancelSynchronization()
		{
			lock (_syncRoot)
			{
				// Only signals the token; with no run in progress the source is null and nothing
				// happens.
				_synchronizationCancellationTokenSource?.Cancel();
			}
		}

		private async Task DoSynchronizeAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("TagCombinationListSynchronizationService.Synchronize"))
			{
				// A cancel that lands during this delay throws before the try block, so neither
				// Started nor Canceled is reported for that run.
				await Task.Delay(1, cancellationToken).ConfigureAwait(false);  // Prevent this from running (using) on subscriber thread.

				_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Started);

				try
				{
					var dbTagCombinationList = await _tagCombinationListDatabase.GetTagCombinationListAsync(ServerTagSource.TagCombinationListId, cancellationToken).ConfigureAwait(false);
					var serverTagCombinationList = await _serverTagCombinationListService.GetTagCombinationListFromServerAsync(dbTagCombinationList?.CacheTimestamp, cancellationToken).ConfigureAwait(false);
					// Reference comparison with the shared instance. Cases: NoChanges keeps
					// everything; null with no stored list does nothing; null with a stored list
					// deletes it; a new list is saved.
					if (serverTagCombinationList != ServerTagCombinationList.NoChanges)  // Something has changed on server
					{
						if (serverTagCombinationList != null || dbTagCombinationList != null) // Null if it has recently been deleted and database list is again null
						{
							if (serverTagCombinationList == null)  // Deleted on server
							{
								await _tagCombinationListDatabase.DeleteTagCombinationListAsync(ServerTagSource.TagCombinationListId, cancellationToken).ConfigureAwait(false);
							}
							else  // Insert or update
							{
								// Passing the stored list's Timestamp makes the database update
								// the existing document; with no stored list it is null and a new
								// document is created.
								await _tagCombinationListDatabase.SaveTagCombinationListAsync(new TagCombinationList(ServerTagSource.TagCombinationListId, serverTagCombinationList.ETag, serverTagCombinationList.TagCombinations, null, dbTagCombinationList?.Timestamp), cancellationToken).ConfigureAwait(false);
							}
						}
					}
				}
				catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
				{
					_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Canceled);
					throw;
				}
				catch (Exception e)
				{
					ApplicationLog.WriteError(e);
					_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.ErrorOccured(e));
					throw;
				}

				// Reached only when no exception was thrown above.
				_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Completed);
			}
		}
	}
}
