using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System;

namespace BaseDal.Services.BsonSerializer
{
    /// <summary>
    /// Dates are always written with Utc kind and read back with Unspecified kind, keeping the
    /// stored ticks unchanged.
    /// </summary>
    public class UtcMongoDbDateTimeSerializer : SerializerBase<DateTime>
    {
        public override DateTime Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            //For some reason when we add kind Utc, it calls GetDefaultDateTimeKind which leads to calling LocalTime
            //For that reasong we override DeserializeUsingDateTimeKind to push the created datetime without kind
            //This doesn't impact in any other setting for this serializer since we always applied Utc, but could create issues if we do apply different to the line below. A fix to the original serializer is what it should appear
            var result = DateTimeSerializer.UtcInstance.Deserialize(context, args);
            // For example, a stored value of 10:00Z comes back as 10:00 with Unspecified kind, not
            // converted to local time.
            return new DateTime(result.Ticks, DateTimeKind.Unspecified);
        }

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DateTime value)
        {            
            // The kind is replaced, not converted. A Local 10:00 is stored as 10:00Z, with no
            // offset applied.
            var newValue = new DateTime(value.Ticks, DateTimeKind.Utc);
            //Bson Serializer handle Kind differently. If kind is set as utc, it will not serialize as UTC if Kind is set as unspecified
            DateTimeSerializer.UtcInstance.Serialize(context, args, newValue);
        }
    }
}
