/*
 * Checks how BaseDal's BSON serializers store and read entity fields: DateTime kinds, decimals,
 * enums, EncryptedString values, and the IgnoreDefaultPropertiesConvention. Each test converts
 * objects directly with ToBsonDocument and BsonSerializer.Deserialize, so these tests need no
 * server or DAL. The static constructor runs before the first test instance is created, so the
 * Sample class map already goes through the library's serializers when any test converts a Sample.
 */
using System;
using BaseDal.Services.BsonSerializer;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using Xunit;

namespace BaseDal.Tests
{
    /// <summary>
    /// None has the value 0. The reading tests expect it wherever a stored value matches no member.
    /// </summary>
    public enum Color { None, Red, Green }

    public class BsonRulesTests
    {
        public class Sample
        {
            public DateTime When { get; set; }
            public decimal Price { get; set; }
            public decimal? MaybePrice { get; set; }
            public Color Color { get; set; }
            public Color? MaybeColor { get; set; }
            public EncryptedString Secret { get; set; }
        }

        /// <summary>
        /// Defaults and OtherDefaults have the same Count field, but only Defaults is the
        /// convention's type argument. Comparing the two shows that the type argument, not the
        /// registration filter, decides which class drops its defaults.
        /// </summary>
        public class Defaults
        {
            public int Count { get; set; }
            public string Name { get; set; }
        }

        public class OtherDefaults
        {
            public int Count { get; set; }
        }

        static BsonRulesTests()
        {
            // The library's static setup registers its serializers, as for any DAL.
            BaseMongoDal.RegisterClassMap<Sample>();
        }

        [Fact]
        public void DatesDecimalsAndSecretsAreStoredByTheRules()
        {
            var local = new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Local);
            var doc = new Sample { When = local, Price = 1.25m, MaybePrice = 2.5m, Color = Color.Green, Secret = "p4ss" }.ToBsonDocument();

            // The kind is replaced, not converted: same ticks stored as UTC, read back Unspecified.
            Assert.Equal(new DateTime(local.Ticks, DateTimeKind.Utc), doc["When"].ToUniversalTime());
            // Both decimal and decimal? are stored as Decimal128 rather than as text or double.
            Assert.Equal(BsonType.Decimal128, doc["Price"].BsonType);
            Assert.Equal(BsonType.Decimal128, doc["MaybePrice"].BsonType);
            // Enums are stored by member name, not by number.
            Assert.Equal("Green", doc["Color"].AsString);
            Assert.NotEqual("p4ss", doc["Secret"].AsString);

            var back = BsonSerializer.Deserialize<Sample>(doc);
            Assert.Equal(DateTimeKind.Unspecified, back.When.Kind);
            Assert.Equal(local.Ticks, back.When.Ticks);
            Assert.Equal(1.25m, back.Price);
            Assert.Equal(2.5m, back.MaybePrice);
            Assert.Equal("p4ss", (string)back.Secret);
            // Equal values encrypt alike, so they stay matchable in a filter.
            Assert.Equal(doc["Secret"], new Sample { Secret = "p4ss" }.ToBsonDocument()["Secret"]);
            // An unset secret is stored as null and reads back as null.
            var unset = new Sample().ToBsonDocument();
            Assert.Equal(BsonNull.Value, unset["Secret"]);
            Assert.Null(BsonSerializer.Deserialize<Sample>(unset).Secret);
        }

        /// <summary>
        /// Each case traces one reading rule. Lower-case 'green' reads as Green, so name matching
        /// ignores case. An unknown name such as 'Purple' gives None. The text '2', the int 1 and
        /// NumberLong(2) read by number as Green, Red and Green. Null and an embedded document give
        /// None, and the last case still deserializes with another field present.
        /// </summary>
        [Theory]
        [InlineData("{ Color: 'green' }", Color.Green)]
        [InlineData("{ Color: 'Purple' }", Color.None)]
        [InlineData("{ Color: '2' }", Color.Green)]
        [InlineData("{ Color: 1 }", Color.Red)]
        [InlineData("{ Color: NumberLong(2) }", Color.Green)]
        [InlineData("{ Color: null }", Color.None)]
        [InlineData("{ Color: { a: 1 }, Price: NumberDecimal('3') }", Color.None)]
        public void UnknownOrOddEnumValuesFallBack(string json, Color expected)
        {
            var back = BsonSerializer.Deserialize<Sample>(BsonDocument.Parse(json));
            Assert.Equal(expected, back.Color);
        }

        [Fact]
        public void NullableEnumsKeepNullAndReadUnknownNamesAsFallback()
        {
            // A stored null stays null in a nullable enum. An unknown name gives None rather than
            // null, and a known name reads normally.
            Assert.Null(BsonSerializer.Deserialize<Sample>(BsonDocument.Parse("{ MaybeColor: null }")).MaybeColor);
            Assert.Equal(Color.None, BsonSerializer.Deserialize<Sample>(BsonDocument.Parse("{ MaybeColor: 'Gone' }")).MaybeColor);
            Assert.Equal(Color.Red, BsonSerializer.Deserialize<Sample>(BsonDocument.Parse("{ MaybeColor: 'Red' }")).MaybeColor);
        }

        [Fact]
        public void IgnoreDefaultPropertiesConventionDropsDefaultsOfItsTypeOnly()
        {
            // ConventionRegistry is process-wide, so the filter limits the pack to these two test
            // types. Registering before either type is first serialized matters, because the
            // driver applies conventions when it first builds a type's class map.
            ConventionRegistry.Register("IgnoreDefaults", new ConventionPack { new IgnoreDefaultPropertiesConvention<Defaults>() },
                t => t == typeof(Defaults) || t == typeof(OtherDefaults));

            // Count 0 and Name null are both defaults, so the whole document is empty.
            Assert.Equal(new BsonDocument(), new Defaults().ToBsonDocument());
            Assert.Equal(new BsonDocument("Count", 3), new Defaults { Count = 3 }.ToBsonDocument());
            // OtherDefaults keeps Count 0 even though the pack's filter covers it too.
            Assert.Equal(new BsonDocument("Count", 0), new OtherDefaults().ToBsonDocument());
        }
    }
}
