/*
 * Names for the HTTP authentication schemes, as lowercase strings "ntlm" and "bearer".
 */
namespace ManicTime.Client.ServerCommunication.V3
{
    public static class HttpAuthenticationMethods
    {
        public static readonly string Ntlm = "ntlm";
        
        public static readonly string Bearer = "bearer";
    }
}
