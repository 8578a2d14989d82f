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
