/*
 * Wraps an array of timeline descriptions returned in one response.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class TimelinesResource
    {
        public TimelineResource[] Timelines { get; set; }
    }
}
