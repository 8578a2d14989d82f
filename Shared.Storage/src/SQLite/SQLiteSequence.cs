/*
 * Keeps named integer counters in a Sequence table, where each row holds a Name and its current
 * Value. It reads, advances and deletes them through an IDatabaseQueryable supplied by the caller.
 * Advancing reserves a block of incrementBy values and returns the first value of that block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.SQLite
{
    public class SQLiteSequence : ISqlSequence
    {
        public async Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name,
            CancellationToken cancellationToken)
        {
            var result = await queryable.ExecuteScalarAsync("select Value From Sequence where Name = @Name",
                new[] {
                    DbQueryParameter.Create("Name", name)
                }, cancellationToken).ConfigureAwait(false);

            return result.AsNullableInt32();
        }

        public virtual async Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy,
            bool immediateCommit, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SQLiteSequence.GetNextValue"))
            {
                try
                {
                    var count = await queryable.ExecuteNonQueryAsync("update Sequence set Value = Value + @IncrementBy where Name = @Name",
                        new[]
                        {
                            DbQueryParameter.Create("Name", name),
                            DbQueryParameter.Create("IncrementBy", incrementBy)
                        },
                        cancellationToken).ConfigureAwait(false);

                    // No row was updated, so the sequence is new. It is inserted with Value =
                    // incrementBy, which reserves the block 1..incrementBy, so 1 is returned.
                    if (count == 0)
                    {
                        await queryable.ExecuteNonQueryAsync("insert into Sequence(Name, Value) values(@Name, @Value)",
                            new[]
                            {
                                DbQueryParameter.Create("Name", name),
                                DbQueryParameter.Create("Value", incrementBy)
                            },
                            cancellationToken).ConfigureAwait(false);

                        return 1;
                    }

                    // The update has already stored the end of the block, so reading it back gives
                    // the last reserved value.
                    var result = await queryable.ExecuteScalarAsync("select Value from Sequence where Name = @Name",
                        new[] {
                            DbQueryParameter.Create("Name", name)
                        }, cancellationToken).ConfigureAwait(false);

                    var value = result.AsInt32();

                    // Example: a stored value of 10 with incrementBy 5 becomes 15 after the
                    // update, and the method returns 11, reserving 11 to 15.
                    return value - incrementBy + 1;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format("Error updating sequence: {0}, {1}",
                        name, incrementBy), ex);
                }
            }
        }

        public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
        {
            var count = await queryable.ExecuteNonQueryAsync("delete from Sequence where Name = @Name",
                new[] {
                    DbQueryParameter.Create("Name", name)
                }, cancellationToken).ConfigureAwait(false);

            // True only when exactly one row was removed; an unknown name gives false.
            return count == 1;
        }
    }
}
