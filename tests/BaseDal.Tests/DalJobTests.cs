using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BaseDal.Models;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using Proline.CommonUtils.BaseEntities;
using Xunit;

namespace BaseDal.Tests
{
    public class DocPartition : EntitiesCollectionRef<Doc>
    {
        public DocPartition(string collectionName, BaseMongoDal dal) : base(collectionName, dal)
        {
        }
    }

    [Collection("Mongod")]
    public class DalJobTests : IDisposable
    {
        private readonly TestDal _dal = TestDal.Create("jobs");

        public void Dispose()
        {
            BaseMongoDal.DbAuditLog = null;
            DalTenantGuard.ResetForTests();
            _dal.Dispose();
        }

        [Fact]
        public void GridFSFilesUploadDownloadAndDelete()
        {
            var dir = Directory.CreateTempSubdirectory("basedal-gridfs").FullName;
            var bytes = Enumerable.Range(0, 600_000).Select(x => (byte)(x * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "in.bin"), bytes);

            File.WriteAllBytes(Path.Combine(dir, "out.bin"), new byte[700_000]);

            _dal.UploadFileToDBWithGridFS(Path.Combine(dir, "in.bin"), "report.bin");
            _dal.DownloadFileFromDBWithGridFS(Path.Combine(dir, "out.bin"), "report.bin");
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "out.bin")));

            Assert.True(_dal.TryDeleteFileFromGridFSBucket("report.bin"));
            Assert.False(_dal.TryDeleteFileFromGridFSBucket("report.bin"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AuditRecordsBeforeAfterAndDiff()
        {
            var log = new RecordingAuditLog();
            BaseMongoDal.DbAuditLog = log;
            var audit = new UpdateOptionsEx { AuditInfo = new AuditUserInfo() };
            var docs = new EntitiesCollectionRef<Doc>("Docs", _dal);
            var items = new EntitiesCollection<Item>("Items", _dal);
            items.SaveBulk(new List<Item> { new Item { Name = "a", Qty = 5 } });

            docs.Save(new Doc { Id = "d1", Title = "one" }, audit);
            docs.Save(new Doc { Id = "d1", Title = "two" }, audit);
            items.UpdateField(x => x.Id == 1, x => x.Name, "b", audit);
            items.IncField(x => x.Id == 1, x => x.Qty, 3, audit);
            items.HardDelete(1, audit);
            _dal.SaveConfig("c", 1, audit);
            _dal.SaveConfig("c", 2, audit);

            Assert.Equal(new[] { AuditDbAction.SaveOne, AuditDbAction.SaveOne, AuditDbAction.UpdateField, AuditDbAction.IncField, AuditDbAction.DeleteDocument, AuditDbAction.Save, AuditDbAction.Save },
                log.Records.Select(x => x.Action));
            Assert.Null(log.Records[0].DataBefore);
            Assert.Contains("\"one\"", log.Records[1].DataBefore);
            Assert.Contains("\"two\"", log.Records[1].DataAfter);
            Assert.Contains("Title", log.Records[1].DataDiff);
            Assert.Equal(("Name", "1", "Items"), (log.Records[2].FieldName, log.Records[2].RecordId, log.Records[2].CollectionName));
            Assert.Contains("\"a\"", log.Records[2].DataBefore);
            Assert.Contains("\"b\"", log.Records[2].DataAfter);
            Assert.Contains("8", log.Records[3].DataAfter);
            Assert.Contains("\"b\"", log.Records[4].DataBefore);
            Assert.Contains("2", log.Records[6].DataDiff);
            Assert.All(log.Records, x => Assert.Same(audit.AuditInfo, x.AuditUserInfo));
        }

        [Fact]
        public void PartitionsGetTheirSetupAndMissingOnesReadEmpty()
        {
            var created = new List<string>();
            var partitions = new PartitionedCollection<Doc, DocPartition>("Parts", _dal, c => created.Add(c.CollectionNamespace.CollectionName),
                maxBulkDegreeOfParallelism: 2, cacheMissing: true, persistCreatedOnDate: true);

            Assert.Empty(partitions.AsQueryable("eu"));
            Assert.Empty(partitions.AsQueryable("us"));
            var eu = partitions.Get("eu");
            Assert.Same(eu, partitions.Get("eu"));
            Assert.True(eu.PersistCreatedOnDate);
            Assert.Equal(2, eu.MaxBulkDegreeOfParallelism);
            eu.Save(new Doc { Id = "1", Title = "x" });
            partitions.Get(null).Save(new Doc { Id = "2" });

            Assert.Equal(new[] { "Parts_eu", "Parts_" }, created);
            Assert.Contains("Parts_eu", _dal.GetAllCollectionNames());
            Assert.Single(partitions.AsQueryable("eu"));
            Assert.Single(partitions.AsQueryable(null));
            // Without cacheMissing a partition made elsewhere shows up; with it, a partition seen missing stays empty.
            new DocPartition("Parts_us", _dal).Save(new Doc { Id = "3" });
            Assert.Single(new PartitionedCollection<Doc, DocPartition>("Parts", _dal).AsQueryable("us"));
            Assert.Empty(partitions.AsQueryable("us"));
        }

        [Fact]
        public void MetricsReachTheCallbackAsMinuteTotals()
        {
            var totals = new List<Dictionary<(string Name, string Key, string Metric), long>>();
            _dal.SetMetricsRecordsManager((minute, minuteTotals) => { lock (totals) totals.Add(minuteTotals); });
            var items = new EntitiesCollection<Item>("Items", _dal);
            // Calls made right at a minute's end would be split over two minutes.
            while (DateTime.UtcNow.Second > 55) Thread.Sleep(500);
            items.SaveBulk(new List<Item> { new Item { Name = "a" } });
            items.SaveBulk(new List<Item> { new Item { Name = "b" } });
            items.FindById(1);

            for (var i = 0; i < 70 && totals.Count == 0; i++) Thread.Sleep(1000);
            var minute = Assert.Single(totals);
            Assert.Equal(2, minute[("Items", _dal.DatabaseName + "_SaveBulk", "callsCount")]);
            Assert.Equal(1, minute[("Items", _dal.DatabaseName + "_AsQueryable", "callsCount")]);
        }

        [Fact]
        public void TenantGuardChecksADalOwnedByAnotherTenant()
        {
            var sink = new List<DalGuardReport>();
            DalTenantGuard.Configure(() => "tenantA", new ListSink(sink));
            using var owned = new TestDal(TestDal.NewConfig("guard"), "tenantB");
            Assert.Equal("tenantB", owned.OwnerTenant);

            DalTenantGuard.Mode = GuardMode.Throw;
            var ex = Assert.Throws<DalTenantMismatchException>(() => owned.GetConfigCached<int>("x"));
            Assert.Equal(("tenantB", "tenantA", nameof(TestDal)), (ex.OwnerTenant, ex.AmbientTenant, ex.DalType));

            DalTenantGuard.Mode = GuardMode.CountAndLog;
            owned.SaveConfig("x", 1);
            Assert.Equal(1, owned.GetConfig<int>("x"));
            Assert.True(DalTenantGuard.TenantMismatchCount > 1);
            Assert.Contains(sink, x => x.Kind == DalGuardKind.TenantMismatch && x.Site == "_database");
        }

        private class ListSink : IDalGuardSink
        {
            private readonly List<DalGuardReport> _reports;

            public ListSink(List<DalGuardReport> reports)
            {
                _reports = reports;
            }

            public void Report(DalGuardReport report)
            {
                _reports.Add(report);
            }
        }

        [Fact]
        public void RawAccessAndServerInfo()
        {
            var connectionString = "mongodb://localhost:27017";
            _dal.GetCollection("Raw").InsertMany(Enumerable.Range(1, 5).Select(x => new BsonDocument { { "_id", x }, { "Group", x % 2 } }));

            Assert.Contains(_dal.DatabaseName, BaseMongoDal.RawGetDbNames(connectionString));
            Assert.Contains("Raw", BaseMongoDal.RawGetAllCollectionNames(connectionString, _dal.DatabaseName));
            var rows = BaseMongoDal.ExecuteRawQuery(connectionString, _dal.DatabaseName, "Raw", "{ Group: 1 }", "{ _id: -1 }", skip: 1, limit: 1);
            Assert.Equal(new[] { "{ \"_id\" : 3, \"Group\" : 1 }" }, rows);
            Assert.Equal(5, BaseMongoDal.ExecuteRawQuery(connectionString, _dal.DatabaseName, "Raw", null, null, outputMode: JsonOutputMode.RelaxedExtendedJson).Count);

            Assert.Equal(new[] { "localhost" }, _dal.GetHosts());
            Assert.Equal("localhost:27017", _dal.GetHostForCommandLineParam());
            var settings = new MongoConfig { Servers = new List<MongoHost> { new MongoHost { Host = "a" }, new MongoHost { Host = "b", Port = 1 } }, ReplicaSetName = "rs" }.ToMongoClientSettings();
            Assert.Equal("rs/a:27017,b:1", BaseMongoDal.GetHostForCommandLineParam(settings));
            Assert.Equal($"{{\"Hosts\":[\"localhost:27017\"],\"ReplicaSetName\":null,\"DbName\":\"{_dal.DatabaseName}\"}}", _dal.GetServerSettings());
            Assert.Contains("localhost:27017", _dal.GetClientSettingsString());

            BaseMongoDal.DropDatabase(_dal.DatabaseName);
            Assert.DoesNotContain(_dal.DatabaseName, BaseMongoDal.RawGetDbNames(connectionString));
        }
    }
}
