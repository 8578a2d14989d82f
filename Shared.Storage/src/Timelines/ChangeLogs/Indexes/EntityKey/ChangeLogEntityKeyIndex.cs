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
