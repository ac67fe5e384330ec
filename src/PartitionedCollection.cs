/*
 * Exposes partitioned collections of string-keyed entities by entity type. It delegates to a
 * nested MongoPartitionedCollectionEx subclass that builds each partition's wrapper of type S by
 * reflection and passes on the bulk parallelism limit.
 */
using MongoDB.Driver;
using Proline.CommonUtils.BaseEntities;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace BaseDal
{
    public class PartitionedCollection<T, S> where T : IEntityWithId<string> where S : MongoCollectionEx<T, string>
    {        
        private InternalPartitionedCollection _partitionedCollection;

        public PartitionedCollection(string collectionPrefix, BaseMongoDal dal, Action<IMongoCollection<T>> onCreateCollection = null, 
                                     int? maxBulkDegreeOfParallelism = null, bool cacheMissing = false, bool? persistCreatedOnDate = null)
        {
            _partitionedCollection = new InternalPartitionedCollection(collectionPrefix, dal, onCreateCollection, maxBulkDegreeOfParallelism, cacheMissing, persistCreatedOnDate);
        }

        public virtual S Get(string entityType)
        {
            // A null entity type becomes the empty partition, so null and "" share one collection
            // named with the prefix plus an underscore.
            return _partitionedCollection.GetOrCreate(entityType ?? "");
        }

        public virtual IQueryable<T> AsQueryable(string entityType)
        {
            // Unlike Get, this does not create a collection that is absent from the server, and
            // yields an empty queryable instead.
            return _partitionedCollection.AsQueryable(entityType ?? "");
        }

        internal class InternalPartitionedCollection : MongoPartitionedCollectionEx<T, S, string>
        {
            private int? _maxBulkDegreeOfParallelism;
            
            internal InternalPartitionedCollection(string collectionPrefix, BaseMongoDal dal, Action<IMongoCollection<T>> onCreateCollection = null, 
                                                   int? maxBulkDegreeOfParallelism = null, bool cacheMissing = false, bool? persistCreatedOnDate = null) 
                                                    : base(collectionPrefix, dal, onCreateCollection, cacheMissing, persistCreatedOnDate)
            {                
                _maxBulkDegreeOfParallelism = maxBulkDegreeOfParallelism;                
            }
             
            protected override S CreateMongoCollectionEx(string partition)
            {
                // S is built from just the generated collection name and the DAL, so it needs a
                // constructor that reflection can bind to those two arguments.
                var collection = (S)Activator.CreateInstance(typeof(S), GetCollectionName(partition), _dal);
                // Without a configured limit, the wrapper keeps its own
                // MaxBulkDegreeOfParallelism.
                if (_maxBulkDegreeOfParallelism != null)
                    collection.MaxBulkDegreeOfParallelism = _maxBulkDegreeOfParallelism.Value;

                return collection;
            }
        }
    }
}
