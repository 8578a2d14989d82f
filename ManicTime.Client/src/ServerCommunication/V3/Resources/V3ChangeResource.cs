/*
 * Wire form of one change-log entry, converting to and from the storage Change type. The change id
 * is written in its formatted text form and the change type as its enum name. When read back, both
 * are parsed, and the entry's timestamp is taken from the current clock rather than from the
 * resource.
 */
using Oblatix.ManicTime.Shared;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using System;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3ChangeResource
    {
        public string ChangeId { get; set; }

        public string ChangeType { get; set; }

        public int EntityId { get; set; }

        public string EntityType { get; set; }

        public EntityValues OldValues { get; set; }

        public EntityValues NewValues { get; set; }

        /// <summary>
        /// Returns null for a null change, so callers can map optional changes without their own
        /// check.
        /// </summary>
        public static V3ChangeResource Create(Change change)
        {
            if (change != null)
            {
                return new V3ChangeResource
                {
                    ChangeId = change.ChangeId.Format(),
                    ChangeType = change.ChangeType.ToString(),
                    EntityId = change.EntityId,
                    EntityType = change.EntityType,
                    OldValues = change.OldValues,
                    NewValues = change.NewValues,
                };
            }

            return null;
        }

        /// <summary>
        /// Enum.Parse throws ArgumentException when ChangeType holds a name that is not a
        /// ChangeType member, and throws ArgumentNullException when it is null.
        /// </summary>
        public Change CreateChange()
        {
            return new Change(
                RandomSequence.Parse(ChangeId),
                (ChangeType)Enum.Parse(typeof(ChangeType), ChangeType),
                EntityType,
                EntityId,
                OldValues,
                NewValues,
                false,
                Clock.DateTimeUtcNow.Invoke());
        }
    }
}
