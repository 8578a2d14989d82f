/*
 * One free-form timeline property as a name and value.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3TimelinePropertyResource
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
