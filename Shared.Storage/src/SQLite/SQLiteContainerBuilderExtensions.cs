/*
 * Registers the shared SQLite services in an Autofac container and connects SQL schema updaters to
 * the SQLite update and registry-table providers. RegisterSQLiteStorage scans the loaded
 * assemblies for exactly one concrete ISQLiteDatabaseProvider implementation. It registers that
 * implementation together with the SQLite support types as single instances, and it remembers the
 * builder so that repeated calls, such as those from several service providers, register nothing
 * twice. RegisterDatabaseUpdater forwards to the generic SQL updater registration with the SQLite
 * type arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.SQLite.DatabaseInitialization;
using Shared.Storage.SQLite.DatabaseRegistry;
using Shared.Storage.SQLite.DocumentDb;

namespace Shared.Storage.SQLite
{
    public static class SQLiteContainerBuilderExtensions
    {
        /// <summary>
        /// Builders that have already been handled. HashSet.Add returns false for a builder seen
        /// before, so a second call on the same builder does nothing.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterSQLiteStorage(this ContainerBuilder builder)
        {
            if (_registeredBuilders.Add(builder))
            {
                var providerTypes = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic)
                    .SelectMany(a => a.GetTypes())
                    .Where(t => t.IsClass && !t.IsAbstract && t.ImplementsInterface<ISQLiteDatabaseProvider>())
                    .ToArray();

                // Finding no implementation, or more than one, fails at registration time, so the
                // container never holds an ambiguous platform provider.
                if (providerTypes.Length == 0)
                    throw new InvalidOperationException("Platform specific SQLite provider not found");

                if (providerTypes.Length > 1)
                    throw new InvalidOperationException(string.Format(
                        "Multiple platform specific SQLite providers found: {0}",
                        string.Join(", ", providerTypes.Select(t => t.FullName))));

                builder.RegisterType(providerTypes.Single()).As<ISQLiteDatabaseProvider>().SingleInstance();

                // The common SQLite types are registered once per builder, next to the platform
                // provider they depend on.
                builder.RegisterType<SQLiteDatabaseProvider>().SingleInstance();
                builder.RegisterType<SQLiteDatabaseUpdateProviderFactory>().SingleInstance();
                builder.RegisterType<SQLiteDatabaseRegistryTableProvider>().SingleInstance();
                builder.RegisterType<SQLiteDocumentDatabaseProvider>().SingleInstance();
                builder.RegisterType<SQLiteSequence>().SingleInstance();
            }
        }

        public static void RegisterDatabaseUpdater(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString,
            string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
        {
            builder.RegisterSqlDatabaseUpdater<SQLiteDatabaseUpdateProviderFactory, SQLiteDatabaseRegistryTableProvider>(
                getConnectionString, databaseName, updaters);
        }
    }
}
