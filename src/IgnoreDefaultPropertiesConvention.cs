/*
 * Marks every member mapped on class T so MongoDB serialization omits it when it holds its default
 * value; member maps of other classes are left unchanged.
 */
namespace BaseDal;



using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using Newtonsoft.Json;

public class IgnoreDefaultPropertiesConvention<T> : IMemberMapConvention
{
    public string Name => $"Ignore Default Properties for {typeof(T)}";

    public void Apply(BsonMemberMap memberMap)
    {
        if (typeof(T) == memberMap.ClassMap.ClassType)
        {
            memberMap.SetIgnoreIfDefault(true);
        }
    }
}
