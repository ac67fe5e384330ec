using Proline.CommonUtils.BaseEntities;
using Proline.CommonUtils.Misc;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System;

namespace BaseDal
{
    /// <summary>
    /// Collection for int-keyed entities. Bulk saves assign Ids to entities before writing.
    /// </summary>
    public class MongoCollectionIntIdEx<T> : MongoCollectionEx<T, int> where T : IEntityIntId
    {
        /// <summary>
        /// Gets or sets whether microservice IDs are generated on safe mode (sequential without reusing ids and with less calls to db) or mult-instance mode (concurrency handled on db and calls per id are done)
        /// </summary>
        public bool IdGeneratorSafeMode { get; set; } = true;

        /// <summary>
        /// Protected, so only subclasses such as EntitiesCollection create instances.
        /// </summary>
        protected MongoCollectionIntIdEx(string collectionName, BaseMongoDal dal, System.Action<IMongoCollection<T>> onCreateCollection = null, bool persistCreatedOnDate = false)
            : base(collectionName, dal, onCreateCollection, persistCreatedOnDate)
        {
        }

        public virtual void SaveBulk(List<T> entities, bool handleEntitiesBeforeSave = true)
        {
            CheckLicense();
            if (entities == null || !entities.Any())
                return;

            // Created-on handling comes first, then the before-save hooks, then Id allocation, so
            // every hook sees the entity before it gets an Id.
            HandlePersistCreatedOnDate(entities).GetAwaiter().GetResult();

            if (handleEntitiesBeforeSave)
                HandleEntitiesBeforeSave(entities);

            // Ids must be set before the write, since the bulk save matches documents by Id.
            AllocateIds(entities);

            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "SaveBulk", "callsCount", 1);
            Dal.SaveBulkForIntId(entities, _collection, MaxBulkItems, MaxBulkDegreeOfParallelism);
        }

        public virtual async Task<int> SaveBulkAsync(List<T> entities)
        {
            CheckLicense();
            if (entities == null || !entities.Any())
                return 0;

            await HandlePersistCreatedOnDate(entities);

            HandleEntitiesBeforeSave(entities);

            // Same order as SaveBulk: hooks, then Ids, then the write.
            AllocateIds(entities);

            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "SaveBulk", "callsCount", 1);
            // Returns the number of items the DAL reports as saved, not the input count.
            int savedItems = await Dal.SaveBulkForIntIdAsync(entities, _collection, MaxBulkItems, MaxBulkDegreeOfParallelism);

            return savedItems;
        }

        public virtual void UpdateFieldsByPartialEntity<TPartial>(TPartial partialEntity) where TPartial : IEntityIntId
        {            
            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "Update", "callsCount", 1);            
            this.BaseUpdateFieldsByPartialEntity<TPartial, int>(partialEntity);            
        }

        /// <summary>
        /// Gets an entity by its ID
        /// </summary>
        /// <param name="id">Entity ID</param>
        /// <returns>Entity or null when not found</returns>
        public override T FindById(int id)
        {
            // Counted as an AsQueryable call because the lookup goes through the LINQ provider.
            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "AsQueryable", "callsCount", 1);
            var myQueryable = _collection.AsQueryable();
            return myQueryable.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// Entities with Id 0 get new Ids from the DAL's identity counter named after the collection;
        /// the others keep theirs.
        /// </summary>
        private void AllocateIds(List<T> entities)
        {
            var newEntities = entities.Where(x => x.Id == 0).ToList();
            if (!newEntities.Any())
                return;

            if (IdGeneratorSafeMode)
            {
                // One call reserves the whole block.
                var nextId = Dal.GetNextIdentities(Name, newEntities.Count);
                foreach (var entity in newEntities)
                    entity.Id = nextId++;
            }
            else
            {
                foreach (var entity in newEntities)
                    entity.Id = Dal.GetNextIdentity(Name);
            }
        }
    }
}
