namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Credentials a server request is sent with: NoCredentials, NtlmCredentials or BearerCredentials.
    /// </summary>
    public interface IServerHttpCredentials
    {
    }
}
