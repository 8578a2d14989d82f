using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Stores objects as JSON documents of a configured type. Updates and timestamped deletes
    /// succeed only over an unchanged document.
    /// </summary>
    public class DocumentDatabase
    {
        private readonly ISqlDatabase _database;
        private readonly SqlDocumentDatabase _sqlDocumentDatabase;
        /// <summary>
        /// Keyed by the document's CLR type. A later Configure for the same type replaces the
        /// earlier one.
        /// </summary>
        private readonly Dictionary<Type, object> _configurations = new Dictionary<Type, object>();

        public DocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase sqlDocumentDatabase, string connectionString)
        {
            _database = databaseProvider.GetDatabase(connectionString);
            _sqlDocumentDatabase = sqlDocumentDatabase;
        }

        public void Configure<T>(DocumentConfiguration<T> configuration)
        {
            lock (_configurations)
            {
                _configurations[typeof(T)] = configuration;
            }
        }

        public async Task<IEnumerable<T>> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var rows = await _sqlDocumentDatabase.GetAsync(connection, configuration.DocumentType, query.Ids, query.Timestamp, cancellationToken).ConfigureAwait(false);
                // Materialised so each row is deserialised once, not again on every enumeration of
                // the result.
                return rows.Select(r => Read(configuration, r)).ToArray();
            }
        }

        public async Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var id = configuration.IdProperty.GetValue(document);
                // Only an id equal to its type's default (0 for int, null for string) counts as
                // missing. Any other value is stored as given.
                if (configuration.IsSequenceEnabled && configuration.IsIdGenerated && Equals(id, Default(configuration.IdProperty.PropertyType)))
                {
                    // The sequence yields an int, and ChangeType turns it into the property's
                    // type, e.g. long or string. The id is written back onto the caller's
                    // document.
                    id = Convert.ChangeType(await _sqlDocumentDatabase.GetNextIdAsync(transaction, configuration.DocumentType, cancellationToken).ConfigureAwait(false),
                        configuration.IdProperty.PropertyType);
                    configuration.IdProperty.SetValue(document, id);
                }

                // A new document always starts at sequence 1 with a random part, e.g.
                // "1-0a3c55e2".
                var row = CreateRow(configuration, document, RandomSequence.Create(1).Format());
                await _sqlDocumentDatabase.InsertAsync(transaction, configuration.DocumentType, row, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return ApplyMetadata(configuration, document, row);
            }
        }

        public async Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            // This is the timestamp the caller last saw. The write lands only if the stored row
            // still has it.
            var expectedTimestamp = configuration.GetTimestamp?.Invoke(document);
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Without a next-timestamp function the row keeps the expected timestamp, so a
                // later update that carries it still matches.
                var row = CreateRow(configuration, document, configuration.ComputeNextTimestamp == null ? expectedTimestamp : configuration.ComputeNextTimestamp(expectedTimestamp));
                if (await _sqlDocumentDatabase.UpdateAsync(transaction, configuration.DocumentType, row, expectedTimestamp, cancellationToken).ConfigureAwait(false) == 0)
                {
                    // Zero rows written means the stored timestamp differs or the row is gone. The
                    // transaction is then left uncommitted.
                    throw new DBConcurrencyException($"Document {configuration.DocumentType}/{row.Id} was changed or deleted.");
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return ApplyMetadata(configuration, document, row);
            }
        }

        public async Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Every id chunk is deleted on this one transaction, so the chunks commit
                // together.
                var count = await _sqlDocumentDatabase.DeleteAsync(transaction, configuration.DocumentType, query.Ids, query.Timestamp, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return count;
            }
        }

        private DocumentConfiguration<T> GetConfiguration<T>()
        {
            lock (_configurations)
            {
                // A type never passed to Configure throws KeyNotFoundException.
                return (DocumentConfiguration<T>)_configurations[typeof(T)];
            }
        }

        private static DocumentRow CreateRow<T>(DocumentConfiguration<T> configuration, T document, string timestamp)
        {
            var body = JObject.FromObject(document);
            // Removal goes by CLR property name, so it only matches when the serializer keeps that
            // name.
            foreach (var name in configuration.NotSerializedProperties)
            {
                body.Remove(name);
            }

            // The id is formatted with the invariant culture, so 1234 becomes "1234" on every
            // machine. A null timestamp falls back to a fresh one at sequence 1.
            return new DocumentRow
            {
                Id = Convert.ToString(configuration.IdProperty.GetValue(document), System.Globalization.CultureInfo.InvariantCulture),
                Timestamp = timestamp ?? RandomSequence.Create(1).Format(),
                UpdatedUtcTime = configuration.IsUpdatedTimeLocal ? Clock.DateTimeNow() : Clock.DateTimeUtcNow(),
                Body = body.ToString(Formatting.None)
            };
        }

        private static T Read<T>(DocumentConfiguration<T> configuration, DocumentRow row)
        {
            return ApplyMetadata(configuration, JsonConvert.DeserializeObject<T>(row.Body), row);
        }

        private static T ApplyMetadata<T>(DocumentConfiguration<T> configuration, T document, DocumentRow row)
        {
            // Returns whatever the callback returns, which may be a different object from the
            // document passed in.
            return configuration.UpdateDocumentMetadata(document, new DocumentMetadata(row.Id, row.Timestamp, row.UpdatedUtcTime));
        }

        private static object Default(Type type)
        {
            // A boxed default for value types, so Equals compares by value.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
