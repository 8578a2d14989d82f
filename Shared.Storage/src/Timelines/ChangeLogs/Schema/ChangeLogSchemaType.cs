using System;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchemaType
    {
        /// <summary>
        /// Null for a schema type that has no base, as for all those in ChangeLogSchemas.
        /// </summary>
        public ChangeLogSchemaType BaseType { get; }

        public string Name { get; }

        public Version Version { get; }

        public ChangeLogSchemaType(ChangeLogSchemaType baseType, string name, Version version)
        {
            BaseType = baseType;
            Name = name;
            Version = version;
        }
    }
}
