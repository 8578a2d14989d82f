/*
 * Pairs an authentication status with the method the server supports;
 * ManicTimeAuthenticationException.Create reads both to build its message.
 */
namespace ManicTime.Client.Storage.ServerCommunication
{
    public class HttpAuthenticationResult
    {
        public HttpAuthenticationStatus Status { get; }

        public string SupportedAuthenticationMethod { get; }

        public HttpAuthenticationResult(HttpAuthenticationStatus status, string supportedAuthenticationMethod)
        {
            Status = status;
            SupportedAuthenticationMethod = supportedAuthenticationMethod;
        }
    }
}
