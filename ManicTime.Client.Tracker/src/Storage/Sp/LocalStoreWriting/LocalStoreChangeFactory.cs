using System;
using System.Collections.Generic;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting
{
    /// <summary>
    /// Creates the changes of new activities and groups; null values are left out.
    /// </summary>
    public class LocalStoreChangeFactory
    {
        public Change CreateActivityChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, int? parentEntityId, string name,
            int groupEntityId, bool isActive, DateTimeOffset start, DateTimeOffset end)
        {
            // CreateNonNullValues leaves out null fields, so a null name or parentEntityId writes
            // no field at all rather than a null one.
            return Change.CreateNew(changeId, EntityTypes.Activity, entityId, EntityValues.CreateNonNullValues(
                Value("name", name),
                Value("groupId", groupEntityId),
                Value("parentId", parentEntityId),
                Value("isActive", isActive),
                ActivityTimeInterval.CreateValidOrNull(start, end).CreateFieldValue()));
        }

        /// <summary>
        /// Application groups carry file name, company and full path. Document groups instead carry
        /// a group type.
        /// </summary>
        public Change CreateApplicationGroupChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, string name, string color,
            string textColor, byte[] icon16, byte[] icon32, int? folderId, string key, string fileName, string company, string fullPath,
            string description)
        {
            return Change.CreateNew(changeId, EntityTypes.Group, entityId, EntityValues.CreateNonNullValues(
                Value("name", name),
                Value("color", color),
                Value("textColor", textColor),
                Value("icon16", icon16),
                Value("icon32", icon32),
                Value("folderId", folderId),
                Value("key", key),
                Value("fileName", fileName),
                Value("company", company),
                Value("fullPath", fullPath),
                Value("description", description)));
        }

        public Change CreateDocumentGroupChange(RandomSequence changeId, int entityId, string name, string color, string textColor, byte[] icon16,
            byte[] icon32, int? folderId, string key, string groupType, string fullPath)
        {
            return Change.CreateNew(changeId, EntityTypes.Group, entityId, EntityValues.CreateNonNullValues(
                Value("name", name),
                Value("color", color),
                Value("textColor", textColor),
                Value("icon16", icon16),
                Value("icon32", icon32),
                Value("folderId", folderId),
                Value("key", key),
                Value("groupType", groupType),
                Value("fullPath", fullPath)));
        }

        /// <summary>
        /// Boxes the value, so ints, bools, strings and byte arrays share one pair type. A null
        /// int? boxes to null and so is dropped by CreateNonNullValues.
        /// </summary>
        private static KeyValuePair<string, object> Value(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }
    }
}
