/*
 * Wraps a collection of entities keyed by a reference-type Id, adding single and bulk saves,
 * partial-field updates and lookup by Id on top of MongoCollectionEx. Save and both bulk saves
 * follow the same order: license check, created-on date stamping, the before-save hook, a
 * call-count metric, and then the write through _collection or the DAL's bulk helpers. Partial
 * updates go straight to the metric and the update call.
 */
using Proline.CommonUtils.BaseEntities;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Reflection;

namespace BaseDal
{
    public class MongoCollectionRefIdEx<T, ID> : MongoCollectionEx<T, ID> where T : IEntityRefId<ID> where ID : class
    {
        private readonly bool _isGenerateIdSupported;

        public MongoCollectionRefIdEx(string collectionName, BaseMongoDal dal, System.Action<IMongoCollection<T>> onCreateCollection = null, bool persistCreatedOnDate = false)
            : base(collectionName, dal, onCreateCollection, persistCreatedOnDate)
        {           
            _isGenerateIdSupported = typeof(IEntityWithGenerateId<ID>).GetTypeInfo().IsAssignableFrom(typeof(T));
        }

        public virtual ReplaceOneResult Save(T entity, UpdateOptionsEx updateOptionsEx = null)
        {
            CheckLicense();
            // The created-on step is asynchronous and is blocked on here. Wrapping the single
            // entity in a list lets it reuse the bulk version.
            HandlePersistCreatedOnDate(new List<T>() { entity }).GetAwaiter().GetResult();
            HandleEntityBeforeSave(entity);
            // Counts one call under a key built from the database name; for example, database
            // "Main" gives "Main_Save". Nothing is recorded when the metrics manager is null.
            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "Save", "callsCount", 1);
            // This is an upsert: when no document with this Id exists, the replacement inserts it
            // instead of matching nothing.
            var options = new ReplaceOptions { IsUpsert = true };                        
            return this.HandleSaveOneWithOptinalAudit(_collection, entity, options, updateOptionsEx);
        }

        public virtual void SaveBulk(List<T> entities, bool handleEntitiesBeforeSave = true)
        {
            CheckLicense();
            // Null or empty input returns before any write, but only after the license check has
            // run.
            if (entities == null || !entities.Any())
                return;

            HandlePersistCreatedOnDate(entities).GetAwaiter().GetResult();

            // Callers can skip the before-save hook here, whereas SaveBulkAsync always runs it.
            if (handleEntitiesBeforeSave)
                HandleEntitiesBeforeSave(entities);

            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "SaveBulk", "callsCount", 1);
            Dal.SaveBulkForRefId<T, ID>(entities, _collection, MaxBulkItems, MaxBulkDegreeOfParallelism);
        }

        public virtual async Task<int> SaveBulkAsync(List<T> entities)
        {
            CheckLicense();
            // Returns 0 for null or empty input, consistent with a count of saved items.
            if (entities == null || !entities.Any())
                return 0;

            await HandlePersistCreatedOnDate(entities);

            HandleEntitiesBeforeSave(entities);
            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "SaveBulk", "callsCount", 1);
            int savedItems = await Dal.SaveBulkForRefIdAsync<T, ID>(entities, _collection, MaxBulkItems, MaxBulkDegreeOfParallelism);

            return savedItems;
        }        

        public virtual void UpdateFieldsByPartialEntityBulk<TPartial>(List<TPartial> entities) where TPartial : IEntityRefId<ID>
        {
            // Null or empty input returns without recording a metric.
            if (entities == null || !entities.Any())
                return;

            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "Update", "callsCount", 1);

            Dal.UpdateFieldsByPartialEntityBulk<T, TPartial, ID>(entities, _collection, MaxBulkItems, MaxBulkDegreeOfParallelism);
        }
        
        public virtual void UpdateFieldsByPartialEntity<TPartial>(TPartial partialEntity) where TPartial : IEntityRefId<ID>
        {
            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "Update", "callsCount", 1);            
            this.BaseUpdateFieldsByPartialEntity<TPartial, ID>(partialEntity);            
        }        

        /// <summary>
        /// Gets an entity by its ID
        /// </summary>
        /// <param name="id">Entity ID</param>
        /// <returns>Entity or null when not found</returns>
        public override T FindById(ID id)
        {            
            Dal.MetricsRecordsManager?.AddMetric(Name, $"{Dal.DatabaseName}_" + "AsQueryable", "callsCount", 1);
            // The driver's LINQ provider translates the predicate into a server-side filter on Id.
            var myQueryable = _collection.AsQueryable();
            return myQueryable.FirstOrDefault(x => x.Id == id);            
        }
    }
}
