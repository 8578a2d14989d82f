namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchema
    {
        public ChangeLogSchemaType Type { get; }

        public ChangeLogSchema(ChangeLogSchemaType type)
        {
            Type = type;
        }
    }
}
