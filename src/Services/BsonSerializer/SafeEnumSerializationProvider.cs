using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace BaseDal.Services.BsonSerializer;

/// <summary>
/// Serialization provider that returns <see cref="SafeEnumSerializer{TEnum}"/> for any enum type
/// (including nullable variants). For every other type it returns null, so other registered
/// providers handle it.
/// </summary>
public sealed class SafeEnumSerializationProvider : IBsonSerializationProvider
{
    public IBsonSerializer GetSerializer(Type type)
    {
        // For int? enums this gives the enum type, and for plain enums it gives null, so the next
        // line picks the type either way.
        var nullableUnderlying = Nullable.GetUnderlyingType(type);
        var enumType = nullableUnderlying ?? (type.IsEnum ? type : null);
        if (enumType == null || !enumType.IsEnum)
            return null;

        // Build SafeEnumSerializer<TEnum> via reflection — the outer wrapper for nullable types must
        // construct with the concrete enum type, not the Nullable<T>.
        var safeSerializer = CreateEnumSerializer(enumType);
        if (nullableUnderlying != null)
        {
            var nullableWrapper = typeof(NullableSerializer<>).MakeGenericType(nullableUnderlying);
            // NullableSerializer handles the BSON null itself and calls the enum serializer only
            // for non-null values.
            return (IBsonSerializer)Activator.CreateInstance(nullableWrapper, safeSerializer);
        }

        return safeSerializer;
    }

    private static IBsonSerializer CreateEnumSerializer(Type enumType)
    {
        // Fallback is the enum's zero value (null is passed for the value-type argument),
        // values are written as strings and parsed ignoring case.
        var ctor = typeof(SafeEnumSerializer<>)
            .MakeGenericType(enumType)
            .GetConstructors()[0];

        // A null argument for the fallback value becomes default(TEnum), which is the member with
        // value 0 or just 0 when none is defined.
        return (IBsonSerializer)Activator.CreateInstance(ctor.DeclaringType!, null, BsonType.String, true);
    }
}
