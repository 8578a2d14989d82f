namespace ManicTime.Client.ServerCommunication
{
    public class NoCredentials : IServerHttpCredentials
    {
        /// <summary>
        /// The one instance: the private constructor allows no other.
        /// </summary>
        public static NoCredentials Value { get; } = new NoCredentials();

        private NoCredentials()
        {
        }
    }
}
