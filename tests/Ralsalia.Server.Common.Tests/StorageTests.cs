using System;
using System.IO;
using System.Linq;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Engine;
using NHibernate.Tool.hbm2ddl;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.MessageQueue;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// The storage jobs through the mappings the server ships, on a SQLite file in place of SQL Server.
    /// </summary>
    public class StorageTests : IDisposable
    {
        private class SqliteFactoryProvider : ISessionFactoryProvider
        {
            public ISessionFactory Factory;

            public ISessionFactory GetSessionFactory()
            {
                return Factory;
            }
        }

        /// <summary>
        /// SQLite runs several queries in one command, as the storage's multi-criteria send them.
        /// </summary>
        public class MultiQuerySqliteDriver : MonoSqliteDriver
        {
            public override bool SupportsMultipleQueries => true;

            public override IResultSetsCommand GetResultSetsCommand(ISessionImplementor session)
            {
                return new BasicResultSetsCommand(session);
            }
        }

        private readonly string file = Path.GetTempFileName();
        private readonly DatabaseOnlyEnvironment environment;

        public StorageTests()
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<SQLiteDialect>();
                db.Driver<MultiQuerySqliteDriver>();
                db.ConnectionString = "Data Source=" + file;
            });
            configuration.AddAssembly(typeof(ServerStorage).Assembly);
            var provider = new SqliteFactoryProvider { Factory = configuration.BuildSessionFactory() };
            using (ISession session = provider.Factory.OpenSession())
            {
                new SchemaExport(configuration).Execute(false, true, false, session.Connection, null);
            }
            var storage = new ServerStorage(new BasicEventLogger(EventSource.Server, "test"), provider, new ServerStorage.DeadlockRetryChecker());
            environment = new DatabaseOnlyEnvironment(storage);
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void ASettingIsSavedOnceAndThenUpdatedInPlace()
        {
            var operations = environment.CommonStorageOperations;
            environment.Storage.RunUpdate(s => operations.SetConfigParam(s, "rootLogLevel", "DEBUG"));
            environment.Storage.RunUpdate(s => operations.SetConfigParam(s, "rootLogLevel", "INFO"));

            var settings = environment.Storage.RunQuery(s => operations.GetServerConfigList(s));

            Assert.Equal("rootLogLevel=INFO", string.Join(",", settings.Select(c => c.Name + "=" + c.Value)));
            Assert.Throws<InvalidKeyException>(() => environment.Storage.RunQuery(s => operations.GetServerConfigParam(s, "missing")));
        }

        [Fact]
        public void QueuedMessagesReachOnlyTheirServerAndLeaveOnDelete()
        {
            var enqueuer = new MessageEnqueuer(environment);
            enqueuer.EnqueueMessages(new[]
            {
                new Message { MessageType = MessageType.SetLogLevel, Destination = 2, SerializedData = "DEBUG" },
                new Message { MessageType = MessageType.SetLogLevel, Destination = 3, SerializedData = "INFO" }
            });
            var dequeuer = new MessageDequeuer(environment, 3);

            Message message = dequeuer.Peek();
            dequeuer.DeleteMessage(message.ID);

            Assert.Equal("INFO", message.SerializedData);
            Assert.Equal(MessageType.SetLogLevel, message.MessageType);
            Assert.Null(dequeuer.Peek());
        }

        [Fact]
        public void AnEventReportedTwiceIsCountedOnOneRow()
        {
            EventId first = environment.EventLogger.ReportEvent(EventSeverity.Warning, ServerEventMajorCode.INCOMPATIBLE_SERVER_VERSION,
                ServerEventMinorCode.INCOMPATIBLE_SERVER_VER_DETAILS, "1", "2");
            EventId second = environment.EventLogger.ReportEvent(EventSeverity.Warning, ServerEventMajorCode.INCOMPATIBLE_SERVER_VERSION,
                ServerEventMinorCode.INCOMPATIBLE_SERVER_VER_DETAILS, "1", "2");

            Event stored = environment.Storage.RunQuery(s => s.CreateCriteria(typeof(Event)).List<Event>()).Single();
            Assert.NotNull(first);
            Assert.Equal(first, second);
            Assert.Equal(2, stored.Counter);
            Assert.Equal(DateTimeKind.Utc, stored.LastTime.Kind);
        }

        [Fact]
        public void AWorkTaskGoesToOneDispatcherWithItsCvds()
        {
            var operations = environment.CommonStorageOperations;
            long cvdId = environment.Storage.RunUpdate(s => (long)s.Save(new Pvd { Name = "cvd" }));
            long taskId = environment.Storage.RunUpdate(s => operations.EnqueueWorkTask(s,
                new WorkQueueEntity { Type = WorkTasks.RemoveCvdTask, Dispatcher = TaskDispatcherType.ServerTask, DueDate = DateTime.UtcNow },
                new[] { new PvdId(cvdId) }));

            WorkQueueEntity managementTask = environment.Storage.RunUpdate(s => operations.GetWorkTask(s, TaskDispatcherType.ManagementTask, 1));
            WorkQueueEntity serverTask = environment.Storage.RunUpdate(s => operations.GetWorkTask(s, TaskDispatcherType.ServerTask, 1));
            WorkQueueEntity again = environment.Storage.RunUpdate(s => operations.GetWorkTask(s, TaskDispatcherType.ServerTask, 1));

            Assert.Null(managementTask);
            Assert.Equal(taskId, serverTask.ID);
            Assert.Null(again);
            Assert.Equal(new[] { cvdId }, environment.Storage.RunQuery(s => s.Get<WorkQueueEntity>(taskId).Pvds.Select(p => p.PvdId.Id).ToArray()));
        }

        [Fact]
        public void AnUploadsPartsAddUpOnOneTransactionUntilItEnds()
        {
            var operations = environment.CommonStorageOperations;
            long cvdId = environment.Storage.RunUpdate(s => (long)s.Save(new Pvd { Name = "cvd" }));
            DateTime start = DateTime.UtcNow;
            Func<ServerError, long, SubTransaction> part = (status, sent) => new SubTransaction
            {
                PvdId = new PvdId(cvdId), PvdName = "cvd", TransactionType = TransactionType.SteadyState, StartTime = start,
                MajorVersion = 1, MinorVersion = 2, Status = status, TotalDataSize = 1000, ActualTransferSize = sent, EndTime = start
            };

            var first = environment.Storage.RunUpdate(s => operations.AddSubTransaction(s, part(ServerError.InProgress, 100), true, true, null));
            var second = environment.Storage.RunUpdate(s => operations.AddSubTransaction(s, part(ServerError.Success, 200), true, true, null));
            var third = environment.Storage.RunUpdate(s => operations.AddSubTransaction(s, part(ServerError.InProgress, 50), true, true, null));

            Assert.Equal(first.DataTransaction.ID, second.DataTransaction.ID);
            Assert.NotEqual(second.DataTransaction.ID, third.DataTransaction.ID);
            DataTransaction ended = environment.Storage.RunQuery(s => s.Get<DataTransaction>(second.DataTransaction.ID));
            Assert.Equal(300, ended.ActualTransferSize);
            Assert.True(ended.Status.IsSuccess);
        }
    }
}
