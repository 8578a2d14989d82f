/*
 * Holds a Token and an Error string read from a server response.
 */
namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    public class V3RopcgResponseResource
    {
        public string Token { get; set; }

        public string Error { get; set; }
    }
}
