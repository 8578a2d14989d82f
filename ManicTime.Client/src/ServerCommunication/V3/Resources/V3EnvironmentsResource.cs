/*
 * Wraps an array of environment descriptions and builds it from storage timeline environments.
 */
using System.Linq;
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentsResource
    {
        public V3EnvironmentGetResource[] Environments { get; set; }

        /// <summary>
        /// Maps each environment in order with V3EnvironmentGetResource.Create; a null array makes
        /// Select throw ArgumentNullException.
        /// </summary>
        public static V3EnvironmentsResource Create(TimelineEnvironment[] timelineEnvironments)
        {
            return new V3EnvironmentsResource
            {
                Environments = timelineEnvironments.Select(V3EnvironmentGetResource.Create).ToArray(),
            };
        }
    }
}
