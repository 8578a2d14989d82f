using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Timelines
{
    public class TimelineProperty
    {
        public string Name { get; }

        public string Value { get; }

        public bool IsPublic { get; }

        public TimelineProperty(string name, string value, bool isPublic)
        {
            Name = name;
            Value = value;
            IsPublic = isPublic;
        }

        public static TimelineProperty Create(string name, string value, bool isPublic)
        {
            return new TimelineProperty(name, value, isPublic);
        }
    }

    /// <summary>
    /// Property sets and deletes applied together with a save; a null value deletes.
    /// </summary>
    public class TimelinePropertyUpdates
    {
        /// <summary>
        /// Shared by every caller. Set and Delete never change it but return a new instance.
        /// </summary>
        public static TimelinePropertyUpdates Empty { get; } = new TimelinePropertyUpdates(new TimelineProperty[0]);

        private readonly TimelineProperty[] _updates;

        private TimelinePropertyUpdates(TimelineProperty[] updates)
        {
            _updates = updates;
        }

        public TimelinePropertyUpdates Set(string name, string value, bool isPublic)
        {
            return new TimelinePropertyUpdates(_updates.Append(TimelineProperty.Create(name, value, isPublic)).ToArray());
        }

        public TimelinePropertyUpdates Delete(string name)
        {
            return new TimelinePropertyUpdates(_updates.Append(TimelineProperty.Create(name, null, false)).ToArray());
        }

        public Dictionary<string, TimelineProperty> ApplyTo(Dictionary<string, TimelineProperty> properties)
        {
            // Works on a copy and leaves the argument unchanged. The copy uses the default key
            // comparer, whatever the source used.
            var result = new Dictionary<string, TimelineProperty>(properties);
            // Updates apply in order, so the last one for a name wins: Set then Delete removes it,
            // and Delete then Set keeps the set value.
            foreach (var update in _updates)
            {
                if (update.Value == null)
                {
                    result.Remove(update.Name);
                }
                else
                {
                    result[update.Name] = update;
                }
            }

            return result;
        }
    }
}
