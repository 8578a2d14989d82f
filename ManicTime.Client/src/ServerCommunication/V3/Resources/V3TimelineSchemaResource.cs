/*
 * Wire form of a timeline schema type, including its chain of base schemas. Create walks the chain
 * recursively and ends at a null base. CreateSchemaType rebuilds the chain the same way.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3TimelineSchemaResource
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public V3TimelineSchemaResource BaseSchema { get; set; }

        public static V3TimelineSchemaResource Create(ChangeLogSchemaType schemaType)
        {
            if (schemaType != null)
            {
                return new V3TimelineSchemaResource
                {
                    Name = schemaType.Name,
                    Version = schemaType.Version.ToString(),
                    BaseSchema = Create(schemaType.BaseType),
                };
            }

            return null;
        }

        /// <summary>
        /// Rebuilds base schemas first; Version.Parse accepts text such as "1.0" as written by
        /// Version.ToString, and throws on null or malformed text.
        /// </summary>
        public ChangeLogSchemaType CreateSchemaType()
        {
            return new ChangeLogSchemaType(
                BaseSchema?.CreateSchemaType(),
                Name,
                System.Version.Parse(Version));
        }
    }
}
