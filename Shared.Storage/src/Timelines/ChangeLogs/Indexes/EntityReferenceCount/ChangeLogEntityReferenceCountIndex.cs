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
