/*
 * Maps partition names to collection wrappers built on demand, one MongoDB collection per
 * partition named prefix_partition. GetOrCreate always builds a missing wrapper and TryGet only
 * returns one already built. AsQueryable builds one only when the database already holds that
 * collection, and otherwise returns an empty queryable. Every build goes through CreatePartition,
 * which calls the subclass's CreateMongoCollectionEx and then applies the shared created-on flag
 * and creation callback, while the map and the missing-name set are read and changed under a lock
 * on the instance.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Proline.CommonUtils.BaseEntities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace BaseDal
{
    public abstract class MongoPartitionedCollectionEx<T, TCEX, ID> where T : IEntityWithId<ID> where TCEX : MongoCollectionEx<T, ID>
    {
        protected internal BaseMongoDal _dal { get; private set; }
        protected internal string _colectionPrefix { get; }                
        protected internal bool? _persistCreatedOnDate { get; }
        protected internal Action<IMongoCollection<T>> _onCreateCollection { get; }

        /// <summary>
        /// Holds the built wrappers by partition name. Once added, an entry is never replaced or
        /// removed.
        /// </summary>
        private ConcurrentDictionary<string, TCEX> _collectionsExMap = new ConcurrentDictionary<string, TCEX>();
        private bool _cacheMissing;
        /// <summary>
        /// Holds partitions found absent on the server. It is filled only when cacheMissing is
        /// true, and as a HashSet it is not thread-safe, so it relies on the surrounding lock.
        /// </summary>
        private HashSet<string> _missingCollections = new HashSet<string>();

        protected MongoPartitionedCollectionEx(string colectionPrefix, BaseMongoDal dal, Action<IMongoCollection<T>> onCreateCollection = null, bool cacheMissing = false, bool? persistCreatedOnDate = null)
        {
            _dal = dal;
            _colectionPrefix = colectionPrefix;
            _onCreateCollection = onCreateCollection;
            _cacheMissing = cacheMissing;
            _persistCreatedOnDate = persistCreatedOnDate;
        }

        public TCEX TryGet(string partition)
        {
            lock (this)
            {
                if (_collectionsExMap.TryGetValue(partition, out TCEX collection))
                    return collection;
            }

            return null;
        }

        public TCEX GetOrCreate(string partition)
        {
            TCEX collection;
            lock (this)
            {
                if (_collectionsExMap.TryGetValue(partition, out collection))
                    return collection;

                collection = CreatePartition(partition);
                _collectionsExMap[partition] = collection;
            }
            return collection;
        }

        public IQueryable<T> AsQueryable(string partition)
        {            
            TCEX collection;
            lock (this)
            {           
                if (_collectionsExMap.TryGetValue(partition, out collection))
                    return collection.AsQueryable();

                // A cached miss skips the server round-trip. A collection created later therefore
                // stays invisible here until GetOrCreate adds it to the map, which is checked
                // first.
                if (_cacheMissing && _missingCollections.Contains(partition))
                    return Enumerable.Empty<T>().AsQueryable();

                // Asks the server for collections with exactly this generated name, and any result
                // means the collection exists.
                var collectionNames = _dal._database.ListCollections(new ListCollectionsOptions { Filter = new BsonDocument("name", GetCollectionName(partition)) });
                var exists = collectionNames.Any();

                if (!exists)
                {
                    if (_cacheMissing)
                        _missingCollections.Add(partition);

                    return Enumerable.Empty<T>().AsQueryable();
                }

                collection = CreatePartition(partition);
                _collectionsExMap[partition] = collection;
            }
            return collection.AsQueryable();
        }
        
        protected virtual string GetCollectionName(string partition)
        {
            // For example, prefix "orders" and partition "eu" give "orders_eu", and an empty
            // partition gives "orders_".
            string collectionName = _colectionPrefix + "_" + partition;

            return collectionName;
        }

        protected abstract TCEX CreateMongoCollectionEx(string partition);

        /// <summary>
        /// Every partition's collection gets the onCreateCollection callback and, when set,
        /// persistCreatedOnDate.
        /// </summary>
        private TCEX CreatePartition(string partition)
        {
            var collection = CreateMongoCollectionEx(partition);
            // A null flag leaves the wrapper's own default untouched.
            if (_persistCreatedOnDate != null)
                collection.PersistCreatedOnDate = _persistCreatedOnDate.Value;
            _onCreateCollection?.Invoke(collection._collection);
            return collection;
        }
    }
}
