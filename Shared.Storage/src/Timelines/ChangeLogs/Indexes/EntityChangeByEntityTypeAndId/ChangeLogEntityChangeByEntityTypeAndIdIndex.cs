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
