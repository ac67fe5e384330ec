using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System;

namespace BaseDal.Services.BsonSerializer;

/// <summary>
/// Enum serializer that avoids throwing FormatException when a document contains an enum value that
/// no longer exists in the CLR (e.g. enum member removed between schema versions, or the document was
/// persisted by a different code base with extended values). On read, unparsable string / wrong-shape
/// values fall back to the configured <see cref="_fallback"/>.
/// </summary>
/// <typeparam name="TEnum">Enum type to serialize. Must be a non-nullable value type (nullable variants are
/// handled by wrapping with <see cref="NullableSerializer{T}"/> via the provider).</typeparam>
public sealed class SafeEnumSerializer<TEnum> : SerializerBase<TEnum>
    where TEnum : struct, Enum
{
    private readonly TEnum _fallback;
    private readonly bool _ignoreCase;
    private readonly BsonType _writeAs;

    /// <param name="fallback">Value to return when the persisted value can't be mapped to an existing enum
    /// member.</param>
    /// <param name="writeAs">How to represent the enum on write: <see cref="BsonType.String"/> (default),
    /// <see cref="BsonType.Int32"/> or <see cref="BsonType.Int64"/>.</param>
    /// <param name="ignoreCase">Whether string values are parsed ignoring case.</param>
    public SafeEnumSerializer(TEnum fallback, BsonType writeAs = BsonType.String, bool ignoreCase = true)
    {
        _fallback = fallback;
        _writeAs = writeAs;
        _ignoreCase = ignoreCase;
    }

    /// <summary>
    /// Write format is chosen per instance. A type other than String, Int32 or Int64 throws on
    /// every write.
    /// </summary>
    public override void Serialize(
        BsonSerializationContext context,
        BsonSerializationArgs args,
        TEnum value)
    {
        var writer = context.Writer;
        switch (_writeAs)
        {
            case BsonType.String:
                // Writes the member name. A value with no named member writes its number as text,
                // which Deserialize reads back through long.TryParse.
                writer.WriteString(value.ToString());
                break;
            case BsonType.Int32:
                writer.WriteInt32(Convert.ToInt32(value));
                break;
            case BsonType.Int64:
                writer.WriteInt64(Convert.ToInt64(value));
                break;
            default:
                throw new NotSupportedException($"Unsupported enum representation: {_writeAs}");
        }
    }

    public override TEnum Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        var reader = context.Reader;
        var bsonType = reader.GetCurrentBsonType();
        try
        {
            switch (bsonType)
            {
                case BsonType.String:
                {
                    // Also accept the underlying numeric form stored as a string.
                    var raw = reader.ReadString();
                    if (Enum.TryParse<TEnum>(raw, _ignoreCase, out var parsed))
                        return parsed;

                    // Numbers are accepted even when they match no defined member, so the result
                    // may be an undefined enum value, not the fallback.
                    if (long.TryParse(raw, out var numeric))
                        return (TEnum)Enum.ToObject(typeof(TEnum), numeric);

                    return _fallback;
                }
                case BsonType.Int32:
                {
                    var numeric = reader.ReadInt32();
                    // Numeric values are cast without checking they are defined; only strings that
                    // fail to parse, nulls and wrong shapes give the fallback.
                    return (TEnum)Enum.ToObject(typeof(TEnum), numeric);
                }
                case BsonType.Int64:
                {
                    var numeric = reader.ReadInt64();
                    return (TEnum)Enum.ToObject(typeof(TEnum), numeric);
                }
                case BsonType.Null:
                {
                    reader.ReadNull();
                    return _fallback;
                }
                default:
                {
                    // Shape mismatch (e.g. document wrote the enum as a sub-document or array). Drain the
                    // value so the BSON reader stays aligned, then fall back rather than propagating.
                    reader.SkipValue();
                    return _fallback;
                }
            }
        }
        catch
        {
            // Last-resort guard: any unexpected reader error returns the fallback instead of
            // failing the whole collection load. Draining is attempted, ignoring any further error.
            try { reader.SkipValue(); } catch { /* swallow secondary errors */ }
            return _fallback;
        }
    }
}
