using System.Net;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Windows credentials, answered to the server's NTLM challenge by the HTTP handler.
    /// </summary>
    public class NtlmCredentials : IServerHttpCredentials
    {
        public ICredentials Credentials { get; }

        public NtlmCredentials(ICredentials credentials)
        {
            Credentials = credentials;
        }
    }
}
