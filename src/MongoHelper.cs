/*
 * Adds an extension method that turns any object, typically a Mongo document, into indented JSON
 * text.
 */
using Proline.CommonUtils.Misc;
using MongoDB.Driver;
using Newtonsoft.Json;
using MongoDB.Bson;

namespace BaseDal
{
    public static class MongoHelper
    {
        /// <summary>
        /// These settings are shared by every call, and NullValueHandling.Ignore drops properties
        /// whose value is null.
        /// </summary>
        static JsonSerializerSettings _jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Serializes Mongo document to indented JSON, ignoring null values
        /// </summary>
        public static string SerializeDocument(this object document)
        {
            if (document != null)
                return JsonConvert.SerializeObject(document, Newtonsoft.Json.Formatting.Indented, _jsonSettings);
            
            // A null document yields null rather than the JSON text "null".
            return null;
        }        
    }
}
