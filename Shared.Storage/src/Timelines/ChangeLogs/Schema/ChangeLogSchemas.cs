using System;
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    /// <summary>
    /// The schemas this program knows, one per name.
    /// </summary>
    public static class ChangeLogSchemas
    {
        public static ChangeLogSchema Tag { get; } = Create("CyveTor/Tags");

        public static ChangeLogSchema Applications { get; } = Create("CyveTor/Applications");

        public static ChangeLogSchema Documents { get; } = Create("CyveTor/Documents");

        public static ChangeLogSchema ComputerUsage { get; } = Create("CyveTor/ComputerUsage");

        /// <summary>
        /// Static initializers run in textual order, so All must stay below the four schemas or it
        /// would hold nulls.
        /// </summary>
        public static IEnumerable<ChangeLogSchema> All { get; } = new[] { Tag, Applications, Documents, ComputerUsage };

        private static ChangeLogSchema Create(string name)
        {
            // Every schema here is a root type at version 1.0.0.0.
            return new ChangeLogSchema(new ChangeLogSchemaType(null, name, new Version(1, 0, 0, 0)));
        }
    }
}
