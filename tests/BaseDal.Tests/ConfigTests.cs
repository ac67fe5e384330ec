using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using Xunit;

namespace BaseDal.Tests
{
    public class Settings
    {
        public string Mode { get; set; }
        public int Level { get; set; }
    }

    [Collection("Mongod")]
    public class ConfigTests : IDisposable
    {
        private readonly TestDal _dal = TestDal.Create("configs");

        public void Dispose()
        {
            _dal.Dispose();
        }

        [Fact]
        public void ConfigsRoundTripWithTimesCacheAndRemoval()
        {
            _dal.SaveConfig("level", 3);
            _dal.SaveConfig("settings", new Settings { Mode = "fast", Level = 2 });
            // The value is read back below with the same clock reading; DateTime equality ignores
            // Kind.
            _dal.SaveConfig("when", new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Local));
            _dal.SaveConfig<int?>("maybe", 7);

            Assert.Equal(3, _dal.GetConfig<int>("level"));
            Assert.Equal("fast", _dal.GetConfig<Settings>("settings").Mode);
            Assert.Equal(new DateTime(2026, 5, 1, 8, 0, 0), _dal.GetConfig<DateTime>("when"));
            Assert.Equal(7, _dal.GetConfig<int?>("maybe"));
            // The time is the save time in UTC.
            var (time, value) = _dal.GetConfigWithTime<int>("level");
            Assert.Equal(3, value);
            Assert.InRange(time, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            // The JSON holds only the value's fields, with no type tag.
            Assert.Equal("{ \"Mode\" : \"fast\", \"Level\" : 2 }", _dal.GetJson<Settings>("settings"));
            // A missing key gives the default tuple instead of throwing.
            Assert.Equal(default, _dal.GetConfigWithTime<int>("missing"));

            Assert.Equal(3, _dal.GetConfigCached<int>("level"));
            _dal.SaveConfig("level", 4);
            // The cached value survives a save until a zero timeout forces a new read.
            Assert.Equal(3, _dal.GetConfigCached<int>("level"));
            Assert.Equal(4, _dal.GetConfigCached<int>("level", cacheTimeoutSeconds: 0));

            Assert.True(_dal.RemoveConfigValue<int>("level", null));
            Assert.False(_dal.RemoveConfigValue<int>("level", null));
            // A removed key reads as the type's default.
            Assert.Equal(0, _dal.GetConfig<int>("level"));
        }

        [Fact]
        public void ConfigMapsRoundTripWithReplaceListAndRemoval()
        {
            _dal.SaveConfigMapValue("limits", "a.b", 1);
            _dal.SaveConfigMapValues("limits", new Dictionary<string, int> { ["c"] = 2, ["d"] = 3 });
            _dal.SaveConfigMapValue("other", "c", 9);

            Assert.Equal(1, _dal.GetConfigMapValue<int>("limits", "a.b"));
            Assert.Equal(new Dictionary<string, int> { ["a.b"] = 1, ["c"] = 2, ["d"] = 3 }, _dal.GetConfigMapValues<int>("limits"));
            // Only the requested keys that exist are returned.
            Assert.Equal(new[] { "c" }, _dal.GetConfigMapValues<int>("limits", new List<string> { "c", "x" }).Keys);
            Assert.Equal(2, _dal.GetConfigMapValueWithTime<int>("limits", "c").Val);
            Assert.NotEqual(default, _dal.GetConfigMapValuesWithTime<int>("limits")["d"].Time);

            Assert.Equal(2, _dal.GetConfigMapValueCached<int>("limits", "c"));
            Assert.Equal(3, _dal.GetConfigMapValuesCached<int>("limits").Count);
            // replaceList drops the map's other keys; the cached reads below still show the old
            // values until the timeout is zero.
            _dal.SaveConfigMapValues("limits", new Dictionary<string, int> { ["e"] = 5 }, replaceList: true);
            Assert.Equal(2, _dal.GetConfigMapValueCached<int>("limits", "c"));
            Assert.Equal(3, _dal.GetConfigMapValuesCached<int>("limits").Count);
            Assert.Equal(new Dictionary<string, int> { ["e"] = 5 }, _dal.GetConfigMapValuesCached<int>("limits", 0));
            // Replacing one map leaves other maps untouched.
            Assert.Equal(9, _dal.GetConfigMapValue<int>("other", "c"));
            Assert.Equal(9, _dal.GetConfigMapValue<int?>("other", "c"));

            Assert.True(_dal.RemoveConfigMapValue<int>("limits", "e", null));
            Assert.False(_dal.RemoveConfigMapValue<int>("limits", "e", null));
            Assert.Empty(_dal.GetConfigMapValues<int>("limits"));
        }

        [Fact]
        public void OpeningADalMigratesOldConfigValues()
        {
            // These rows use the old layout, with the value under Value and scalars wrapped in _t
            // and _v.
            _dal.GetCollection("Configs").InsertMany(new[]
            {
                BsonDocument.Parse("{ _id: 'count', Value: { _t: 'Int32', _v: 5 } }"),
                BsonDocument.Parse("{ _id: 'name', Value: 'text' }"),
                BsonDocument.Parse("{ _id: 'settings', Value: { _t: 'Settings', Mode: 'slow', Level: 1 } }"),
                BsonDocument.Parse("{ _id: 'kept', Val: 7, Value: 1 }"),
            });
            _dal.GetCollection("ConfigMaps").InsertOne(BsonDocument.Parse("{ _id: 'm.k', Map: 'm', Key: 'k', Value: { _t: 'String', _v: 'v' } }"));

            // Opening a DAL on the same database migrates these rows to Val.
            using var reopened = new TestDal("mongodb://localhost:27017", _dal.DatabaseName);

            Assert.Equal(5, reopened.GetConfig<int>("count"));
            Assert.Equal("text", reopened.GetConfig<string>("name"));
            Assert.Equal("slow", reopened.GetConfig<Settings>("settings").Mode);
            // A row that already has Val keeps it over the old Value.
            Assert.Equal(7, reopened.GetConfig<int>("kept"));
            Assert.Equal("v", reopened.GetConfigMapValue<string>("m", "k"));
        }

        [Fact]
        public void IdentitiesAreReservedAndVerified()
        {
            Assert.Equal(1, _dal.GetNextIdentity("orders"));
            // A block of five returns its first number, 2, and reserves 2 to 6, so the next single
            // Id is 7.
            Assert.Equal(2, _dal.GetNextIdentities("orders", 5));
            Assert.Equal(7, _dal.GetNextIdentity("orders"));

            // A value below the counter changes nothing; 100 raises it, so the next Id is 101.
            _dal.VerifyNextIdentity("orders", 3);
            Assert.Equal(8, _dal.GetNextIdentity("orders"));
            _dal.VerifyNextIdentity("orders", 100);
            Assert.Equal(101, _dal.GetNextIdentity("orders"));

            // Init sets the counter even lower than it was.
            _dal.InitNextIdentity("orders", 10);
            Assert.Equal(11, _dal.GetNextIdentity("orders"));

            var items = new List<Item> { new Item { Id = 40 }, new Item { Id = 55 } }.AsQueryable();
            // The highest Id in the query is 55, so the counter moves to it and the next Id is 56.
            _dal.VerifyNextIdentity("items", items);
            Assert.Equal(56, _dal.GetNextIdentity("items"));
            // With no rows, the given 20 is used instead.
            _dal.VerifyNextIdentity("empty", new List<Item>().AsQueryable(), 20);
            Assert.Equal(21, _dal.GetNextIdentity("empty"));
        }
    }
}
