using System;
using Autofac;

namespace Shared.Storage.Databases
{
    public interface IDatabaseServiceProvider
    {
        void RegisterServices(ContainerBuilder builder);
    }

    /// <summary>
    /// Names the database type and database a provider registers, e.g. ("SQLite", "Timeline").
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DatabaseServiceProviderAttribute : Attribute
    {
        public string DatabaseType { get; }

        public string DatabaseName { get; }

        public DatabaseServiceProviderAttribute(string databaseType, string databaseName)
        {
            DatabaseType = databaseType;
            DatabaseName = databaseName;
        }
    }
}
