/*
 * Persists SslCertificateException records in a DocumentDatabase, one document per certificate
 * thumbprint. The constructor registers how the DTO maps to document metadata. Get and Save then
 * convert between the DTO and the domain object, and each call is timed by a profiler scope.
 */
using Oblatix.ManicTime.Shared.Profiling;
using ManicTime.Storage;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Storage.SslCertificates
{
    public class SslCertificateExceptionDatabase : ISslCertificateExceptionDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public SslCertificateExceptionDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;

            // Registration must happen before the first Get or Save. The document id is the
            // thumbprint, and no sequence is kept. The timestamp is stored as metadata rather than
            // in the body, and each new one is computed by parsing the current value and taking
            // its Next.
            _documentDatabase.Configure<SslCertificateExceptionDto>(
                DocumentConfiguration.Create<SslCertificateExceptionDto>()
                .SetDocumentType("SslCertificateException")
                .SetId(c => c.CertificateThumbprint, false)
                .DisableSequence()
                .SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(c => c.Timestamp)
                .SetUpdatedUtcTime(c => c.UpdatedUtcTime, false)
                .SetUpdateDocumentMetadata((c, dm) =>
                {
                    // Copies id, timestamp and updated time from the stored metadata back onto the
                    // DTO, so results carry the values the database assigned.
                    c.CertificateThumbprint = dm.Id;
                    c.Timestamp = dm.Timestamp;
                    c.UpdatedUtcTime = dm.UpdatedUtcTime;
                    return c;
                }));
        }

        public async Task<SslCertificateException> GetAsync(string certificateThumbprint, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SslCertificateExceptionDatabase.Get"))
            {
                // Queries by the single thumbprint id. SingleOrDefault yields null when no record
                // exists and throws if more than one matches.
                return (await _documentDatabase.GetAsync<SslCertificateExceptionDto>(DocumentQuery.All.WithIds(certificateThumbprint), cancellationToken).ConfigureAwait(false))
                    .Select(c => c.CreateSslCertificateException())
                    .SingleOrDefault();
            }
        }

        public async Task<SslCertificateException> SaveAsync(SslCertificateException sslCertificateException, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SslCertificateExceptionDatabase.Save"))
            {
                var dtoToSave = SslCertificateExceptionDto.CreateFromSslCertificateException(sslCertificateException);

                // A null Timestamp marks a record never stored, so it is created; otherwise the
                // existing document is updated. The returned object carries the new timestamp,
                // which a later save must reuse.
                var result = sslCertificateException.Timestamp == null
                    ? await _documentDatabase.CreateAsync(dtoToSave, cancellationToken).ConfigureAwait(false)
                    : await _documentDatabase.UpdateAsync(dtoToSave, cancellationToken).ConfigureAwait(false);

                return result.CreateSslCertificateException();
            }
        }
    }
}
