using System.Drawing;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// A group to create in TimelineType's timeline unless one with Key exists.
    /// </summary>
    public class TimelineGroup
    {
        public string TimelineType { get; }

        /// <summary>
        /// Looked up among existing groups. For applications it is the file name, or else the
        /// process name.
        /// </summary>
        public string Key { get; }

        public string Name { get; }

        /// <summary>
        /// The file name only. For applications, FullPath holds the whole path.
        /// </summary>
        public string FileName { get; }

        public string Company { get; }

        public string FullPath { get; }

        public string Description { get; }

        /// <summary>
        /// Null for application groups, which pass null here.
        /// </summary>
        public string GroupType { get; }

        public Color Color { get; }

        public byte[] Icon16 { get; }

        public byte[] Icon32 { get; }

        public TimelineGroup(string timelineType, string key, string name, string fileName, string company, string fullPath, string description,
            string groupType, Color color, byte[] icon16, byte[] icon32)
        {
            TimelineType = timelineType;
            Key = key;
            Name = name;
            FileName = fileName;
            Company = company;
            FullPath = fullPath;
            Description = description;
            GroupType = groupType;
            Color = color;
            Icon16 = icon16;
            Icon32 = icon32;
        }
    }
}
