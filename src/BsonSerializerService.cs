/*
 * Registers process-wide BSON serializers with the MongoDB driver so that DateTime,
 * EncryptedString, decimal and enum values are written and read in this library's chosen forms.
 * RegisterSerializers must run before the first document of these types is serialized, and the
 * driver rejects a second registration for the same type.
 */
using BaseDal.Services.BsonSerializer;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using Newtonsoft.Json.Linq;
using Proline.CommonUtils.Misc;
using System;

namespace BaseDal
{
    public class BsonSerializerService
    {

        public void RegisterSerializers()
        {
            BsonSerializer.RegisterSerializer(typeof(DateTime), new UtcMongoDbDateTimeSerializer());
            BsonSerializer.RegisterSerializer(typeof(EncryptedString), new EncryptedStringSerializer());

            // Decimals are stored as Decimal128. A value out of range throws, while conversions
            // that lose precision are accepted.
            var decimalSerializer = new DecimalSerializer(BsonType.Decimal128, new MongoDB.Bson.Serialization.Options.RepresentationConverter(allowOverflow: false, allowTruncation: true));
            BsonSerializer.RegisterSerializer(typeof(decimal), decimalSerializer);
            // The nullable decimal reuses the same serializer, so a null value stays BSON null and
            // any other value is stored as Decimal128.
            BsonSerializer.RegisterSerializer(typeof(decimal?), new NullableSerializer<decimal>(decimalSerializer));

            BsonSerializer.RegisterSerializationProvider(new SafeEnumSerializationProvider());
        }
    }
}
