namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// Read back from the Change table with Enum.Parse on the stored text, so renaming a member
    /// breaks reading stored changes.
    /// </summary>
    public enum ChangeType
    {
        Create,

        Update,

        Delete
    }
}
