using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironment
    {
        public string EnvironmentId { get; set; }

        public SystemEnvironment Environment { get; set; }

        public string DeviceDisplayName { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public RandomSequence Timestamp { get; set; }
    }

    /// <summary>
    /// The environments that wrote timelines or changes, one document per environment id in the
    /// timeline file.
    /// </summary>
    public class TimelineEnvironmentDatabase
    {
        private readonly TimelineDocumentDatabase _documentDatabase;

        public TimelineEnvironmentDatabase(TimelineDocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            // The id comes from EnvironmentId. Each stored timestamp is derived by
            // RandomSequence.Next from the one before. The timestamp is not serialized into the
            // document body and is filled back from metadata instead.
            _documentDatabase.Configure(DocumentConfiguration.Create<TimelineEnvironmentDto>()
                .SetDocumentType("TimelineEnvironment")
                .SetId(e => e.EnvironmentId, false)
                .DisableSequence()
                .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(e => e.Timestamp)
                .SetUpdatedUtcTime(e => e.UpdatedUtcTime, false)
                .SetUpdateDocumentMetadata((e, dm) =>
                {
                    e.EnvironmentId = dm.Id;
                    e.Timestamp = dm.Timestamp;
                    e.UpdatedUtcTime = dm.UpdatedUtcTime;
                    return e;
                }));
        }

        public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken)
        {
            var dto = await GetDtoAsync(environmentId, cancellationToken).ConfigureAwait(false);
            // DeviceDisplayName is null when the stored document has no environment.
            return dto == null
                ? null
                : new TimelineEnvironment
                {
                    EnvironmentId = dto.EnvironmentId,
                    Environment = dto.Environment,
                    DeviceDisplayName = dto.Environment?.DeviceName,
                    UpdatedUtcTime = dto.UpdatedUtcTime,
                    Timestamp = RandomSequence.Parse(dto.Timestamp)
                };
        }

        /// <summary>
        /// Creates or replaces the environment's record; a null environment is ignored.
        /// </summary>
        public async Task SaveAsync(SystemEnvironment environment, CancellationToken cancellationToken)
        {
            // An environment without an id is ignored as well.
            if (environment?.EnvironmentId == null)
            {
                return;
            }

            // The existing record decides between create and update, and its timestamp is passed
            // on with the update.
            var existing = await GetDtoAsync(environment.EnvironmentId, cancellationToken).ConfigureAwait(false);
            var dto = new TimelineEnvironmentDto { EnvironmentId = environment.EnvironmentId, Environment = environment, Timestamp = existing?.Timestamp };
            if (existing == null)
            {
                await _documentDatabase.CreateAsync(dto, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _documentDatabase.UpdateAsync(dto, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<TimelineEnvironmentDto> GetDtoAsync(string environmentId, CancellationToken cancellationToken)
        {
            // An id matches at most one document, so the result is the document or null.
            return (await _documentDatabase.GetAsync<TimelineEnvironmentDto>(DocumentQuery.All.WithIds(environmentId), cancellationToken).ConfigureAwait(false))
                .SingleOrDefault();
        }

        public class TimelineEnvironmentDto
        {
            public string EnvironmentId { get; set; }

            public SystemEnvironment Environment { get; set; }

            public string Timestamp { get; set; }

            public DateTime UpdatedUtcTime { get; set; }
        }
    }
}
