namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// The activities one timeline write deleted, and those it created or changed.
    /// </summary>
    public class LocalStoreCommit
    {
        public LocalStoreActivityKey[] Removed { get; }

        public LocalStoreActivity[] Modified { get; }

        public LocalStoreCommit(LocalStoreActivityKey[] removed, LocalStoreActivity[] modified)
        {
            Removed = removed;
            Modified = modified;
        }
    }
}
