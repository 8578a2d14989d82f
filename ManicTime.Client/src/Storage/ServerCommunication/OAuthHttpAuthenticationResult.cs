/*
 * Holds the outcome of an HTTP sign-in plus the access token issued with it; status and supported
 * method go to the base result.
 */
namespace ManicTime.Client.Storage.ServerCommunication
{
    /// <summary>
    /// Sign-in result that also carries the issued access token.
    /// </summary>
    public class OAuthHttpAuthenticationResult : HttpAuthenticationResult
    {
        public string AccessToken { get; }

        /// <summary>
        /// Chains to the three-argument constructor with a null token, so AccessToken is null for
        /// results built this way.
        /// </summary>
        public OAuthHttpAuthenticationResult(HttpAuthenticationStatus status, string supportedAuthenticationMethod)
            : this(status, supportedAuthenticationMethod, null)
        {
        }

        public OAuthHttpAuthenticationResult(HttpAuthenticationStatus status, string supportedAuthenticationMethod, string accessToken)
            : base(status, supportedAuthenticationMethod)
        {
            AccessToken = accessToken;
        }
    }
}
