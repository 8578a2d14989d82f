/*
 * The document shape stored for an SSL certificate exception, with the timestamp kept as its
 * formatted string. It converts to and from SslCertificateException.
 */
using System;
using ManicTime.Storage;
using Newtonsoft.Json;

namespace ManicTime.Client.Storage.SslCertificates
{
    public class SslCertificateExceptionDto
    {
        public string CertificateThumbprint { get; set; }
        public string Timestamp { get; set; }
        public DateTime UpdatedUtcTime { get; set; }

        public SslCertificateException CreateSslCertificateException()
        {
            return new SslCertificateException(
                CertificateThumbprint,
                RandomSequence.Parse(Timestamp),
                UpdatedUtcTime
                );
        }

        public static SslCertificateExceptionDto CreateFromSslCertificateException(SslCertificateException sslCertificateException)
        {
            // A null domain object maps to a null DTO. A null Timestamp stays null through the ?.
            // operator, which keeps the create-versus-update signal intact.
            if (sslCertificateException != null)
            {
                return new SslCertificateExceptionDto
                {
                    CertificateThumbprint = sslCertificateException.CertificateThumbprint,
                    Timestamp = sslCertificateException.Timestamp?.Format(),
                    UpdatedUtcTime = sslCertificateException.UpdatedUtcTime
                };
            }

            return null;
        }
    }
}
