/*
 * Request body naming an environment id to be replaced.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentPostResource
    {
        public string ReplaceEnvironmentId { get; set; }
    }
}
