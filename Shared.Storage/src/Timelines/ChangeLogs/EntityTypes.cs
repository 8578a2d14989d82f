namespace Shared.Storage.Timelines.ChangeLogs
{
    public static class EntityTypes
    {
        /// <summary>
        /// Plain strings, so changing a value no longer matches entity types already stored.
        /// </summary>
        public const string Activity = "Activity";

        public const string Group = "Group";
    }
}
