/*
 * Sets up an int-keyed entity collection in two steps. The base constructor takes the name, the
 * DAL, the creation callback and the created-on flag, and InitEntitiesCollection then receives the
 * index columns, the bulk parallelism limit and the TTL column and duration.
 */
using Proline.CommonUtils.BaseEntities;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace BaseDal
{
    public class EntitiesCollection<T> : MongoCollectionIntIdEx<T> where T : IEntityIntId
    {        
        public EntitiesCollection(string collectionName, BaseMongoDal dal, Action<MongoDB.Driver.IMongoCollection<T>> onCreateCollection = null, List<Expression<Func<T, object>>> indexColumns = null, int? maxBulkDegreeOfParallelism = null, bool persistCreatedOnDate = false,
                                  Expression<Func<T, object>> ttlColumn = null, TimeSpan? ttl = null)
            : base(collectionName, dal, onCreateCollection, persistCreatedOnDate)
        {
            InitEntitiesCollection(onCreateCollection, indexColumns, maxBulkDegreeOfParallelism, ttlColumn, ttl, collectionName);
        }
    }
}
