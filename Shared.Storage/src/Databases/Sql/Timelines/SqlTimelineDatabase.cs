using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.Sequences;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>
    /// Timelines as documents of the timeline file, their changes as rows of the Change table,
    /// one change log key per log. Each save runs in one transaction and succeeds only over the
    /// timestamp the caller read.
    /// </summary>
    public class SqlTimelineDatabase : ITimelineDatabase
    {
        /// <summary>
        /// Timelines are stored under this document type, with the timeline key as row id.
        /// </summary>
        private const string TimelineDocumentType = "Timeline";
        /// <summary>
        /// This order is the ordinal order ReadChange reads (0 to 7), and InsertChangesAsync binds
        /// values in the same order.
        /// </summary>
        private const string ChangeColumns = "ChangeId, ChangeType, EntityType, EntityId, OldValues, NewValues, IsPrivate, CreatedUtcTime";

        private readonly ISqlDatabase _database;
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly ChangeLogCache _changeLogCache;
        private readonly ISqlSequence _sequence;
        private readonly TimestampedDocumentWithAgeCache<Timeline> _timelineCache;

        public SqlTimelineDatabase(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISqlDatabaseProvider databaseProvider,
            ISqlTimelineDatabaseProvider timelineDatabaseProvider, SqlDocumentDatabase documentDatabase, ChangeLogCache changeLogCache,
            ISqlSequence sequence, TimestampedDocumentWithAgeCache<Timeline> timelineCache)
        {
            _database = databaseProvider.GetDatabase(timelineDatabaseProvider.ConnectionString);
            _documentDatabase = documentDatabase;
            _changeLogCache = changeLogCache;
            _sequence = sequence;
            _timelineCache = timelineCache;
        }

        public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // Cache first. On a miss the timeline is loaded on its own connection, which is
            // released before the cache is set. A key with no timeline goes to the cache as null.
            var timeline = _timelineCache.Get(timelineKey);
            if (timeline == null)
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    timeline = await LoadAsync(connection, timelineKey, cancellationToken).ConfigureAwait(false);
                }

                _timelineCache.Set(timelineKey, timeline);
            }

            return timeline;
        }

        public async Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Reads every timeline document directly, without the cache.
                var rows = await _documentDatabase.GetAsync(connection, TimelineDocumentType, null, null, cancellationToken).ConfigureAwait(false);
                return rows.Select(ToTimeline).ToArray();
            }
        }

        public Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken)
        {
            return InTransactionAsync(async transaction =>
            {
                // Change log keys come from the shared ChangeLog sequence inside the transaction.
                // A replica gets an empty private log from the start.
                var document = new TimelineDocument
                {
                    TimelineKey = createTimeline.TimelineKey,
                    Name = createTimeline.Name,
                    EnvironmentId = createTimeline.HomeEnvironment.EnvironmentId,
                    SchemaName = createTimeline.Schema.Type.Name,
                    PublicChangeLog = new ChangeLog(await CreateChangeLogKeyAsync(transaction, createTimeline.TimelineKey, cancellationToken).ConfigureAwait(false), null, null, null),
                    PrivateChangeLog = createTimeline.IsReplica
                        ? new ChangeLog(await CreateChangeLogKeyAsync(transaction, createTimeline.TimelineKey, cancellationToken).ConfigureAwait(false), null, null, null)
                        : null,
                    Properties = createTimeline.Properties,
                    LastEntityId = createTimeline.LastEntityId
                };
                // With no before, SaveAsync inserts and gives the first timestamp.
                return await SaveAsync(transaction, null, document, cancellationToken).ConfigureAwait(false);
            }, cancellationToken);
        }

        public Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken)
        {
            return InTransactionAsync(async transaction =>
            {
                // Loaded inside the transaction without a timestamp check. A timeline that is
                // already gone ends the call without error.
                var timeline = await LoadAsync(transaction, timelineKey, cancellationToken).ConfigureAwait(false);
                if (timeline == null)
                {
                    return null;
                }

                // Both logs are emptied, index tables included, before the document is deleted.
                foreach (var changeLogKey in new[] { timeline.PublicChangeLogKey, timeline.PrivateChangeLogKey }.Where(k => k != null))
                {
                    await DeleteChangeLogAsync(transaction, changeLogKey, cancellationToken).ConfigureAwait(false);
                }

                await _documentDatabase.DeleteAsync(transaction, TimelineDocumentType, new[] { timelineKey }, null, cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted by {environment?.EnvironmentId}: {reason}");
                // Null makes InTransactionAsync skip its cache update. afterCommit then sets the
                // key to null, so readers stop seeing the timeline.
                return (Timeline)null;
            }, cancellationToken, _ => _timelineCache.Set(timelineKey, null));
        }

        public Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates,
            SystemEnvironment environment, bool publishSavedEvent, CancellationToken cancellationToken)
        {
            // Materialized once, so the rows inserted and the changes cached after commit are the
            // same array.
            var changeArray = changes.ToArray();
            // After commit the changes are cached under the log that received them.
            return InTransactionAsync(async transaction =>
            {
                var document = TimelineDocument.Create(timeline);
                // A replica writes to its private log only, and a master to its public log.
                var isReplica = timeline.PrivateChangeLog != null;
                var changeLog = isReplica ? timeline.PrivateChangeLog : timeline.PublicChangeLog;
                await InsertChangesAsync(transaction, changeLog.Key, changeArray, isReplica, cancellationToken).ConfigureAwait(false);

                // The changes must come in ascending sequence order, because Append takes the last
                // one as the new end of the range.
                var appended = Append(changeLog, changeArray);
                if (isReplica)
                {
                    // A private log that starts anew continues from the public head.
                    document.PrivateChangeLog = new ChangeLog(appended.Key, appended.CommitedRange,
                        changeLog.CommitedRange == null ? timeline.PublicChangeLog.CommitedRange?.To : changeLog.ContinuesFrom, null);
                }
                else
                {
                    document.PublicChangeLog = appended;
                }

                // DefaultIfEmpty keeps an empty batch from throwing in Max. A stored 40 with
                // entity ids 12 and 45 gives 45; an empty batch keeps 40.
                document.LastEntityId = Math.Max(document.LastEntityId, changeArray.Select(c => c.EntityId).DefaultIfEmpty(0).Max());
                // A null update set leaves the properties as they are.
                document.Properties = (propertyUpdates ?? TimelinePropertyUpdates.Empty).ApplyTo(timeline.Properties).Values.ToArray();
                // Writes over the timestamp the caller read. A save in between throws
                // DBConcurrencyException and rolls all of this back.
                return await SaveAsync(transaction, timeline, document, cancellationToken).ConfigureAwait(false);
            }, cancellationToken, _ => _changeLogCache.Add((timeline.PrivateChangeLog ?? timeline.PublicChangeLog).Key, changeArray));
        }

        public Task<Timeline> ImportPublicChangesAsync(Timeline timeline, Change[] changes, TimelinePropertyUpdates propertyUpdates,
            SystemEnvironment environment, CancellationToken cancellationToken)
        {
            // After commit the private log's cached changes are dropped, since some rows were
            // deleted. Imported public changes are not cached.
            return InTransactionAsync(async transaction =>
            {
                var document = TimelineDocument.Create(timeline);
                // Imported changes go to the public log whatever the timeline's role.
                await InsertChangesAsync(transaction, timeline.PublicChangeLogKey, changes, false, cancellationToken).ConfigureAwait(false);
                document.PublicChangeLog = Append(timeline.PublicChangeLog, changes);

                var privateChangeLog = timeline.PrivateChangeLog;
                if (privateChangeLog != null)
                {
                    // Private changes the import holds (same id) are published now.
                    foreach (var change in changes)
                    {
                        // One delete per imported change. Ids that are not in the private log
                        // delete nothing.
                        await transaction.ExecuteNonQueryAsync("delete from Change where ChangeLogKey = @ChangeLogKey and ChangeId = @ChangeId", new[]
                        {
                            DbQueryParameter.Create("ChangeLogKey", privateChangeLog.Key),
                            DbQueryParameter.Create("ChangeId", change.ChangeId.Format())
                        }, cancellationToken).ConfigureAwait(false);
                    }

                    // The private range is rebuilt from the rows left, first and last by sequence.
                    // Both read the same rows in one transaction, so they are null together or set
                    // together.
                    var first = (await ReadChangesAsync(transaction, privateChangeLog.Key, "order by Sequence limit 1", new DbQueryParameter[0], cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                    var last = (await ReadChangesAsync(transaction, privateChangeLog.Key, "order by Sequence desc limit 1", new DbQueryParameter[0], cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                    var publicTo = document.PublicChangeLog.CommitedRange?.To;
                    // The log continues from the head when it is empty or its first sequence
                    // directly follows the head. For example, head 20 and first private 21 match;
                    // otherwise the earlier ContinuesFrom is kept.
                    var continuesFromHead = first == null || publicTo != null && first.ChangeId.Sequence == publicTo.Sequence + 1;
                    document.PrivateChangeLog = new ChangeLog(privateChangeLog.Key,
                        first == null ? null : new ChangeLogRange(first.ChangeId, last.ChangeId),
                        continuesFromHead ? publicTo : privateChangeLog.ContinuesFrom, null);
                }

                // Same rule as in AddChangesAsync.
                document.LastEntityId = Math.Max(document.LastEntityId, changes.Select(c => c.EntityId).DefaultIfEmpty(0).Max());
                document.Properties = (propertyUpdates ?? TimelinePropertyUpdates.Empty).ApplyTo(timeline.Properties).Values.ToArray();
                return await SaveAsync(transaction, timeline, document, cancellationToken).ConfigureAwait(false);
            }, cancellationToken, _ => _changeLogCache.Remove(timeline.PrivateChangeLogKey));
        }

        public async Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Loaded without the cache, so the log key and head are current.
                var timeline = await LoadAsync(connection, timelineKey, cancellationToken).ConfigureAwait(false) ?? throw new TimelineNotFoundException(timelineKey);
                // 0 stands for the start of the log.
                var afterSequence = 0;
                if (afterChangeId != null)
                {
                    // An id missing from the public log means the caller's position is gone, for
                    // example after the log was rewritten. This is reported as a concurrency error
                    // instead of reading from the start.
                    afterSequence = (await FindChangeAsync(connection, timeline.PublicChangeLogKey, afterChangeId, cancellationToken).ConfigureAwait(false))?.ChangeId.Sequence
                        ?? throw new DBConcurrencyException($"Change {afterChangeId} is not in the public change log of timeline {timelineKey}.");
                }

                // The timeline and the changes are read on one connection, but not in one
                // transaction.
                return new TimelineChanges(timeline, await ReadChangesAfterAsync(connection, timeline.PublicChangeLogKey, afterSequence, maxChangeCount, cancellationToken).ConfigureAwait(false));
            }
        }

        public async Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timeline = await LoadAsync(connection, timelineKey, cancellationToken).ConfigureAwait(false) ?? throw new TimelineNotFoundException(timelineKey);
                // Public then private; an id that is in neither log, e.g. after a renumbering,
                // reads both from the start.
                var inPrivate = afterChangeId != null && timeline.PrivateChangeLog != null
                    ? await FindChangeAsync(connection, timeline.PrivateChangeLogKey, afterChangeId, cancellationToken).ConfigureAwait(false)
                    : null;
                // Searched only when the private log did not hold the id.
                var inPublic = afterChangeId != null && inPrivate == null
                    ? await FindChangeAsync(connection, timeline.PublicChangeLogKey, afterChangeId, cancellationToken).ConfigureAwait(false)
                    : null;

                // All public changes come before private ones, so a position in the private log
                // skips the public part.
                var changes = inPrivate != null
                    ? new Change[0]
                    : await ReadChangesAfterAsync(connection, timeline.PublicChangeLogKey, inPublic?.ChangeId.Sequence ?? 0, maxChangeCount, cancellationToken).ConfigureAwait(false);
                // The private log fills what the public part left: 100 asked with 70 public allows
                // up to 30 private. From a public position, the private part starts at its
                // beginning.
                if (timeline.PrivateChangeLog != null && changes.Length < maxChangeCount)
                {
                    changes = changes.Concat(await ReadChangesAfterAsync(connection, timeline.PrivateChangeLogKey, inPrivate?.ChangeId.Sequence ?? 0,
                        maxChangeCount - changes.Length, cancellationToken).ConfigureAwait(false)).ToArray();
                }

                return new TimelineChanges(timeline, changes);
            }
        }

        public Task<TimelineChanges> PrepareAndGetPrivateChangesAsync(Timeline timeline, int maxChangeCount, CancellationToken cancellationToken)
        {
            // Checked on the timeline passed in, before any transaction starts.
            if (timeline.PrivateChangeLog == null)
            {
                throw new InvalidOperationException($"Timeline {timeline.TimelineKey} has no private changes.");
            }

            // Renumbered ids make the private log's cached changes stale, so they are dropped
            // after commit.
            return InTransactionAsync(async transaction =>
            {
                // The caller's timeline is used as it stands. SaveAsync rejects a stale one when a
                // renumbering writes.
                var publicTo = timeline.PublicChangeLog.CommitedRange?.To;
                // Equals also matches two nulls: no public changes, and a private log that
                // continues from nothing.
                if (Equals(timeline.PrivateChangeLog.ContinuesFrom, publicTo))
                {
                    // Already in line with the head, so the changes are read without writing and
                    // the timeline is returned unchanged.
                    return new TimelineChanges(timeline, await ReadChangesAfterAsync(transaction, timeline.PrivateChangeLogKey, 0, maxChangeCount, cancellationToken).ConfigureAwait(false));
                }

                // Every private change is read, not just maxChangeCount, since the whole log is
                // renumbered.
                var changes = await ReadChangesAsync(transaction, timeline.PrivateChangeLogKey, "", new DbQueryParameter[0], cancellationToken).ConfigureAwait(false);
                // An empty log needs no renumbering, and nothing is saved.
                if (changes.Length == 0)
                {
                    return new TimelineChanges(timeline, changes);
                }

                // The public head moved: the private changes are numbered anew after it.
                changes = Renumber(changes, publicTo);
                // The log's rows go from all change and index tables, then the renumbered changes
                // are inserted under the same key.
                await DeleteChangeLogAsync(transaction, timeline.PrivateChangeLogKey, cancellationToken).ConfigureAwait(false);
                await InsertChangesAsync(transaction, timeline.PrivateChangeLogKey, changes, true, cancellationToken).ConfigureAwait(false);
                var document = TimelineDocument.Create(timeline);
                // ContinuesFrom becomes the current head, so later calls read directly until the
                // head moves again.
                document.PrivateChangeLog = new ChangeLog(timeline.PrivateChangeLogKey,
                    new ChangeLogRange(changes[0].ChangeId, changes[changes.Length - 1].ChangeId), publicTo, null);
                var saved = await SaveAsync(transaction, timeline, document, cancellationToken).ConfigureAwait(false);
                // The saved timeline carries the new timestamp, and InTransactionAsync caches it
                // from TimelineChanges.
                return new TimelineChanges(saved, changes.Take(maxChangeCount).ToArray());
            }, cancellationToken, _ => _changeLogCache.Remove(timeline.PrivateChangeLogKey));
        }

        public async Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken)
        {
            // Served from the timeline cache, so the log keys are those of the cached timeline.
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false) ?? throw new TimelineNotFoundException(timelineKey);
            var changeLogKeys = new[] { timeline.PublicChangeLogKey, timeline.PrivateChangeLogKey }.Where(k => k != null).ToArray();
            var changes = new List<Change>();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Results follow the order of changeIds. An id found in no log is left out, so the
                // result can be shorter.
                foreach (var changeId in changeIds)
                {
                    foreach (var changeLogKey in changeLogKeys)
                    {
                        // The public log is searched before the private one, and the first hit
                        // wins. Changes read from the database are not added to the cache.
                        var change = _changeLogCache.Get(changeLogKey, changeId)
                            ?? await FindChangeAsync(connection, changeLogKey, changeId, cancellationToken).ConfigureAwait(false);
                        if (change != null)
                        {
                            changes.Add(change);
                            break;
                        }
                    }
                }
            }

            return new TimelineChanges(timeline, changes.ToArray());
        }

        public async Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false) ?? throw new TimelineNotFoundException(timelineKey);
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Private changes are newer than public ones.
                foreach (var changeLogKey in new[] { timeline.PrivateChangeLogKey, timeline.PublicChangeLogKey }.Where(k => k != null))
                {
                    // EntityKey holds the "key" of NewValues stored at insert. Rows where it is
                    // null never match the = comparison.
                    var change = (await ReadChangesAsync(connection, changeLogKey, "and EntityType = @EntityType and EntityKey = @EntityKey order by Sequence desc limit 1", new[]
                    {
                        DbQueryParameter.Create("EntityType", entityType),
                        DbQueryParameter.Create("EntityKey", entityKey)
                    }, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                    if (change != null)
                    {
                        return change;
                    }
                }
            }

            return null;
        }

        public Task ChangeTimelineToReplicaAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return InTransactionAsync(async transaction =>
            {
                // Throws DBConcurrencyException when the stored timestamp differs from the
                // caller's.
                var timeline = await LoadForChangeAsync(transaction, timelineKey, timestamp, cancellationToken).ConfigureAwait(false);
                // Already a replica, so nothing is written and the timestamp stays.
                if (timeline.PrivateChangeLog != null)
                {
                    return timeline;
                }

                var document = TimelineDocument.Create(timeline);
                // The new private log is empty and continues from the current public head.
                document.PrivateChangeLog = new ChangeLog(await CreateChangeLogKeyAsync(transaction, timelineKey, cancellationToken).ConfigureAwait(false),
                    null, timeline.PublicChangeLog.CommitedRange?.To, null);
                return await SaveAsync(transaction, timeline, document, cancellationToken).ConfigureAwait(false);
            }, cancellationToken);
        }

        public Task ChangeTimelineToMasterAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return InTransactionAsync(async transaction =>
            {
                var timeline = await LoadForChangeAsync(transaction, timelineKey, timestamp, cancellationToken).ConfigureAwait(false);
                // Already a master, so nothing is written.
                if (timeline.PrivateChangeLog == null)
                {
                    return timeline;
                }

                // The private changes become public, after the public head.
                var changes = await ReadChangesAsync(transaction, timeline.PrivateChangeLogKey, "", new DbQueryParameter[0], cancellationToken).ConfigureAwait(false);
                // Renumbered only when the public head moved since the private log began;
                // otherwise the ids already follow it.
                if (!Equals(timeline.PrivateChangeLog.ContinuesFrom, timeline.PublicChangeLog.CommitedRange?.To))
                {
                    changes = Renumber(changes, timeline.PublicChangeLog.CommitedRange?.To);
                }

                // The delete and insert share the transaction, so a failure leaves the private log
                // in place.
                await DeleteChangeLogAsync(transaction, timeline.PrivateChangeLogKey, cancellationToken).ConfigureAwait(false);
                await InsertChangesAsync(transaction, timeline.PublicChangeLogKey, changes, false, cancellationToken).ConfigureAwait(false);
                var document = TimelineDocument.Create(timeline);
                // Append extends the public range to the last moved change. With no private
                // changes it stays as it was.
                document.PublicChangeLog = Append(timeline.PublicChangeLog, changes);
                document.PrivateChangeLog = null;
                return await SaveAsync(transaction, timeline, document, cancellationToken).ConfigureAwait(false);
            }, cancellationToken);
        }

        /// <summary>
        /// Runs action in one transaction and commits it. If action or commit throws, Dispose rolls
        /// back and no cache is touched. T is a reference type so the result can be tested with as.
        /// </summary>
        private async Task<T> InTransactionAsync<T>(Func<IDatabaseTransaction, Task<T>> action, CancellationToken cancellationToken, Action<T> afterCommit = null)
            where T : class
        {
            T result;
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                result = await action(transaction).ConfigureAwait(false);
                // Commit comes before any cache update, so the caches never hold uncommitted
                // state.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // A renumbering saves the timeline that TimelineChanges carries.
            var timeline = result as Timeline ?? (result as TimelineChanges)?.Timeline;
            if (timeline != null)
            {
                _timelineCache.Set(timeline.TimelineKey, timeline);
            }

            // afterCommit runs only after a successful commit, and after the timeline cache
            // update.
            afterCommit?.Invoke(result);
            return result;
        }

        private async Task<Timeline> LoadForChangeAsync(IDatabaseQueryable queryable, string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            var timeline = await LoadAsync(queryable, timelineKey, cancellationToken).ConfigureAwait(false) ?? throw new TimelineNotFoundException(timelineKey);
            // Equals handles a null timestamp on either side.
            if (!Equals(timeline.Timestamp, timestamp))
            {
                throw new DBConcurrencyException($"Timeline {timelineKey} was changed.");
            }

            return timeline;
        }

        private async Task<Timeline> LoadAsync(IDatabaseQueryable queryable, string timelineKey, CancellationToken cancellationToken)
        {
            // At most one row per key is expected; SingleOrDefault throws on two.
            var rows = await _documentDatabase.GetAsync(queryable, TimelineDocumentType, new[] { timelineKey }, null, cancellationToken).ConfigureAwait(false);
            return rows.Select(ToTimeline).SingleOrDefault();
        }

        /// <summary>
        /// Inserts a new timeline when before is null, else writes over before's timestamp.
        /// </summary>
        private async Task<Timeline> SaveAsync(IDatabaseQueryable queryable, Timeline before, TimelineDocument document, CancellationToken cancellationToken)
        {
            // A new timeline starts at RandomSequence.Create(1). Each update takes Next() of the
            // timestamp it replaces.
            var row = new DocumentRow
            {
                Id = document.TimelineKey,
                Timestamp = before == null ? RandomSequence.Create(1).Format() : before.Timestamp.Next().Format(),
                UpdatedUtcTime = Clock.DateTimeUtcNow(),
                Body = JsonConvert.SerializeObject(document)
            };
            if (before == null)
            {
                await _documentDatabase.InsertAsync(queryable, TimelineDocumentType, row, cancellationToken).ConfigureAwait(false);
            }
            else if (await _documentDatabase.UpdateAsync(queryable, TimelineDocumentType, row, before.Timestamp.Format(), cancellationToken).ConfigureAwait(false) == 0)
            {
                // No row matched the old timestamp, so another save won or the timeline was
                // deleted. The exception rolls back the whole transaction.
                throw new DBConcurrencyException($"Timeline {document.TimelineKey} was changed or deleted.");
            }

            // Built from the written row so the caller gets the new timestamp.
            return ToTimeline(row);
        }

        private async Task<string> CreateChangeLogKeyAsync(IDatabaseQueryable queryable, string timelineKey, CancellationToken cancellationToken)
        {
            // The ChangeLog sequence is shared by all timelines, so the key is prefixed with the
            // timeline key. A value of 42 for timeline "abc" gives "abc/42".
            return $"{timelineKey}/{await _sequence.GetNextValueAsync(queryable, "ChangeLog", 1, false, cancellationToken).ConfigureAwait(false)}";
        }

        private static ChangeLog Append(ChangeLog changeLog, Change[] changes)
        {
            // With no changes the log is returned as is. Otherwise From stays, or is the first
            // change for an empty log, and To is the last change: range 5..9 plus 10 and 11 gives
            // 5..11.
            return changes.Length == 0
                ? changeLog
                : new ChangeLog(changeLog.Key, new ChangeLogRange(changeLog.CommitedRange?.From ?? changes[0].ChangeId, changes[changes.Length - 1].ChangeId),
                    changeLog.ContinuesFrom, changeLog.LastGarbageCollectedChangeId);
        }

        private static Change[] Renumber(Change[] changes, RandomSequence after)
        {
            var result = new Change[changes.Length];
            for (var i = 0; i < changes.Length; i++)
            {
                // Each id is Next() of the one before, the first following after. With no after,
                // numbering starts at RandomSequence.Create(1). Only the id changes; the other
                // fields are copied.
                after = after?.Next() ?? RandomSequence.Create(1);
                var change = changes[i];
                result[i] = new Change(after, change.ChangeType, change.EntityType, change.EntityId, change.OldValues, change.NewValues, change.IsPrivate, change.CreatedUtcTime);
            }

            return result;
        }

        private static async Task DeleteChangeLogAsync(IDatabaseQueryable queryable, string changeLogKey, CancellationToken cancellationToken)
        {
            // Every table keyed by ChangeLogKey must be listed here, or its rows outlive the log.
            foreach (var table in new[] { "Change", "ChangeLogIndex", "IndexEntityKey", "IndexEntityChangeByEntityId", "IndexEntityReferenceCount", "IndexEntityChangeByEntityTypeAndId" })
            {
                await queryable.ExecuteNonQueryAsync($"delete from {table} where ChangeLogKey = @ChangeLogKey",
                    new[] { DbQueryParameter.Create("ChangeLogKey", changeLogKey) }, cancellationToken).ConfigureAwait(false);
            }
        }

        private static async Task InsertChangesAsync(IDatabaseQueryable queryable, string changeLogKey, IEnumerable<Change> changes, bool isPrivate, CancellationToken cancellationToken)
        {
            // EntityKey is the "key" of NewValues, null when there is none. IsPrivate records the
            // log written to, not change.IsPrivate. CreatedUtcTime uses the round-trip format that
            // ReadChange parses.
            foreach (var change in changes)
            {
                // Sequence is stored apart from the formatted id, so range reads and ordering work
                // on a number.
                await queryable.ExecuteNonQueryAsync($"insert into Change(ChangeLogKey, Sequence, EntityKey, {ChangeColumns}) values(@ChangeLogKey, @Sequence, @EntityKey, @ChangeId, @ChangeType, @EntityType, @EntityId, @OldValues, @NewValues, @IsPrivate, @CreatedUtcTime)", new[]
                {
                    DbQueryParameter.Create("ChangeLogKey", changeLogKey),
                    DbQueryParameter.Create("Sequence", change.ChangeId.Sequence),
                    DbQueryParameter.Create("EntityKey", change.NewValues?.GetValueOrDefault<object>("key")?.ToString()),
                    DbQueryParameter.Create("ChangeId", change.ChangeId.Format()),
                    DbQueryParameter.Create("ChangeType", change.ChangeType.ToString()),
                    DbQueryParameter.Create("EntityType", change.EntityType),
                    DbQueryParameter.Create("EntityId", change.EntityId),
                    DbQueryParameter.Create("OldValues", change.OldValues == null ? null : JsonConvert.SerializeObject(change.OldValues)),
                    DbQueryParameter.Create("NewValues", change.NewValues == null ? null : JsonConvert.SerializeObject(change.NewValues)),
                    DbQueryParameter.Create("IsPrivate", isPrivate),
                    DbQueryParameter.Create("CreatedUtcTime", change.CreatedUtcTime.ToString("o", CultureInfo.InvariantCulture))
                }, cancellationToken).ConfigureAwait(false);
            }
        }

        private static async Task<Change> FindChangeAsync(IDatabaseQueryable queryable, string changeLogKey, RandomSequence changeId, CancellationToken cancellationToken)
        {
            // An id must be unique within a log, since SingleOrDefault throws on two matches.
            return (await ReadChangesAsync(queryable, changeLogKey, "and ChangeId = @ChangeId",
                new[] { DbQueryParameter.Create("ChangeId", changeId.Format()) }, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }

        private static Task<Change[]> ReadChangesAfterAsync(IDatabaseQueryable queryable, string changeLogKey, int afterSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            // Excludes afterSequence, ascends by sequence, and returns at most maxChangeCount
            // rows.
            return ReadChangesAsync(queryable, changeLogKey, "and Sequence > @AfterSequence order by Sequence limit @MaxChangeCount", new[]
            {
                DbQueryParameter.Create("AfterSequence", afterSequence),
                DbQueryParameter.Create("MaxChangeCount", maxChangeCount)
            }, cancellationToken);
        }

        /// <summary>
        /// The filter is appended to the change log condition; without an order the changes come
        /// by sequence.
        /// </summary>
        private static Task<Change[]> ReadChangesAsync(IDatabaseQueryable queryable, string changeLogKey, string filter, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            // The filter must be empty or start with "and" or "order by", and the "order by" check
            // is case-sensitive. The ChangeLogKey parameter is added to the caller's.
            return queryable.ExecuteQueryAsync(
                $"select {ChangeColumns} from Change where ChangeLogKey = @ChangeLogKey {(filter.Contains("order by") ? filter : filter + " order by Sequence")}",
                parameters.Append(DbQueryParameter.Create("ChangeLogKey", changeLogKey)).ToArray(), ReadChange, cancellationToken);
        }

        private static Change ReadChange(DbDataReader reader)
        {
            // Ordinals follow ChangeColumns. ChangeType parses the name that ToString wrote, and
            // RoundtripKind keeps the UTC kind of the stored time.
            return new Change(RandomSequence.Parse(reader.GetString(0)),
                (ChangeType)Enum.Parse(typeof(ChangeType), reader.GetString(1)),
                reader.GetString(2),
                reader.GetInt32(3),
                reader.IsDBNull(4) ? null : JsonConvert.DeserializeObject<EntityValues>(reader.GetString(4)),
                reader.IsDBNull(5) ? null : JsonConvert.DeserializeObject<EntityValues>(reader.GetString(5)),
                reader.GetBoolean(6),
                DateTime.Parse(reader.GetString(7), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }

        private static Timeline ToTimeline(DocumentRow row)
        {
            var document = JsonConvert.DeserializeObject<TimelineDocument>(row.Body);
            // The schema is found by type name, and Single throws when none or several share it.
            // Null properties read as none, but ToDictionary throws on a repeated name. The
            // timestamp comes from the row, not the body.
            return new Timeline(document.TimelineKey, document.Name, document.EnvironmentId,
                ChangeLogSchemas.All.Single(s => s.Type.Name == document.SchemaName), document.PublicChangeLog, document.PrivateChangeLog,
                (document.Properties ?? new TimelineProperty[0]).ToDictionary(p => p.Name), document.LastEntityId, RandomSequence.Parse(row.Timestamp));
        }

        /// <summary>
        /// Shape of the JSON body. Renaming a property makes stored documents read it back as its
        /// default.
        /// </summary>
        private class TimelineDocument
        {
            public string TimelineKey { get; set; }

            public string Name { get; set; }

            public string EnvironmentId { get; set; }

            public string SchemaName { get; set; }

            public ChangeLog PublicChangeLog { get; set; }

            public ChangeLog PrivateChangeLog { get; set; }

            public TimelineProperty[] Properties { get; set; }

            public int LastEntityId { get; set; }

            /// <summary>
            /// Copies the timeline as it is; callers then replace the logs they changed.
            /// </summary>
            public static TimelineDocument Create(Timeline timeline)
            {
                return new TimelineDocument
                {
                    TimelineKey = timeline.TimelineKey,
                    Name = timeline.Name,
                    EnvironmentId = timeline.EnvironmentId,
                    SchemaName = timeline.Schema.Type.Name,
                    PublicChangeLog = timeline.PublicChangeLog,
                    PrivateChangeLog = timeline.PrivateChangeLog,
                    Properties = timeline.Properties.Values.ToArray(),
                    LastEntityId = timeline.LastEntityId
                };
            }
        }
    }
}
