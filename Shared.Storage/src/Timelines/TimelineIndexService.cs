using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public interface ITimelineIndexService
    {
        Task StartUpdatingIndex(string changeLogKey, ChangeLogSchema schema, string indexName, int toSequence);
    }

    /// <summary>
    /// Brings a change log's index up to a sequence in the background, one update at a time per
    /// log and index. The ChangeLogIndex table records how far each index is.
    /// </summary>
    public class TimelineIndexService : ITimelineIndexService
    {
        /// <summary>
        /// Fields whose integer values refer to another entity. They are counted in
        /// IndexEntityReferenceCount.
        /// </summary>
        private static readonly string[] ReferenceFields = { "groupId", "parentId" };

        private readonly ISqlDatabase _database;
        private readonly AsyncLockWithKey _lock = new AsyncLockWithKey(true);

        public TimelineIndexService(ISqlDatabaseProvider databaseProvider, string connectionString)
        {
            _database = databaseProvider.GetDatabase(connectionString);
        }

        /// <summary>
        /// The returned task never faults: errors are logged instead. The lock key joins the log
        /// and index names, so different indexes of one log update in parallel.
        /// </summary>
        public Task StartUpdatingIndex(string changeLogKey, ChangeLogSchema schema, string indexName, int toSequence)
        {
            return Task.Run(async () =>
            {
                try
                {
                    using (await _lock.LockAsync($"{changeLogKey};{indexName}", CancellationToken.None).ConfigureAwait(false))
                    {
                        await UpdateIndexAsync(changeLogKey, indexName, toSequence, CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            });
        }

        /// <summary>
        /// The stored sequence, the index rows and the new sequence all commit together. After a
        /// failure nothing is applied, and the next call restarts from the same point.
        /// </summary>
        private async Task UpdateIndexAsync(string changeLogKey, string indexName, int toSequence, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var keyParameters = new[] { DbQueryParameter.Create("ChangeLogKey", changeLogKey), DbQueryParameter.Create("IndexName", indexName) };
                // With no row yet, indexing starts from sequence 0, so every change is applied.
                var fromSequence = (await transaction.ExecuteScalarAsync("select Sequence from ChangeLogIndex where ChangeLogKey = @ChangeLogKey and IndexName = @IndexName",
                    keyParameters, cancellationToken).ConfigureAwait(false)).AsNullableInt32() ?? 0;
                // Returning here disposes the transaction without a commit, which leaves nothing
                // changed.
                if (fromSequence >= toSequence)
                {
                    return;
                }

                // The range is (from, to]. For example, from 10 to 15 applies sequences 11 through
                // 15 in order.
                var changes = await transaction.ExecuteQueryAsync(
                    "select ChangeId, ChangeType, EntityType, EntityId, EntityKey, OldValues, NewValues from Change where ChangeLogKey = @ChangeLogKey and Sequence > @From and Sequence <= @To order by Sequence",
                    new[] { keyParameters[0], DbQueryParameter.Create("From", fromSequence), DbQueryParameter.Create("To", toSequence) },
                    r => new IndexedChange
                    {
                        ChangeId = r.GetString(0),
                        ChangeType = (ChangeType)Enum.Parse(typeof(ChangeType), r.GetString(1)),
                        EntityType = r.GetString(2),
                        EntityId = r.GetInt32(3),
                        EntityKey = r.IsDBNull(4) ? null : r.GetString(4),
                        OldValues = r.IsDBNull(5) ? null : JsonConvert.DeserializeObject<EntityValues>(r.GetString(5)),
                        NewValues = r.IsDBNull(6) ? null : JsonConvert.DeserializeObject<EntityValues>(r.GetString(6))
                    }, cancellationToken).ConfigureAwait(false);

                foreach (var change in changes)
                {
                    // The statements are produced lazily, so an unknown index name throws here,
                    // inside the transaction, before anything is committed.
                    foreach (var (sql, parameters) in GetIndexStatements(indexName, change))
                    {
                        // Every statement also needs @ChangeLogKey, which is appended here.
                        await transaction.ExecuteNonQueryAsync(sql, parameters.Append(keyParameters[0]).ToArray(), cancellationToken).ConfigureAwait(false);
                    }
                }

                // Records toSequence even when fewer changes than that were found.
                await transaction.ExecuteNonQueryAsync("insert or replace into ChangeLogIndex(ChangeLogKey, IndexName, Sequence) values(@ChangeLogKey, @IndexName, @Sequence)",
                    keyParameters.Append(DbQueryParameter.Create("Sequence", toSequence)).ToArray(), cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private static IEnumerable<(string Sql, DbQueryParameter[] Parameters)> GetIndexStatements(string indexName, IndexedChange change)
        {
            var entityParameters = new[]
            {
                DbQueryParameter.Create("EntityType", change.EntityType),
                DbQueryParameter.Create("EntityId", change.EntityId),
                DbQueryParameter.Create("ChangeId", change.ChangeId)
            };

            if (indexName == ChangeLogEntityKeyIndex.Name)
            {
                // An update's OldValues holds "key" only when the update replaced it.
                var oldKey = change.OldValues?.GetValueOrDefault<object>("key")?.ToString();
                // A delete removes the entity's current key. An update removes only a key it
                // replaced. The delete runs before the insert, so a renamed key leaves only the
                // new row.
                if (change.ChangeType == ChangeType.Delete || oldKey != null)
                {
                    yield return ("delete from IndexEntityKey where ChangeLogKey = @ChangeLogKey and EntityType = @EntityType and EntityKey = @EntityKey",
                        entityParameters.Append(DbQueryParameter.Create("EntityKey", change.ChangeType == ChangeType.Delete ? change.EntityKey : oldKey)).ToArray());
                }

                if (change.ChangeType != ChangeType.Delete && change.EntityKey != null)
                {
                    yield return ("insert or replace into IndexEntityKey(ChangeLogKey, EntityType, EntityKey, EntityId) values(@ChangeLogKey, @EntityType, @EntityKey, @EntityId)",
                        entityParameters.Append(DbQueryParameter.Create("EntityKey", change.EntityKey)).ToArray());
                }
            }
            else if (indexName == ChangeLogEntityChangeByEntityIdIndex.Name)
            {
                yield return ("insert or replace into IndexEntityChangeByEntityId(ChangeLogKey, EntityId, ChangeId) values(@ChangeLogKey, @EntityId, @ChangeId)", entityParameters);
            }
            else if (indexName == ChangeLogEntityChangeByEntityTypeAndIdIndex.Name)
            {
                yield return ("insert or replace into IndexEntityChangeByEntityTypeAndId(ChangeLogKey, EntityType, EntityId, ChangeId) values(@ChangeLogKey, @EntityType, @EntityId, @ChangeId)", entityParameters);
            }
            else if (indexName == ChangeLogEntityReferenceCountIndex.Name)
            {
                // A create adds its references, a delete removes them, and an update moves the
                // ones whose field it replaced.
                foreach (var field in ReferenceFields)
                {
                    // An update moves only the references whose field it replaced. Its other
                    // fields are listed in NewValues too, and counting them would double-count.
                    if (change.ChangeType == ChangeType.Update && (change.OldValues == null || !change.OldValues.ContainsKey(field)))
                    {
                        continue;
                    }

                    // A delete's NewValues holds all of the entity's fields, so each of its
                    // references is taken off. For example, an update of groupId from 3 to 5 adds
                    // -1 to entity 3 and +1 to entity 5.
                    var newId = change.NewValues?.GetValueOrDefault<int?>(field);
                    var oldId = change.ChangeType == ChangeType.Update ? change.OldValues.GetValueOrDefault<int?>(field) : null;

                    if (oldId != null)
                    {
                        yield return CountStatement(oldId.Value, -1);
                    }

                    if (newId != null)
                    {
                        // Setting a field to null on an update only decrements the old entity.
                        yield return CountStatement(newId.Value, change.ChangeType == ChangeType.Delete ? -1 : 1);
                    }
                }
            }
            else
            {
                throw new ArgumentException($"Unknown index: {indexName}", nameof(indexName));
            }
        }

        private static (string, DbQueryParameter[]) CountStatement(int entityId, int delta)
        {
            // The first reference inserts Count equal to the delta. The ON CONFLICT target needs a
            // unique index on (ChangeLogKey, EntityId).
            return ("insert into IndexEntityReferenceCount(ChangeLogKey, EntityId, Count) values(@ChangeLogKey, @EntityId, @Delta) on conflict(ChangeLogKey, EntityId) do update set Count = Count + @Delta",
                new[] { DbQueryParameter.Create("EntityId", entityId), DbQueryParameter.Create("Delta", delta) });
        }

        private class IndexedChange
        {
            public string ChangeId { get; set; }
            public ChangeType ChangeType { get; set; }
            public string EntityType { get; set; }
            public int EntityId { get; set; }
            public string EntityKey { get; set; }
            public EntityValues OldValues { get; set; }
            public EntityValues NewValues { get; set; }
        }
    }
}
