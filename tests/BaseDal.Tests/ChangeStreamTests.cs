/*
 * Opens change streams on a live server, makes writes, and checks the events the library's
 * callbacks deliver. Each callback adds a tuple to _events, and Next takes one tuple with a
 * ten-second limit, so a missing event fails the test instead of hanging it. Each stream's open
 * callback sets _opened, and WaitOpened waits for it before any write; a write made earlier could
 * be missed by the stream. WaitOpened then resets _opened so the next stream's open can be awaited
 * the same way. The last test drives ChangeStreamWorker with a fake cursor to trace reconnects and
 * resume tokens without a server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using MongoDB.Driver.Core.Connections;
using MongoDB.Driver.Core.Servers;
using Proline.CommonUtils.BaseEntities;
using Xunit;

namespace BaseDal.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel with each other, so these streams
    /// do not see writes made by other test classes in the collection.
    /// </summary>
    [Collection("Mongod")]
    public class ChangeStreamTests : IDisposable
    {
        private readonly TestDal _dal = TestDal.Create("streams");
        /// <summary>
        /// Name holds whatever each test puts there: the event key, "map|mapKey", a "typed" marker,
        /// or the collection name.
        /// </summary>
        private readonly BlockingCollection<(ChangeStreamOperationType Op, string Name, Dictionary<string, string> Updated, object Entity, AuditUserInfo Audit)> _events =
            new BlockingCollection<(ChangeStreamOperationType, string, Dictionary<string, string>, object, AuditUserInfo)>();
        private readonly ManualResetEventSlim _opened = new ManualResetEventSlim();

        public void Dispose()
        {
            _dal.Dispose();
        }

        private void WaitOpened()
        {
            Assert.True(_opened.Wait(TimeSpan.FromSeconds(10)));
            _opened.Reset();
        }

        private (ChangeStreamOperationType Op, string Name, Dictionary<string, string> Updated, object Entity, AuditUserInfo Audit) Next()
        {
            Assert.True(_events.TryTake(out var next, TimeSpan.FromSeconds(10)));
            return next;
        }

        [Fact]
        public void ConfigAndConfigMapStreamsDeliverEachWrite()
        {
            _dal.StartConfigChangeStream((op, key, updated, entity, audit, p) => _events.Add((op, key, updated, entity, audit)), null, _ => _opened.Set());
            WaitOpened();
            _dal.SaveConfig("a", 1);
            _dal.SaveConfig("a", 2);
            _dal.RemoveConfigValue<int>("a", null);

            var insert = Next();
            // For config streams the key arrives as the _id filter rendered as JSON text, not as
            // the bare key "a".
            Assert.Equal((ChangeStreamOperationType.Insert, "{ \"_id\" : \"a\" }"), (insert.Op, insert.Name));
            Assert.Equal(1, ((BsonDocument)insert.Entity)["Val"]);
            var update = Next();
            Assert.Equal(ChangeStreamOperationType.Update, update.Op);
            // Updated maps each changed field to its new value as text, so the saved 2 arrives as
            // "2".
            Assert.Equal("2", update.Updated["Val"]);
            Assert.Equal(ChangeStreamOperationType.Delete, Next().Op);

            // _opened was reset by the previous WaitOpened, so the next wait is for this second
            // stream only.
            _dal.StartConfigMapChangeStream((op, key, map, mapKey, updated, entity) => _events.Add((op, map + "|" + mapKey, updated, entity, null)), null, _ => _opened.Set());
            WaitOpened();
            _dal.SaveConfigMapValue("limits", "max.size", 5);
            // The map and key are joined as "limits|max.size", and the dotted key stays whole.
            Assert.Equal("limits|max.size", Next().Name);
        }

        [Fact]
        public void CollectionStreamsCarryAuditUserAndFilterByType()
        {
            var items = new EntitiesCollection<Item>("Items", _dal);
            // FullDocument = true makes update events carry the whole entity. That is why the
            // update's Entity can be read as an Item named "b".
            items.StartChangeStream((op, key, updated, entity, audit, p) => _events.Add((op, key, updated, entity, audit)),
                new MongoChangeStreamParams { FullDocument = true }, _ => _opened.Set());
            WaitOpened();
            var special = new List<Item> { new SpecialItem { Name = "s" } };
            var typed = new EntitiesCollection<Item>("Items", _dal);
            // This second stream watches the same Items collection with a SpecialItem type filter,
            // and tags its events "typed".
            typed.StartChangeStream((op, key, updated, entity, audit, p) => _events.Add((op, "typed", updated, entity, audit)),
                new MongoChangeStreamParams { TypeFilter = nameof(SpecialItem) }, _ => _opened.Set());
            WaitOpened();

            // The plain Item is saved first and gets Id 1, which the update and the HardDelete
            // below rely on.
            items.SaveBulk(new List<Item> { new Item { Name = "a" } });
            Assert.Equal("a", ((Item)Next().Entity).Name);
            items.UpdateField(x => x.Id == 1, x => x.Name, "b", new UpdateOptionsEx { AuditInfo = new AuditUserInfo() });
            var update = Next();
            Assert.Equal((ChangeStreamOperationType.Update, "b"), (update.Op, ((Item)update.Entity).Name));
            Assert.NotNull(update.Audit);
            Assert.Contains("Name", update.Updated.Keys);
            items.SaveBulk(special);
            // The SpecialItem insert produces two events, one from each stream, in either order.
            // The assertion requires exactly one typed event whose entity is the subtype.
            var both = new[] { Next(), Next() };
            Assert.Single(both, x => x.Name == "typed" && x.Entity is SpecialItem);
            items.HardDelete(1);
            Assert.Equal(ChangeStreamOperationType.Delete, Next().Op);
            // No event arrives within 1.5 seconds, so the typed stream sent nothing for the plain
            // Item's insert, update or delete.
            Assert.False(_events.TryTake(out _, TimeSpan.FromSeconds(1.5)));
        }

        [Fact]
        public void MultiCollectionStreamSeesOnlyNamedCollectionsUntilDisposed()
        {
            // The watcher is a separate DAL on the same database, so disposing it leaves _dal
            // usable for the writes that follow.
            var config = TestDal.NewConfig("streams");
            config.DbName = _dal.DatabaseName;
            var watcher = new TestDal(config);
            // The list names Orders twice, once padded with spaces, plus an empty name. The test
            // expects exactly one event per Orders insert and no failure from these entries.
            watcher.StartChangeStream(new List<string> { "Orders", " Orders ", "" }, (coll, op, key, updated, entity, audit, p) => _events.Add((op, coll, updated, entity, audit)),
                null, _ => _opened.Set());
            WaitOpened();
            // The insert into Other comes first, yet Next returns the Orders insert, so Other
            // produced no event.
            _dal.GetCollection("Other").InsertOne(new BsonDocument("_id", 1));
            _dal.GetCollection("Orders").InsertOne(new BsonDocument("_id", 2));
            var insert = Next();
            Assert.Equal(("Orders", 2), (insert.Name, ((BsonDocument)insert.Entity)["_id"].AsInt32));

            watcher.Dispose();
            // Gives the disposed watcher's stream time to stop before the next insert.
            Thread.Sleep(1500);
            _dal.GetCollection("Orders").InsertOne(new BsonDocument("_id", 3));
            Assert.False(_events.TryTake(out _, TimeSpan.FromSeconds(2)));
        }

        /// <summary>
        /// Each MoveNext dequeues one batch function and calls it, so a batch can throw from
        /// MoveNext the way a failing server would. An empty queue returns false. GetResumeToken
        /// returns null, so any token the worker reuses must come from the _id of a change it
        /// handled.
        /// </summary>
        private class FakeCursor : IChangeStreamCursor<ChangeStreamDocument<BsonDocument>>
        {
            private readonly Queue<Func<IEnumerable<ChangeStreamDocument<BsonDocument>>>> _batches;

            public FakeCursor(params Func<IEnumerable<ChangeStreamDocument<BsonDocument>>>[] batches)
            {
                _batches = new Queue<Func<IEnumerable<ChangeStreamDocument<BsonDocument>>>>(batches);
            }

            public IEnumerable<ChangeStreamDocument<BsonDocument>> Current { get; private set; }

            public bool MoveNext(CancellationToken cancellationToken = default)
            {
                if (_batches.Count == 0) return false;
                Current = _batches.Dequeue()();
                return true;
            }

            public System.Threading.Tasks.Task<bool> MoveNextAsync(CancellationToken cancellationToken = default)
            {
                return System.Threading.Tasks.Task.FromResult(MoveNext(cancellationToken));
            }

            public BsonDocument GetResumeToken()
            {
                return null;
            }

            public void Dispose()
            {
            }
        }

        [Fact]
        public void WorkerKeepsItsTokenWhileUnreachableAndDropsOneTheServerRejects()
        {
            var token = new BsonDocument("_data", "01");
            var change = new ChangeStreamDocument<BsonDocument>(new BsonDocument { { "_id", token }, { "operationType", "insert" } }, BsonDocumentSerializer.Instance);
            var opens = new List<BsonDocument>();
            var handled = new List<ChangeStreamDocument<BsonDocument>>();
            var openedWith = new List<bool>();
            // Used only to build the MongoCommandException below.
            var connection = new ConnectionId(new ServerId(new ClusterId(), new DnsEndPoint("localhost", 27017)));
            using var cts = new CancellationTokenSource();
            // Trace of the four opens. The first open has no token; its cursor yields one change,
            // which is handled, then throws. The second open passes the change's _id and hits a
            // timeout, and the third still passes that token. The third open's cursor throws a
            // command error with code 286, after which the fourth open passes null. The fourth
            // open cancels the token and returns an empty cursor.
            var worker = new ChangeStreamWorker<BsonDocument>("fake", (startAfter, ct) =>
            {
                opens.Add(startAfter);
                switch (opens.Count)
                {
                    case 1: return new FakeCursor(() => new[] { change }, () => throw new MongoException("lost"));
                    case 2: throw new TimeoutException("server unreachable");
                    case 3: return new FakeCursor(() => throw new MongoCommandException(connection, "token rejected", new BsonDocument(), new BsonDocument("code", 286)));
                    default:
                        cts.Cancel();
                        return new FakeCursor();
                }
            }, handled.Add, openedWith.Add, cts.Token) { RetryDelay = TimeSpan.FromMilliseconds(10), Log = _ => { } };

            // Run blocks on this thread and returns only after the fourth open has cancelled cts.
            worker.Run();

            Assert.Equal(new[] { null, token, token, null }, opens);
            Assert.Equal(new[] { change }, handled);
            // Across all four opens, the opened callback ran only once, with false.
            Assert.Equal(new[] { false }, openedWith);
        }
    }
}
