namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// A token from the server's token endpoint, sent as "Authorization: Bearer &lt;token&gt;".
    /// </summary>
    public class BearerCredentials : IServerHttpCredentials
    {
        public string Token { get; }

        public BearerCredentials(string token)
        {
            Token = token;
        }
    }
}
