/*
 * Exercises EntitiesCollection and EntitiesCollectionRef against a live server: int Id allocation,
 * string-Id upserts, LINQ queries, the lookup caches, field updates with UpdatedOn and audit
 * stamps, and deletes. Each test builds a fresh TestDal and disposes it afterwards, so one test's
 * Ids and caches do not carry into another. Several tests rely on the order of their own saves,
 * because int Ids are allocated from 1 in list order. WaitFor polls for results that may appear
 * later than the call that starts them, such as index creation and the create-collection callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace BaseDal.Tests
{
    [Collection("Mongod")]
    public class CollectionTests : IDisposable
    {
        private readonly TestDal _dal = TestDal.Create("collections");

        public void Dispose()
        {
            _dal.Dispose();
        }

        /// <summary>
        /// Builds plain Items with Kind "plain", Qty 1 and an empty Tags list. Later filters on
        /// Kind and arithmetic on Qty depend on these values.
        /// </summary>
        private static List<Item> NewItems(params string[] names)
        {
            return names.Select(x => new Item { Name = x, Kind = "plain", Qty = 1, Tags = new List<string>() }).ToList();
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about five seconds. If the value is still not done, it
        /// returns the last one anyway, so the caller's assertion reports the failure.
        /// </summary>
        private static T WaitFor<T>(Func<T> read, Func<T, bool> done)
        {
            var value = read();
            for (var i = 0; i < 50 && !done(value); i++)
            {
                Thread.Sleep(100);
                value = read();
            }
            return value;
        }

        [Fact]
        public async Task IntIdSaveBulkAllocatesIdsInBothModes()
        {
            var items = new EntitiesCollection<Item>("Items", _dal,
                indexColumns: new List<Expression<Func<Item, object>>> { x => x.Name },
                ttlColumn: x => x.CreatedOn, ttl: TimeSpan.FromHours(1));
            var first = NewItems("a", "b");
            first.Add(new Item { Id = 100, Name = "given" });
            items.SaveBulk(first);
            // The new items get 1 and 2, and the given 100 is kept as it is.
            Assert.Equal(new[] { 1, 2, 100 }, first.Select(x => x.Id));

            items.IdGeneratorSafeMode = false;
            var second = NewItems("c", "d");
            Assert.Equal(2, await items.SaveBulkAsync(second));
            // The other generator mode continues at 3 and 4 rather than after 100, so allocation
            // does not follow the largest stored Id.
            Assert.Equal(new[] { 3, 4 }, second.Select(x => x.Id));

            Assert.Equal("given", items.FindById(100).Name);
            Assert.Equal("d", (await items.FindByIdAsync(4)).Name);
            // An Id that was never saved gives null, not an exception.
            Assert.Null(items.FindById(5));
            Assert.NotEqual(default, items.FindById(1).CreatedOn);

            // Three indexes: _id, Name, and the TTL index on CreatedOn, where one hour is 3600
            // seconds.
            var indexes = WaitFor(() => items.GetCollection().Indexes.List().ToList(), x => x.Count == 3);
            Assert.Contains(indexes, x => x["key"] == new BsonDocument("Name", 1));
            Assert.Contains(indexes, x => x["key"] == new BsonDocument("CreatedOn", 1) && x["expireAfterSeconds"].ToInt32() == 3600);
        }

        [Fact]
        public async Task StringIdSavesUpsertAndKeepStoredCreatedOn()
        {
            var docs = new EntitiesCollectionRef<Doc>("Docs", _dal, persistCreatedOnDate: true);
            var doc = new Doc { Id = "d1", Title = "first" };
            docs.Save(doc);
            var created = docs.FindById("d1").CreatedOn;
            Assert.Equal(1, doc.BeforeSaveCalls);

            // This save passes a CreatedOn five days ahead. The assertion at the end shows the
            // stored date from the first save is kept instead.
            docs.Save(new Doc { Id = "d1", Title = "second", CreatedOn = DateTime.UtcNow.AddDays(5) });
            docs.SaveBulk(new List<Doc> { new Doc { Id = "d2", Title = "bulk" }, new Doc { Id = "d1", Title = "third" } });
            // The 2 counts both the new d3 and the replaced d2, so upserts count whether they
            // insert or update.
            Assert.Equal(2, await docs.SaveBulkAsync(new List<Doc> { new Doc { Id = "d3" }, new Doc { Id = "d2", Title = "async" } }));

            // Saves under repeated Ids replaced their documents instead of adding new ones, so
            // only d1, d2 and d3 remain.
            Assert.Equal(3, docs.Count(x => true));
            Assert.Equal("third", docs.FindById("d1").Title);
            Assert.Equal("async", (await docs.FindByIdAsync("d2")).Title);
            Assert.Equal(created, docs.FindById("d1").CreatedOn);
        }

        [Fact]
        public void QueriesAndCaches()
        {
            var items = new EntitiesCollection<Item>("Items", _dal);
            var list = NewItems("apple", "pear");
            // The name and kind deliberately cross ("plain" and "apple"), so a cache keyed only by
            // the searched text would return the wrong item.
            list.Add(new SpecialItem { Name = "plain", Kind = "apple", Extra = "x" });
            items.SaveBulk(list);

            // The SpecialItem has Kind "apple", so only the two plain items match.
            Assert.Equal(new[] { "apple", "pear" }, items.AsQueryable().Where(x => x.Kind == "plain").OrderBy(x => x.Name).Select(x => x.Name).ToList());
            Assert.Equal("x", items.AsQueryable<SpecialItem>().Single().Extra);
            Assert.Equal(2, items.Count(x => x.Kind == "plain"));

            // A cached lookup of one field is not served another field's result for the same text.
            Assert.Equal("apple", items.GetCachedByField(x => x.Name, "apple").Single().Name);
            Assert.Equal("plain", items.GetCachedByField(x => x.Kind, "apple").Single().Name);
            // The regex matches "pear" and "plain", but the same text used as an exact value
            // matches nothing.
            Assert.Equal(2, items.GetCachedByFieldRegex(x => x.Name, "^p").Count);
            Assert.Empty(items.GetCachedByField(x => x.Name, "^p"));

            Assert.Equal("apple", items.GetCachedById(1).Name);
            items.UpdateField(x => x.Id == 1, x => x.Name, "green apple");
            items.UpdateField(x => x.Id == 2, x => x.Name, "green pear");
            // Both items were renamed on the server, but the cached entries still return the old
            // names.
            Assert.Equal("apple", items.GetCachedById(1).Name);
            Assert.Single(items.GetCachedByField(x => x.Name, "apple"));
            // A timeout of 0 reads the new name from the server.
            Assert.Equal("green apple", items.GetCachedById(1, cacheTimeoutSeconds: 0).Name);
            items.ClearCache(1);
            // Clearing Id 1 leaves the cache for the field lookup untouched.
            Assert.Single(items.GetCachedByField(x => x.Name, "apple"));
            items.ClearCache();
            // After a full clear the lookup goes to the server, where no item is named "apple" any
            // more.
            Assert.Empty(items.GetCachedByField(x => x.Name, "apple"));
            Assert.Null(items.GetCachedById(99));
        }

        [Fact]
        public void UpdatesStampUpdatedOnAndAuditUser()
        {
            var items = new EntitiesCollection<Item>("Items", _dal);
            var list = NewItems("a", "b");
            list.Add(new SpecialItem { Name = "s", Kind = "special", Tags = new List<string>() });
            items.SaveBulk(list);
            var before = items.FindById(1).UpdatedOn;
            // The pause makes the UpdatedOn written by the next update later than the one read
            // above.
            Thread.Sleep(5);
            var audit = new UpdateOptionsEx { AuditInfo = new Proline.CommonUtils.BaseEntities.AuditUserInfo() };

            Assert.Equal(1, items.UpdateField(x => x.Id == 1, x => x.Name, "a2", audit).ModifiedCount);
            var updated = items.FindById(1);
            Assert.Equal("a2", updated.Name);
            Assert.True(updated.UpdatedOn > before);
            Assert.NotNull(updated.AuditUserInfo);
            Assert.Equal(1, items.UpdateField<SpecialItem, string>(x => x.Name == "s", x => x.Extra, "e").ModifiedCount);
            // The filter matches a plain Item, so an update typed to SpecialItem matches nothing.
            Assert.Equal(0, items.UpdateField<SpecialItem, string>(x => x.Name == "a2", x => x.Extra, "e").MatchedCount);
            // Items 1 and 2 have Kind "plain" and the SpecialItem has Kind "special", so two
            // documents change.
            Assert.Equal(2, items.UpdateFieldMany(x => x.Kind == "plain", x => x.Qty, 5).ModifiedCount);
            Assert.Equal(1, items.UpdateFieldMany<SpecialItem, int>(x => true, x => x.Qty, 7).ModifiedCount);
            // Item 2's Qty goes 5 + 3 = 8, and the SpecialItem's goes 7 − 2 = 5.
            items.IncField(x => x.Id == 2, x => x.Qty, 3);
            items.IncField<SpecialItem, int>(x => x.Id == 3, x => x.Qty, -2);
            items.AddToSet(x => x.Id == 1, x => x.Tags, "red");
            // AddToSet twice leaves one "red", while the two Pushes below leave two "blue".
            items.AddToSet(x => x.Id == 1, x => x.Tags, "red");
            items.Push(x => x.Id == 2, x => x.Tags, "blue");
            items.Push(x => x.Id == 2, x => x.Tags, "blue");
            items.AddToSet<SpecialItem, string>(x => x.Id == 3, x => x.Tags, "s");
            items.Push<SpecialItem, string>(x => x.Id == 3, x => x.Tags, "s");
            // With upsert, a push on a missing document starts its list.
            items.Push(x => x.Id == 50, x => x.Tags, "new", new UpdateOptionsEx { IsUpsert = true });

            Assert.Equal(new[] { "red" }, items.FindById(1).Tags);
            Assert.Equal(new[] { "blue", "blue" }, items.FindById(2).Tags);
            Assert.Equal(8, items.FindById(2).Qty);
            var special = (SpecialItem)items.FindById(3);
            Assert.Equal(("e", 5), (special.Extra, special.Qty));
            Assert.Equal(new[] { "s", "s" }, special.Tags);
            Assert.Equal(new[] { "new" }, items.FindById(50).Tags);

            var touchedBefore = items.FindById(2).UpdatedOn;
            Thread.Sleep(5);
            Assert.Equal(1, items.Touch<Item>(x => x.Id == 2).ModifiedCount);
            Assert.True(items.FindById(2).UpdatedOn > touchedBefore);
            // With DocTitle as the type argument, Touch returns null instead of a result.
            Assert.Null(items.Touch<DocTitle>(x => x.Id == 2));

            var replacement = new Item { Id = 2, Name = "replaced" };
            Assert.Equal(1, items.ReplaceDocument(x => x.Id == 2, replacement, new ReplaceOptions()).ModifiedCount);
            Assert.Equal("replaced", items.FindById(2).Name);
            items.ReplaceDocument<SpecialItem>(x => x.Id == 3, new SpecialItem { Id = 3, Extra = "r" }, new ReplaceOptions());
            Assert.Equal("r", ((SpecialItem)items.FindById(3)).Extra);

            items.UpdateFieldsByPartialEntity(new Item { Id = 1, Name = "partial" });
            // Item 1's Qty was 5, and the partial Item sets it to 0, so every property of the
            // partial type is written, defaults included.
            Assert.Equal(("partial", 0), (items.FindById(1).Name, items.FindById(1).Qty));
            var docs = new EntitiesCollectionRef<Doc>("Docs", _dal);
            docs.SaveBulk(new List<Doc> { new Doc { Id = "x", Version = 2 }, new Doc { Id = "y", Version = 3 } });
            docs.UpdateFieldsByPartialEntity(new DocTitle { Id = "x", Title = "tx" });
            docs.UpdateFieldsByPartialEntityBulk(new List<DocTitle> { new DocTitle { Id = "y", Title = "ty" } });
            // DocTitle has no Version, so Version keeps its saved values of 2 and 3 and only Title
            // changes.
            Assert.Equal(("tx", 2), (docs.FindById("x").Title, docs.FindById("x").Version));
            Assert.Equal(("ty", 3), (docs.FindById("y").Title, docs.FindById("y").Version));
        }

        [Fact]
        public void DeletesHardSoftByQueryAndDropCreate()
        {
            var created = 0;
            // Interlocked is used because the callback may run on another thread, and it is read
            // back with Volatile.
            var items = new EntitiesCollection<Item>("Items", _dal, onCreateCollection: _ => Interlocked.Increment(ref created));
            items.SaveBulk(NewItems("a", "b", "c", "d", "e", "f"));

            Assert.Equal(1, items.HardDelete(1).DeletedCount);
            // Deleting the same Id again deletes nothing and does not throw.
            Assert.Equal(0, items.HardDelete(1).DeletedCount);
            Assert.Equal(1, items.SoftDelete(2).ModifiedCount);
            Assert.True(items.FindById(2).IsDeleted);
            // The static MongoCollectionEx calls give the same results as the instance calls
            // above.
            Assert.Equal(1, MongoCollectionEx.HardDelete(items, 3).DeletedCount);
            Assert.Equal(1, MongoCollectionEx.SoftDelete(items, 4).ModifiedCount);
            Assert.True(items.FindById(4).IsDeleted);
            Assert.Equal(2, items.HardDeleteByQuery(x => x.Name == "e" || x.Name == "f").DeletedCount);
            // Only the soft-deleted items 2 and 4 remain: 1 and 3 were hard-deleted, and 5 and 6
            // were removed by the query.
            Assert.Equal(new[] { 2, 4 }, items.AsQueryable().Select(x => x.Id).OrderBy(x => x).ToList());

            items.DropCreate();
            Assert.Equal(0, items.Count(x => true));
            // Right after DropCreate, the collection name is absent from the database's listing.
            Assert.DoesNotContain("Items", _dal.GetAllCollectionNames());
            Assert.Equal(2, WaitFor(() => Volatile.Read(ref created), x => x == 2));
        }
    }
}
