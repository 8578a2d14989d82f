/*
 * The three outcomes an HTTP authentication attempt can have.
 */
namespace ManicTime.Client.Storage.ServerCommunication
{
    public enum HttpAuthenticationStatus
    {
        Success,

        InvalidCredentials,

        UnsupportedAuthenticationMethod
    }
}
