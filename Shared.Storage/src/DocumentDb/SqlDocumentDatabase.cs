using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.DocumentDb
{
    public interface ISqlDocumentDatabaseProvider
    {
        /// <summary>
        /// The most parameters one statement may take; longer id lists are split.
        /// </summary>
        int MaxParameterCount { get; }
    }

    public class DocumentRow
    {
        public string Id { get; set; }

        public string Timestamp { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public string Body { get; set; }
    }

    /// <summary>
    /// The Document table's statements, run on whatever connection or transaction is given.
    /// </summary>
    public class SqlDocumentDatabase
    {
        private readonly ISqlDocumentDatabaseProvider _provider;
        private readonly ISqlSequence _sequence;

        public SqlDocumentDatabase(ISqlDocumentDatabaseProvider provider, ISqlSequence sequence)
        {
            _provider = provider;
            _sequence = sequence;
        }

        /// <summary>
        /// Null ids read every document of the type; a null timestamp matches any.
        /// </summary>
        public async Task<DocumentRow[]> GetAsync(IDatabaseQueryable queryable, string documentType, string[] ids, string timestamp, CancellationToken cancellationToken)
        {
            var rows = new List<DocumentRow>();
            foreach (var (where, parameters) in CreateFilters(documentType, ids, timestamp))
            {
                // Each chunk is its own query, so rows are ordered by Id, as text, only within a
                // chunk. UpdatedUtcTime is parsed with RoundtripKind to match the "o" format it
                // was written in, keeping its Kind.
                rows.AddRange(await queryable.ExecuteQueryAsync($"select Id, Timestamp, UpdatedUtcTime, Body from Document where {where} order by Id",
                    parameters, r => new DocumentRow
                    {
                        Id = r.GetString(0),
                        Timestamp = r.GetString(1),
                        UpdatedUtcTime = DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        Body = r.GetString(3)
                    }, cancellationToken).ConfigureAwait(false));
            }

            return rows.ToArray();
        }

        public Task InsertAsync(IDatabaseQueryable queryable, string documentType, DocumentRow row, CancellationToken cancellationToken)
        {
            return queryable.ExecuteNonQueryAsync("insert into Document(DocumentType, Id, Timestamp, UpdatedUtcTime, Body) values(@DocumentType, @Id, @Timestamp, @UpdatedUtcTime, @Body)",
                CreateRowParameters(documentType, row), cancellationToken);
        }

        /// <summary>
        /// Writes only over the expected timestamp; returns the count of rows written.
        /// </summary>
        public Task<int> UpdateAsync(IDatabaseQueryable queryable, string documentType, DocumentRow row, string expectedTimestamp, CancellationToken cancellationToken)
        {
            // @Timestamp carries the new value, so the expected one needs its own parameter name.
            return queryable.ExecuteNonQueryAsync("update Document set Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime, Body = @Body where DocumentType = @DocumentType and Id = @Id and Timestamp = @ExpectedTimestamp",
                CreateRowParameters(documentType, row).Append(DbQueryParameter.Create("ExpectedTimestamp", expectedTimestamp)).ToArray(), cancellationToken);
        }

        public async Task<int> DeleteAsync(IDatabaseQueryable queryable, string documentType, string[] ids, string timestamp, CancellationToken cancellationToken)
        {
            var count = 0;
            foreach (var (where, parameters) in CreateFilters(documentType, ids, timestamp))
            {
                // The counts from all chunks are added together.
                count += await queryable.ExecuteNonQueryAsync($"delete from Document where {where}", parameters, cancellationToken).ConfigureAwait(false);
            }

            return count;
        }

        public Task<int> GetNextIdAsync(IDatabaseQueryable queryable, string documentType, CancellationToken cancellationToken)
        {
            // Each document type counts in its own sequence, named "Document." followed by the
            // type.
            return _sequence.GetNextValueAsync(queryable, "Document." + documentType, 1, false, cancellationToken);
        }

        private static DbQueryParameter[] CreateRowParameters(string documentType, DocumentRow row)
        {
            // UpdatedUtcTime is stored as round-trip "o" text, which keeps both precision and
            // Kind.
            return new[]
            {
                DbQueryParameter.Create("DocumentType", documentType),
                DbQueryParameter.Create("Id", row.Id),
                DbQueryParameter.Create("Timestamp", row.Timestamp),
                DbQueryParameter.Create("UpdatedUtcTime", row.UpdatedUtcTime.ToString("o", CultureInfo.InvariantCulture)),
                DbQueryParameter.Create("Body", row.Body)
            };
        }

        private IEnumerable<(string Where, DbQueryParameter[] Parameters)> CreateFilters(string documentType, string[] ids, string timestamp)
        {
            var common = new List<DbQueryParameter> { DbQueryParameter.Create("DocumentType", documentType) };
            var where = "DocumentType = @DocumentType";
            // A null timestamp adds no filter, so any timestamp matches.
            if (timestamp != null)
            {
                common.Add(DbQueryParameter.Create("Timestamp", timestamp));
                where += " and Timestamp = @Timestamp";
            }

            // Null ids give one statement over the whole type. An empty array gives no statement
            // at all, so Get returns nothing and Delete returns 0.
            if (ids == null)
            {
                yield return (where, common.ToArray());
                yield break;
            }

            // Ids fill the parameters left after DocumentType and Timestamp. With 999 allowed and
            // a timestamp set, each statement takes 997 ids.
            var chunkSize = _provider.MaxParameterCount - common.Count;
            for (var i = 0; i < ids.Length; i += chunkSize)
            {
                // Names restart at Id0 in each chunk, which is fine because each chunk is a
                // separate statement.
                var chunk = ids.Skip(i).Take(chunkSize).Select((id, n) => DbQueryParameter.Create("Id" + n, id)).ToArray();
                yield return ($"{where} and Id in ({string.Join(", ", chunk.Select(p => "@" + p.Name))})", common.Concat(chunk).ToArray());
            }
        }
    }
}
