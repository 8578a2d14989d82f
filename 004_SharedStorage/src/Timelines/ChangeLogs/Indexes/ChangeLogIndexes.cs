namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    /// <summary>
    /// Entity key to entity id.
    /// </summary>
    public class ChangeLogEntityKeyIndex
    {
        public static string Name => "EntityKey";
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    /// <summary>
    /// Entity id to its last change.
    /// </summary>
    public class ChangeLogEntityChangeByEntityIdIndex
    {
        public static string Name => "EntityChangeByEntityId";
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount
{
    /// <summary>
    /// Entity id to the count of live entities that refer to it.
    /// </summary>
    public class ChangeLogEntityReferenceCountIndex
    {
        public static string Name => "EntityReferenceCount";
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
    /// <summary>
    /// Entity type and id to the last change.
    /// </summary>
    public class ChangeLogEntityChangeByEntityTypeAndIdIndex
    {
        public static string Name => "EntityChangeByEntityTypeAndId";
    }
}
