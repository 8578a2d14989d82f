/*
 * Data carrier that groups the client environment and the stopwatch state into one body for the
 * server.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    public class ClientStateResource
    {
        public ClientEnvironmentResource ClientEnvironment { get; set; }

        public StopwatchStateResource StopwatchState { get; set; }
    }
}
