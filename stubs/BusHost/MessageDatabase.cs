// Stand-in for the message bus host's message database as the channels' queries see it: the
// header row of each stored message (DAO.Message) kept in an SQLite file through NHibernate
// (Mono's own Mono.Data.Sqlite), written by the host's message store and read by a channel's
// MessageDataAdapter.OpenQuery in its own application domain.
using System;
using System.Collections.Generic;
using Allabex.RemoteMessaging.Data;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Tool.hbm2ddl;

namespace Allabex.RemoteMessaging.Host
{
    public class MonoSqliteDriver : ReflectionBasedDriver
    {
        public MonoSqliteDriver() : base("Mono.Data.Sqlite", "Mono.Data.Sqlite", "Mono.Data.Sqlite.SqliteConnection", "Mono.Data.Sqlite.SqliteCommand") { }
        public override bool UseNamedPrefixInSql => true;
        public override bool UseNamedPrefixInParameter => true;
        public override string NamedPrefix => "@";
        public override bool SupportsMultipleOpenReaders => false;
    }

    class MessageRowMap : ClassMapping<DAO.Message>
    {
        public MessageRowMap()
        {
            Table("Message");
            Id(m => m.LINK, id => id.Generator(Generators.Assigned));
            Property(m => m.Channel);
            Property(m => m.Direction);
            Property(m => m.Name);
            Property(m => m.Subject);
            Property(m => m.Status);
        }
    }

    /// <summary>The message header table of one database file.</summary>
    public class MessageDatabase
    {
        static readonly Dictionary<string, ISessionFactory> factories = new Dictionary<string, ISessionFactory>();
        readonly ISessionFactory factory;

        /// <summary>Opens the database file; create makes its table anew.</summary>
        public MessageDatabase(string path, bool create = false)
        {
            lock (factories)
            {
                if (!factories.TryGetValue(path, out factory))
                {
                    var configuration = new Configuration().DataBaseIntegration(db =>
                    {
                        db.Driver<MonoSqliteDriver>();
                        db.Dialect<SQLiteDialect>();
                        db.ConnectionString = $"Data Source={path};Version=3;Pooling=False";
                    });
                    var mapper = new ModelMapper();
                    mapper.AddMapping<MessageRowMap>();
                    configuration.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
                    if (create) new SchemaExport(configuration).Create(false, true);
                    factories[path] = factory = configuration.BuildSessionFactory();
                }
            }
        }

        /// <summary>Writes the header row of a stored message.</summary>
        public void Save(Message msg)
        {
            lock (factory)
                using (var session = factory.OpenSession())
                using (var transaction = session.BeginTransaction())
                {
                    session.Merge(new DAO.Message { LINK = msg.LINK, Channel = msg.Channel, Direction = msg.Direction, Name = msg.Name, Subject = msg.Subject, Status = msg.Status?.Value });
                    transaction.Commit();
                }
        }

        public IDataQuery OpenQuery() => new DataQuery(factory.OpenSession());

        class DataQuery : IDataQuery
        {
            readonly ISession session;

            public DataQuery(ISession session) { this.session = session; }

            public IQueryOver<T, T> Open<T>() where T : class => session.QueryOver<T>();

            public void Dispose() => session.Dispose();
        }
    }
}
