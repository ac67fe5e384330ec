/*
 * Sets up a collection of entities keyed by a string reference Id in two steps. The base
 * constructor takes the name, the DAL, the creation callback and the created-on flag, and
 * InitEntitiesCollection then receives the indexes, the bulk parallelism limit and the TTL
 * settings.
 */
using Proline.CommonUtils.BaseEntities;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace BaseDal
{
    public class EntitiesCollectionRef<T> : MongoCollectionRefIdEx<T, string> where T : IEntityRefId<string>
    {
        public EntitiesCollectionRef(string collectionName, BaseMongoDal dal, Action<MongoDB.Driver.IMongoCollection<T>> onCreateCollection = null, List<Expression<Func<T, object>>> indexColumns = null, int? maxBulkDegreeOfParallelism = null, bool persistCreatedOnDate = false,
                                  Expression<Func<T, object>> ttlColumn = null, TimeSpan? ttl = null)
            : base(collectionName, dal, onCreateCollection, persistCreatedOnDate)
        {
            InitEntitiesCollection(onCreateCollection, indexColumns, maxBulkDegreeOfParallelism, ttlColumn, ttl, collectionName);
        }
    }
}
