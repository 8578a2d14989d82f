/*
 * A stored SSL certificate exception. Timestamp is null until the record has been saved, and
 * SslCertificateExceptionDatabase.SaveAsync uses that to choose between creating and updating.
 */
using System;
using ManicTime.Storage;

namespace ManicTime.Client.Storage.SslCertificates
{
    public class SslCertificateException
    {
        public string CertificateThumbprint { get; }
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }

        public SslCertificateException(string certificateThumbprint, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            CertificateThumbprint = certificateThumbprint;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }
    }
}
