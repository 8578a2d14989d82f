/*
 * Stores and looks up SSL certificate exceptions, keyed by certificate thumbprint.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.SslCertificates
{
    public interface ISslCertificateExceptionDatabase
    {
        Task<SslCertificateException> GetAsync(string certificateThumbprint, CancellationToken cancellationToken);

        Task<SslCertificateException> SaveAsync(SslCertificateException sslCertificateException, CancellationToken cancellationToken);
    }
}
