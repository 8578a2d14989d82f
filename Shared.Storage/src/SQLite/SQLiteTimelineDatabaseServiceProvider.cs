/*
 * Registers in Autofac everything a SQLite timeline database needs. This covers the shared SQLite
 * storage, a document database on the timeline connection string, caches, the timeline service and
 * lock, and the index, timeline and timeline-document databases. Every component registered
 * directly here is a single instance, and the connection string used throughout comes from the
 * timeline database provider. A schema updater for the "Timeline" database is registered last.
 */
using System;
using System.Reactive.Subjects;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Timelines;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.SQLite
{
    [DatabaseServiceProvider("SQLite", "Timeline")]
    public class SQLiteTimelineDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();

            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<SQLiteTimelineDatabaseProvider>().ConnectionString);
            // Registered both as the interface and as itself, so resolving either one returns the
            // same instance.
            builder.RegisterType<SQLiteTimelineDatabaseProvider>().As<ISqlTimelineDatabaseProvider>().AsSelf().SingleInstance();
            builder.RegisterType<ChangeLogCache>().SingleInstance();
            builder.RegisterType<TimestampedDocumentWithAgeCache<Timeline>>().SingleInstance();
            // A single Subject serves as both the observable and the observer, so each
            // TimelineSavedEvent pushed into it reaches subscribers through the same instance.
            builder.RegisterType<Subject<TimelineSavedEvent>>().As<IObservable<TimelineSavedEvent>>().As<IObserver<TimelineSavedEvent>>().SingleInstance();
            builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
            builder.RegisterType<TimelineLockService>().SingleInstance();
            builder.RegisterType<TimelineCache>().As<ITimelineCache>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
            builder.Register(c => new TimelineIndexService(c.Resolve<SQLiteDatabaseProvider>(), c.Resolve<ISqlTimelineDatabaseProvider>().ConnectionString))
                .As<ITimelineIndexService>().SingleInstance();

            // SqlTimelineDatabase and TimelineDocumentDatabase each receive their own
            // SqlDocumentDatabase from CreateSqlDocumentDatabase, while sharing the singleton
            // provider and sequence.
            builder.Register(c => new SqlTimelineDatabase(
                    c.Resolve<Oblatix.ManicTime.Shared.IGlobalAppSettingsSnapshot>(),
                    c.Resolve<SQLiteDatabaseProvider>(), c.Resolve<ISqlTimelineDatabaseProvider>(),
                    CreateSqlDocumentDatabase(c), c.Resolve<ChangeLogCache>(),
                    c.Resolve<SQLiteSequence>(), c.Resolve<TimestampedDocumentWithAgeCache<Timeline>>()))
                .As<ITimelineDatabase>().SingleInstance();

            builder.Register(c => new TimelineDocumentDatabase(c.Resolve<SQLiteDatabaseProvider>(), CreateSqlDocumentDatabase(c),
                    c.Resolve<ISqlTimelineDatabaseProvider>().ConnectionString))
                .SingleInstance();

            // The updater is tied to the timeline connection string under the database name
            // "Timeline".
            builder.RegisterDatabaseUpdater(c => c.Resolve<SQLiteTimelineDatabaseProvider>().ConnectionString, "Timeline",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), null, null, null));
        }

        private static SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
        {
            return new SqlDocumentDatabase(
                c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>());
        }
    }
}
