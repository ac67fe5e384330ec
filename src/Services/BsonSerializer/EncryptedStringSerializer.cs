/*
 * Stores EncryptedString values in MongoDB as encrypted BSON strings while code works with
 * plaintext. EncryptedString wraps a plain string and converts implicitly to and from string. The
 * serializer encrypts on write and decrypts on read through AvaAesCrypto, and maps null to BSON
 * null both ways.
 */
using Proline.CommonUtils.Misc;
using Proline.CommonUtils.Misc.Crypto;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace BaseDal.Services.BsonSerializer
{
    public class EncryptedStringSerializer : SerializerBase<EncryptedString>
    {
        public override EncryptedString Deserialize(
            BsonDeserializationContext context,
            BsonDeserializationArgs args)
        {
            // The stored value must be a BSON string or null; any other type makes ReadString throw.
            if (context.Reader.CurrentBsonType == BsonType.Null)
            {
                context.Reader.ReadNull();
                return null;
            }
            // The decrypted text converts to EncryptedString through the implicit operator below.
            return AvaAesCrypto.DecryptString(context.Reader.ReadString(), 16, false);
        }

        public override void Serialize(
            BsonSerializationContext context,
            BsonSerializationArgs args, EncryptedString value)
        {
            if (value == null)
            {
                context.Writer.WriteNull();
                return;
            }
            // The value converts implicitly to its plaintext before encryption, so only ciphertext
            // reaches the writer.
            context.Writer.WriteString(AvaAesCrypto.EncryptString(value, 16, false));
        }
    }

    public class EncryptedString
    {
        /// <summary>
        /// Length of the plaintext, fixed at construction.
        /// </summary>
        public readonly int Length;
        readonly string _value;

        public EncryptedString(string value)
        {
            // A null value throws here, whereas the implicit conversion from string checks for
            // null first and returns null instead.
            Length = value.Length;
            _value = value;
        }

        public static implicit operator string(EncryptedString s)
        {
            // returns the underlying private string._value (unencrypted)
            if (s == null)
                return null;
            return s._value;
        }

        public static implicit operator EncryptedString(string value)
        {
            if (value == null)
                return null;
            return new EncryptedString(value);
        }

        /// <summary>
        /// These helpers run on the plaintext and behave, and throw, as the matching string methods
        /// do.
        /// </summary>
        public string ToLower()
        {
            return _value.ToLower();
        }

        public bool Contains(string value)
        {
            return _value.Contains(value);
        }

        public string ToString()
        {
            return _value;
        }

        public string RemoveSpecialCharacters()
        {
            return StringUtils.RemoveSpecialCharacters(_value);
        }

        public string Substring(int startIndex, int length)
        {
            return _value.Substring(startIndex, length);
        }
    }
}
