// Stand-in for the maker's Proline.CommonUtils library (not served by any registry):
// the collection, JSON, string and decryption helpers that BaseDal uses.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Proline.CommonUtils.Misc.Crypto;

namespace Proline.CommonUtils.Misc
{
    public static class CollectionsUtils
    {
        /// <summary>
        /// Consecutive chunks of at most size items, in order.
        /// </summary>
        public static List<List<T>> Split<T>(List<T> list, int size)
        {
            var chunks = new List<List<T>>();
            for (var i = 0; i < list.Count; i += size)
            {
                chunks.Add(list.GetRange(i, System.Math.Min(size, list.Count - i)));
            }
            return chunks;
        }
    }

    public static class JsonUtils
    {
        /// <summary>
        /// Names each property that differs with its before and after values; null when both are
        /// the same. A null side counts as empty.
        /// </summary>
        public static JToken CompareJsons(string before, string after)
        {
            var beforeObj = Parse(before);
            var afterObj = Parse(after);
            var diff = new JObject();
            foreach (var name in beforeObj.Properties().Select(x => x.Name).Union(afterObj.Properties().Select(x => x.Name)))
            {
                var beforeValue = beforeObj[name];
                var afterValue = afterObj[name];
                if (!JToken.DeepEquals(beforeValue, afterValue))
                {
                    diff[name] = new JObject
                    {
                        ["Before"] = beforeValue?.DeepClone(),
                        ["After"] = afterValue?.DeepClone(),
                    };
                }
            }
            return diff.HasValues ? diff : null;
        }

        private static JObject Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new JObject();
            var token = JToken.Parse(json);
            return token as JObject ?? new JObject { ["Value"] = token };
        }
    }

    public static class StringUtils
    {
        /// <summary>
        /// Keeps letters and digits only.
        /// </summary>
        public static string RemoveSpecialCharacters(string value)
        {
            return value == null ? null : new string(value.Where(char.IsLetterOrDigit).ToArray());
        }
    }

    public static class EncryptionUtils
    {
        /// <summary>
        /// A null key uses the built-in key of AvaAesCrypto.
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            return AvaAesCrypto.DecryptString(cipherText, 16, false, key);
        }
    }
}
