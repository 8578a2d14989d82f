namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// A timeline that a server synchronizes: its schema name and its home (TimelineHome).
    /// </summary>
    public class SettingsServerTimeline
    {
        public string SchemaName { get; set; }

        public string Home { get; set; }

        public bool Includes(string schemaTypeName, string timelineHome)
        {
            return SchemaName == schemaTypeName && Home == timelineHome;
        }

        public string GetUniqueKey()
        {
            return $"{SchemaName};{Home}";
        }
    }
}
