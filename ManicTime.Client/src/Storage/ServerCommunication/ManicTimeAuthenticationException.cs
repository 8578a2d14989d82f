/*
 * An AuthenticationException that also carries the HttpAuthenticationStatus behind the failure.
 * Create turns an HttpAuthenticationResult into an exception with a message chosen by status and
 * by the result's concrete type. The plain constructors set the status and pass any message and
 * inner exception to the base class.
 */
using System.Security.Authentication;

namespace ManicTime.Client.Storage.ServerCommunication
{
    public class ManicTimeAuthenticationException : AuthenticationException
    {
        public HttpAuthenticationStatus AuthenticationStatus { get; }

        public ManicTimeAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public ManicTimeAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus, string message)
            : base(message)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public ManicTimeAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus, string message, System.Exception innerException)
            : base(message, innerException)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so the caller decides whether to throw.
        /// </summary>
        public static ManicTimeAuthenticationException Create(HttpAuthenticationResult authenticationResult)
        {
            switch (authenticationResult.Status)
            {
                case HttpAuthenticationStatus.InvalidCredentials:
                    // OAuth results get the short message. Any other result type also gets a hint
                    // about the 'Domain/Username' format.
                    if (authenticationResult is OAuthHttpAuthenticationResult)
                    {
                        return new ManicTimeAuthenticationException(authenticationResult.Status, "Invalid username or password.");
                    }
                    return new ManicTimeAuthenticationException(authenticationResult.Status, "Invalid username or password.\nPlease make sure username follows format 'Domain/Username'.");
                case HttpAuthenticationStatus.UnsupportedAuthenticationMethod:
                    // The message names the method taken from the result. For example, a result
                    // with method "Bearer" gives "should use 'Bearer' instead".
                    return new ManicTimeAuthenticationException(
                        authenticationResult.Status,
                        $"Unsupported authentication method, should use '{authenticationResult.SupportedAuthenticationMethod}' instead.");
                default:
                    // Success and any unlisted status produce an exception with status Success and
                    // no custom message.
                    return new ManicTimeAuthenticationException(HttpAuthenticationStatus.Success);
            }
        }
    }
}
