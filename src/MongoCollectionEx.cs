using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using MongoDB.Driver.Core.Misc;
using MongoDB.Driver.GridFS;
using MongoDB.Driver.Linq;
using Newtonsoft.Json.Linq;
using Proline.CommonUtils.BaseEntities;
using Proline.CommonUtils.Misc;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace BaseDal
{
    /// <summary>
    /// Base for per-entity collection wrappers: subclasses supply FindById and inherit caching,
    /// stamping and the audited write helpers. The query and update helpers fill an audit RecordId
    /// only when the document implements IEntityWithId&lt;int&gt; or IEntityWithId&lt;string&gt;,
    /// the two shapes they cast to.
    /// </summary>
    public abstract class MongoCollectionEx<T, ID> where T : IEntityWithId<ID>
    {
        /// <summary>
        /// Backing store for the _collection property; reading the property instead of this field
        /// is what triggers the tenant assertion.
        /// </summary>
        private IMongoCollection<T> _collectionValue;
        /// <summary>
        /// Stays 0 unless InitEntitiesCollection is passed a value.
        /// </summary>
        public int MaxBulkDegreeOfParallelism;
        /// <summary>
        /// Creation callback kept so DropCreate can run it again on the recreated collection.
        /// </summary>
        protected Action<IMongoCollection<T>> _onCreateCollection;

        /// <summary>
        /// GetCachedById and AddToAuditLog both treat a null result from this lookup as a missing
        /// document.
        /// </summary>
        public abstract T FindById(ID id);
        /// <summary>
        /// Registers the BSON class map, stores the bulk parallelism limit and, when no creation
        /// callback was given, creates ascending indexes on the given columns plus an optional TTL
        /// index in a background task. Index creation errors are written to the console with the
        /// collection name and are not rethrown.
        /// </summary>
        internal void InitEntitiesCollection(Action<IMongoCollection<T>> onCreateCollection, List<Expression<Func<T, object>>> indexColumns, int? maxBulkDegreeOfParallelism, Expression<Func<T, object>> ttlColumn, TimeSpan? ttl,
                        string collectionName)
        {
            // The automapped class map ignores unknown fields, so stored documents with extra
            // elements still deserialize into T.
            BaseMongoDal.RegisterClassMap<T>(map => { map.AutoMap(); map.SetIgnoreExtraElements(true); });
            if (maxBulkDegreeOfParallelism.HasValue)
            {
                MaxBulkDegreeOfParallelism = maxBulkDegreeOfParallelism.Value;
            }

            // Index creation here is skipped entirely when onCreateCollection is non-null, even if
            // index columns are passed; it otherwise needs at least one index column or a TTL
            // column.
            if (onCreateCollection == null && (indexColumns != null || ttlColumn != null))
            {
                // Runs on a thread-pool task so the caller does not wait on the server; failures
                // only reach the console.
                Task.Run(() =>
                {
                    try
                    {
                        var indexKeysBuilder = Builders<T>.IndexKeys;
                        var indexManager = GetCollection().Indexes;
                        var indexes = new List<CreateIndexModel<T>>();
                        if (indexColumns != null)
                        {
                            foreach (var column in indexColumns)
                            {
                                indexes.Add(new CreateIndexModel<T>(indexKeysBuilder.Ascending(column)));
                            }
                        }

                        // A TTL index needs both the column and the duration; a TTL column given
                        // without ttl gets no index at all, not even a plain ascending one.
                        if (ttlColumn != null && ttl.HasValue)
                        {
                            indexes.Add(new CreateIndexModel<T>(indexKeysBuilder.Ascending(ttlColumn), new CreateIndexOptions() { ExpireAfter = ttl.Value }));
                        }

                        // All ascending and TTL models are sent to the server in one CreateMany
                        // call.
                        indexManager.CreateMany(indexes);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Exception in EntitiesCollectionRef for collection '{collectionName}':\r\n{ex}");
                    }
                });
            }
        }

        /// <summary>
        /// Per-id cache; each entry stores the UTC time it was fetched, compared with the caller's
        /// timeout on read, so stale entries are replaced when next requested rather than evicted.
        /// </summary>
        private ConcurrentDictionary<ID, (DateTime, T)> _cache = new ConcurrentDictionary<ID, (DateTime, T)>();
        /// <summary>
        /// Query cache keyed by match kind, field expression text and value, using the same
        /// timestamp scheme as _cache.
        /// </summary>
        private ConcurrentDictionary<string, (DateTime, List<T>)> _cacheQuery = new ConcurrentDictionary<string, (DateTime, List<T>)>();
        public int MaxBulkItems = 1000;

        public void ClearCache(ID id = default(ID))
        {
            // Dal may be null here; the tenant assertion runs only when it is set.
            Dal?.AssertTenant(nameof(ClearCache));
            // The default ID (0 for int, null for string) means clear everything, so both caches
            // are emptied. Any other id removes only its per-id entry; query results that contain
            // the entity stay until they time out or a full clear.
            if (EqualityComparer<ID>.Default.Equals(id, default(ID)))
            {
                _cache.Clear();
                _cacheQuery.Clear();
            }
            else
            {
                _cache.TryRemove(id, out var val);
            }
        }

        /// <summary>
        /// 将entity 缓存1分钟 除非调用ClearCache,不然大部分时候都应该适用
        /// </summary>
        public T GetCachedById(ID id, int cacheTimeoutSeconds = 60)
        {
            Dal?.AssertTenant(nameof(GetCachedById));
            T entity = default(T);
            if (_cache.TryGetValue(id, out var val))
            {
                // An entry older than cacheTimeoutSeconds is ignored: with the default 60, one
                // stored 61 seconds ago leads to a fresh FindById.
                if ((DateTime.UtcNow - val.Item1).TotalSeconds < cacheTimeoutSeconds)
                {
                    entity = val.Item2;
                }
            }
            // A null from FindById is not cached, so repeated lookups of a missing id each reach
            // the database.
            if (entity == null)
            {
                entity = FindById(id);
                if (entity != null)
                {
                    // Overwrites any stale entry with the new fetch time.
                    _cache[id] = (DateTime.UtcNow, entity);
                }
            }
            return entity;
        }

        /// <summary>
        /// 将entity 缓存1分钟 除非调用ClearCache,不然大部分时候都应该适用
        /// </summary>
        public List<T> GetCachedByField<TField>(Expression<Func<T, TField>> field, TField value, int cacheTimeoutSeconds = 60)
        {
            Dal?.AssertTenant(nameof(GetCachedByField));
            List<T> entities = null;
            // The cache key holds the field and the kind of match as well as the value, so other
            // fields and regex lookups with the same text keep their own entries.
            var cacheKey = "eq|" + field + "|" + value;
            if (_cacheQuery.TryGetValue(cacheKey, out var val))
            {
                if ((DateTime.UtcNow - val.Item1).TotalSeconds < cacheTimeoutSeconds)
                {
                    // The cached list instance itself is returned, so every caller within the
                    // timeout shares it and changes made to it show up in later hits.
                    entities = val.Item2;
                }
            }
            if (entities == null)
            {
                // Misses and expired entries run an equality query on the field and store the full
                // result list.
                entities = _collection.Find(Builders<T>.Filter.Eq(field, value)).ToList();
                if (entities != null)
                {
                    _cacheQuery[cacheKey] = (DateTime.UtcNow, entities);
                }
            }
            return entities;
        }


        /// <summary>
        /// Same caching scheme as GetCachedByField, but the value is a regular expression pattern
        /// matched against the field, kept under its own "regex|" key prefix.
        /// </summary>
        public List<T> GetCachedByFieldRegex(Expression<Func<T, object>> field, string value, int cacheTimeoutSeconds = 60)
        {
            Dal?.AssertTenant(nameof(GetCachedByFieldRegex));
            List<T> entities = null;
            var cacheKey = "regex|" + field + "|" + value;
            if (_cacheQuery.TryGetValue(cacheKey, out var val))
            {
                if ((DateTime.UtcNow - val.Item1).TotalSeconds < cacheTimeoutSeconds)
                {
                    entities = val.Item2;
                }
            }
            if (entities == null)
            {
                // The value is used as a pattern with no options, so characters such as '.' or '*'
                // act as regex operators and matching is case-sensitive.
                entities = _collection.Find(Builders<T>.Filter.Regex(field, new BsonRegularExpression(value))).ToList();
                if (entities != null)
                {
                    _cacheQuery[cacheKey] = (DateTime.UtcNow, entities);
                }
            }
            return entities;
        }

        /// <summary>
        /// Same as the three-argument overload with no opened callback.
        /// </summary>
        public void StartChangeStream(BaseMongoDal.ChangeStreamEventFunc<T> changeStreamCallback, MongoChangeStreamParams changeStreamParams)
        {
            StartChangeStream(changeStreamCallback, changeStreamParams, null);
        }

        public void StartChangeStream(BaseMongoDal.ChangeStreamEventFunc<T> changeStreamCallback, MongoChangeStreamParams changeStreamParams, Action<bool> onChangeStreamOpened)
        {
            // The loop gets the dal's cancellation token, so cancelling that source reaches every
            // stream started through the same dal.
            BaseMongoDal.StartChangeStreamLoop(_collection, changeStreamCallback, changeStreamParams, Dal.ChangeStreamCancellationTokenSource.Token, onChangeStreamOpened);
        }

        public string Name { get; private set; }
        public string EntityName { get; private set; }
        /// <summary>
        /// Each read asserts the tenant when Dal is set; the query, update and audit helpers all go
        /// through this getter.
        /// </summary>
        protected internal IMongoCollection<T> _collection
        {
            get
            {
                Dal?.AssertTenant(nameof(_collection));
                return _collectionValue;
            }
            set { _collectionValue = value; }
        }

        protected internal BaseMongoDal Dal { get; private set; }
        public bool PersistCreatedOnDate { get; set; }

        /// <summary>
        /// Binds the wrapper to the named collection of the dal's database and records T's type
        /// name for audit entries.
        /// </summary>
        public MongoCollectionEx(string collectionName, BaseMongoDal dal, Action<IMongoCollection<T>> onCreateCollection = null, bool persistCreatedOnDate = false)
        {
            Name = collectionName;
            EntityName = typeof(T).Name;
            Dal = dal;
            PersistCreatedOnDate = persistCreatedOnDate;
            // dal must not be null, since its database is read here.
            _collection = Dal._database.GetCollection<T>(collectionName);
            _onCreateCollection = onCreateCollection;
            // The callback runs on a thread-pool task, so nothing orders it against the first
            // reads or writes on the collection, and its exceptions are not observed here.
            Task.Run(() =>
            {
                onCreateCollection?.Invoke(_collection);
            });
        }

        public virtual IMongoCollection<T> GetCollection()
        {
            // The call is counted only when the dal has a metrics manager; InitEntitiesCollection
            // also obtains the collection through here.
            Dal.MetricsRecordsManager?.AddMetric(Name, Dal.DatabaseName + "_GetCollection", "callsCount", 1);
            return _collection;
        }

        public virtual IQueryable<T> AsQueryable(AggregateOptions aggregateOptions = null)
        {
            Dal.MetricsRecordsManager?.AddMetric(Name, Dal.DatabaseName + "_AsQueryable", "callsCount", 1);
            // Query translation is left to the driver's LINQ provider; the options apply to the
            // aggregation it runs.
            return _collection.AsQueryable(aggregateOptions);
        }

        public virtual IQueryable<TDt> AsQueryable<TDt>(AggregateOptions aggregateOptions = null)
        {
            Dal.MetricsRecordsManager?.AddMetric(Name, Dal.DatabaseName + "_AsQueryable", "callsCount", 1);
            // OfType narrows the query to documents of TDt through the driver's LINQ type
            // filtering.
            return _collection.AsQueryable(aggregateOptions).OfType<TDt>();
        }

        public long Count(Expression<Func<T, bool>> whereExpression)
        {
            // Counts matching documents on the server; no metric is recorded.
            return _collection.CountDocuments(whereExpression);
        }

        virtual public async Task<T> FindByIdAsync(ID id)
        {
            // The driver translates the Id equality into a server filter; default(T) comes back
            // when nothing matches.
            return await _collection.Find(x => x.Id.Equals(id)).FirstOrDefaultAsync();
        }

        public UpdateResult Touch<TD>(Expression<Func<T, bool>> whereExpression)
        {
            // Returns null without touching the database unless TD implements IEntityUpdatedOn.
            if (!typeof(IEntityUpdatedOn).GetTypeInfo().IsAssignableFrom(typeof(TD)))
            {
                return null;
            }
            UpdateDefinition<T> updateOnDefinition = Builders<T>.Update.Set(x => ((IEntityUpdatedOn)x).UpdatedOn, DateTime.UtcNow);
            UpdateOptions updateOptions = new UpdateOptions { IsUpsert = false };
            // Only the first matching document gets a new UpdatedOn, and no audit entry is
            // written.
            return _collection.UpdateOne(Builders<T>.Filter.Where(whereExpression), updateOnDefinition, updateOptions);
        }


        /// <summary>
        /// Audit and result handling are in HandleReplaceOneWithOptinalAudit, which reads
        /// replaceOptions.IsUpsert when auditing, so replaceOptions must be non-null then.
        /// </summary>
        virtual public ReplaceOneResult ReplaceDocument(Expression<Func<T, bool>> whereExpression, T newDocument, ReplaceOptions replaceOptions, UpdateOptionsEx updateOptionsEx = null)
        {
            return HandleReplaceOneWithOptinalAudit(_collection, whereExpression, newDocument, AuditDbAction.ReplaceDocument,
                replaceOptions, updateOptionsEx);
        }

        virtual public ReplaceOneResult ReplaceDocument<TDt>(Expression<Func<TDt, bool>> whereExpression, TDt newDocument, ReplaceOptions replaceOptions, UpdateOptionsEx updateOptionsEx = null) where TDt : T
        {
            // Runs against the OfType view so the filter and replacement are typed as the derived
            // entity.
            return HandleReplaceOneWithOptinalAudit(_collection.OfType<TDt>(), whereExpression, newDocument, AuditDbAction.ReplaceDocument,
                replaceOptions, updateOptionsEx);
        }

        virtual public UpdateResult UpdateField<TField>(Expression<Func<T, bool>> whereExpression, Expression<Func<T, TField>> field, TField value, UpdateOptionsEx updateOptionsEx = null)
        {
            UpdateDefinition<T> updateDefinition = Builders<T>.Update.Set(field, value);
            // Upsert is always off in this overload, whatever updateOptionsEx says.
            UpdateOptions updateOptions = new UpdateOptions { IsUpsert = false };
            if (updateOptionsEx == null || !updateOptionsEx.SkipHandleEntitiesBeforeUpdate)
            {
                // Stamping happens here because HandleUpdateOneWithOptinalAudit does not stamp on
                // its own.
                HandleEntityBeforeUpdate(updateOptionsEx?.AuditInfo, ref updateDefinition);
            }
            Dal.MetricsRecordsManager?.AddMetric(Name, Dal.DatabaseName + "_Update", "callsCount", 1);
            return HandleUpdateOneWithOptinalAudit(_collection, whereExpression, field, value, AuditDbAction.UpdateField, updateDefinition,
                updateOptions, updateOptionsEx);
        }

        virtual public UpdateResult UpdateField<TDt, TField>(Expression<Func<TDt, bool>> whereExpression, Expression<Func<TDt, TField>> field, TField value, UpdateOptionsEx updateOptionsEx = null) where TDt : T
        {
            UpdateDefinition<TDt> updateDefinition = Builders<TDt>.Update.Set(field, value);
            // Unlike the T overload, this one honours updateOptionsEx.IsUpsert.
            UpdateOptions updateOptions = new UpdateOptions { IsUpsert = updateOptionsEx?.IsUpsert ?? false };
            if (updateOptionsEx == null || !updateOptionsEx.SkipHandleEntitiesBeforeUpdate)
            {
                HandleEntityBeforeUpdate(updateOptionsEx?.AuditInfo, ref updateDefinition);
            }
            Dal.MetricsRecordsManager?.AddMetric(Name, Dal.DatabaseName + "_Update", "callsCount", 1);
            return HandleUpdateOneWithOptinalAudit(_collection.OfType<TDt>(), whereExpression, field, value, AuditDbAction.UpdateField, updateDefinition,
                updateOptions, updateOptionsEx);
        }

        virtual public UpdateResult AddToSet<TField>(Expression<Func<T, bool>> whereExpression, Expression<Func<T, IEnumerable<TField>>> field, TField value,
            UpdateOptionsEx updateOptionsEx = null)
        {
            var updateOptions = new UpdateOptions { IsUpsert = updateOptionsEx?.IsUpsert ?? false };
            // CreateDefinition returns a Set only for an upsert whose first match lacks the array;
            // otherwise, including every non-upsert call, the plain AddToSet is used.
            var updateDefinition = CreateDefinition<TField>(whereExpression, field, value, updateOptions) ?? Builders<T>.Update.AddToSet(field, value);
            if (updateOptionsEx == null || !updateOptionsEx.SkipHandleEntitiesBeforeUpdate)
            {
                HandleEntityBeforeUpdate(updateOptionsEx?.AuditInfo, ref updateDefinition);
            }
            return HandleUpdateOneWithOptinalAudit(_collection, whereExpression, field, value, AuditDbAction.AddToSet, updateDefinition, updateOptions,
                updateOptionsEx);
        }

        virtual public UpdateResult AddToSet<TDt, TField>(Expression<Func<TDt, bool>> whereExpression, Expression<Func<TDt, IEnumerable<TField>>> field, TField value,
            UpdateOptionsEx updateOptionsEx = null) where TDt : T
        {
            var updateOptions = new UpdateOptions { IsUpsert = updateOptionsEx?.IsUpsert ?? false };
            // Derived-type twin of the overload above, with the array check done on the OfType
            // view.
            var updateDefinition = CreateDefinition(whereExpression, field, value, updateOptions) ?? Builders<TDt>.Update.AddToSet(field, value);
            if (updateOptionsEx == null || !updateOptionsEx.SkipHandleEntitiesBeforeUpdate)
            {
                HandleEntityBeforeUpdate(updateOptionsEx?.AuditInfo, ref updateDefinition);
            }

            return HandleUpdateOneWithOptinalAudit(_collection.OfType<TDt>(), whereExpression, field, value, AuditDbAction.AddToSet, updateDefinition, updateOptions,
                updateOptionsEx);
        }

        virtual public UpdateResult Push<TField>(Expression<Func<T, bool>> whereExpression, Expression<Func<T, IEnumerable<TField>>> field, TField value,
            UpdateOptionsEx updateOptionsEx = null)
        {
            var updateOptions = new UpdateOptions { IsUpsert = updateOptionsEx?.IsUpsert ?? false };
            // Push appends even when the value is already in the array, unlike AddToSet; the
            // upsert special case is the same.
            var updateDefinition = CreateDefinition<TField>(whereExpression, field, value, updateOptions) ?? Builders<T>.Update.Push(field, value);
            if (updateOptionsEx == null || !updateOptionsEx.SkipHandleEntitiesBeforeUpdate)
            {
                HandleEntityBeforeUpdate(updateOptionsEx?.AuditInfo, ref updateDefinition);
            }

            return HandleUpdateOneWithOptinalAudit(_collection, whereExpression, field, value, AuditDbAction.Push, updateDefinition, updateOptions,
                updateOptionsEx);
        }

        virtual public UpdateResult Push<DT, TField>(Expression<Func<DT, bool>> whereExpression, Expression<Func<DT, IEnumerable<TField>>> field, TField value,
            UpdateOptionsEx updateOptionsEx = null) where DT : T
        {
            var updateOptions = new UpdateOptions { IsUpsert = updateOptionsEx?.IsUpsert ?? false };
            var updateDefinition = CreateDefinition(whereExpression, field, value, updateOptions) ?? Builders<DT>.Update.Push(field, value);
            if (updateOptionsEx == null || !updateOptionsEx.SkipHandleEntitiesBeforeUpdate)
            {
                HandleEntityBeforeUpdate(updateOptionsEx?.AuditInfo, ref updateDefinition);
            }

            return HandleUpdateOneWithOptinalAudit(_collection.OfType<DT>(), whereExpression, field, value, AuditDbAction.Push, updateDefinition, updateOptions,
                updateOptionsEx);
        }

        virtual public UpdateResult UpdateFieldMany<TField>(Expression<Func<T, bool>> whereExpression, Expression<Func<T, TField>> field, TField value, UpdateOptionsEx updateOptionsEx = null,
            UpdateDefinition<T> updateDefinitionEx = null, AuditDbAction auditAction = AuditDbAction.UpdateField)
        {
            // A caller-supplied updateDefinitionEx replaces the Set entirely, but field and value
            // are still what the audit entries record.
            UpdateDefinition<T> updateDefinition = updateDefinitionEx ?? Builders<T>.Update.Set(field, value);
            UpdateOptions updateOptions = new UpdateOptions { IsUpsert = updateOptionsEx?.IsUpsert ?? false };
            // Stamping is done inside HandleUpdateManyRecordsWithOptinalAudit, unlike the
            // single-document paths.
            return HandleUpdateManyRecordsWithOptinalAudit(_collection, whereExpression, field, value, auditAction, updateDefinition,
                updateOptions, updateOptionsEx);
        }

        virtual public UpdateResult UpdateFieldMany<DT, TField>(Expression<Func<DT, bool>> whereExpression, Expression<Func<DT, TField>> field, TField value,
            UpdateOptionsEx updateOptionsEx = null, UpdateDefinition<DT> updateDefinitionEx = null, AuditDbAction auditAction = AuditDbAction.UpdateField) where DT : T
        {
            UpdateDefinition<DT> updateDefinition = updateDefinitionEx ?? Builders<DT>.Update.Set(field, value);
            UpdateOptions updateOptions = new UpdateOptions { IsUpsert = updateOptionsEx?.IsUpsert ?? false };
            Dal.MetricsRecordsManager?.AddMetric(Name, Dal.DatabaseName + "_Update", "callsCount", 1);
            return HandleUpdateManyRecordsWithOptinalAudit(_collection.OfType<DT>(), whereExpression, field, value, auditAction, updateDefinition,
                updateOptions, updateOptionsEx);
        }

        virtual public UpdateResult IncField<TField>(Expression<Func<T, bool>> whereExpression, Expression<Func<T, TField>> field, TField value, UpdateOptionsEx updateOptionsEx = null)
        {
            // Inc adds value to the stored field; on the audit path GetUpdatedFieldsData adds the
            // old value to an int increment so the logged after-value is the total.
            var updateDefinition = Builders<T>.Update.Inc(field, value);
            UpdateOptions updateOptions = new UpdateOptions { IsUpsert = false };
            // Stamping always runs here with no audit info, so only UpdatedOn is added and
            // SkipHandleEntitiesBeforeUpdate has no effect.
            HandleEntityBeforeUpdate(null, ref updateDefinition);
            return HandleUpdateOneWithOptinalAudit(_collection, whereExpression, field, value, AuditDbAction.IncField, updateDefinition, updateOptions, updateOptionsEx);
        }

        virtual public UpdateResult IncField<DT, TField>(Expression<Func<DT, bool>> whereExpression, Expression<Func<DT, TField>> field, TField value, UpdateOptionsEx updateOptionsEx = null) where DT : T
        {
            var updateDefinition = Builders<DT>.Update.Inc(field, value);
            UpdateOptions updateOptions = new UpdateOptions { IsUpsert = false };
            HandleEntityBeforeUpdate(null, ref updateDefinition);
            return HandleUpdateOneWithOptinalAudit(_collection.OfType<DT>(), whereExpression, field, value, AuditDbAction.IncField, updateDefinition, updateOptions,
                updateOptionsEx);
        }

        virtual public void DropCreate()
        {
            // Dropping removes all documents and indexes; only the stored creation callback runs
            // again, in the background, so indexes built by InitEntitiesCollection's own task are
            // not rebuilt. The id and query caches are left as they were.
            Dal._database.DropCollection(Name);
            _collection = Dal._database.GetCollection<T>(Name);
            Task.Run(() =>
            {
                _onCreateCollection?.Invoke(_collection);
            });
        }

        public DeleteResult HardDeleteByQuery(Expression<Func<T, bool>> whereExpression, UpdateOptionsEx updateOptionsEx = null)
        {
            var filter = Builders<T>.Filter.Where(whereExpression);

            // Auditing needs both a configured audit log and audit info; when either is missing
            // the delete runs without reading any documents first.
            if (BaseMongoDal.DbAuditLog != null && updateOptionsEx?.AuditInfo != null)
            {
                // Every matching document is loaded to record its full content, so the whole
                // result set is read before anything is deleted.
                var documentsToDelete = _collection.Find(filter).ToList();
                var auditLogs = new List<AuditLogInfo>();
                foreach (var document in documentsToDelete)
                {
                    // Only int and string ids yield a RecordId; other id types leave it null.
                    var id = (document as IEntityWithId<int>)?.Id.ToString() ?? (document as IEntityWithId<string>)?.Id;
                    var auditLog = new AuditLogInfo
                    {
                        DataBaseName = Dal.DatabaseName,
                        CollectionName = Name,
                        EntityName = this.EntityName,
                        RecordId = id,
                        Action = AuditDbAction.DeleteDocument,
                        AuditUserInfo = updateOptionsEx.AuditInfo,
                        DataBefore = document.SerializeDocument(),
                        DataAfter = null,
                        DataDiff = null,
                        FieldName = null,
                        Caller = String.Join("; ", BaseMongoDal.GetCallingMethodNames(5))
                    };
                    // All entries share the one AuditUserInfo object, so its Time ends as the
                    // value set in the last iteration.
                    auditLog.AuditUserInfo.Time = DateTime.UtcNow;
                    auditLogs.Add(auditLog);
                }
                // Audit records are saved before DeleteMany runs.
                BaseMongoDal.DbAuditLog.SaveAuditBulkRecords(auditLogs);
            }

            return _collection.DeleteMany(filter);
        }
        /// <summary>
        /// ref is needed because Set returns a new combined definition instead of changing the old
        /// one. Audit info gets its Time stamped and is written whole under the AuditUserInfo field
        /// only when DT implements IEntityAudit; UpdatedOn is set whenever DT implements
        /// IEntityUpdatedOn, whether or not audit info was given.
        /// </summary>
        protected void HandleEntityBeforeUpdate<DT>(AuditUserInfo auditUserInfo, ref UpdateDefinition<DT> updateDefinition)
        {
            if (typeof(IEntityAudit).GetTypeInfo().IsAssignableFrom(typeof(DT)) && auditUserInfo != null)
            {
                auditUserInfo.Time = DateTime.UtcNow;
                updateDefinition = updateDefinition.Set<DT, AuditUserInfo>(nameof(IEntityAudit.AuditUserInfo), auditUserInfo);
            }
            if (typeof(IEntityUpdatedOn).GetTypeInfo().IsAssignableFrom(typeof(DT)))
            {
                updateDefinition = updateDefinition.Set(x => ((IEntityUpdatedOn)x).UpdatedOn, DateTime.UtcNow);
            }
        }
        /// <summary>
        /// CreatedOn is filled only while it is still default, so an existing value is kept;
        /// UpdatedOn is always reset, and the entity's own BeforeSaveAction runs last and sees both
        /// dates.
        /// </summary>
        protected virtual void HandleEntityBeforeSave(T entity)
        {
            if (entity is IEntityCreatedOn entityCreatedOn)
            {
                if (entityCreatedOn.CreatedOn == default(DateTime))
                {
                    entityCreatedOn.CreatedOn = DateTime.UtcNow;
                }
            }
            if (entity is IEntityUpdatedOn entityUpdatedOn)
            {
                entityUpdatedOn.UpdatedOn = DateTime.UtcNow;
            }
            if (entity is IEntityWithBeforeSaveAction entityWithBeforeSaveAction)
            {
                entityWithBeforeSaveAction.BeforeSaveAction();
            }
        }

        /// <summary>
        /// Applies HandleEntityBeforeSave to each entity in list order; a null list throws when
        /// enumerated.
        /// </summary>
        protected void HandleEntitiesBeforeSave(List<T> entities)
        {
            foreach (var entity in entities)
            {
                HandleEntityBeforeSave(entity);
            }
        }

        /// <summary>
        /// Copies the stored CreatedOn of documents that already exist into the incoming entities,
        /// so writing them again does not replace their original creation time. Does nothing unless
        /// PersistCreatedOnDate is on, T implements IEntityCreatedOn and the list has entries.
        /// </summary>
        protected internal async Task HandlePersistCreatedOnDate(List<T> entities)
        {
            if (!PersistCreatedOnDate || !typeof(IEntityCreatedOn).IsAssignableFrom(typeof(T)) || entities == null || !entities.Any())
            {
                return;
            }
            var entitiesWithCreatedOn = entities.OfType<IEntityCreatedOn>().Cast<T>().ToList();

            if (entitiesWithCreatedOn == null || !entitiesWithCreatedOn.Any())
            {
                return;
            }
            // Ids are looked up in batches, 100000 being the size passed to the split, so each
            // Find carries a bounded Contains list.
            var batches = CollectionsUtils.Split(entitiesWithCreatedOn, 100000);

            foreach (var batch in batches)
            {
                var ids = batch.Select(x => x.Id).ToList();

                var existingEntities = await _collection.Find(x => ids.Contains(x.Id)).ToListAsync();

                if (existingEntities != null && existingEntities.Any())
                {
                    var existingEntitiesDict = existingEntities.ToDictionary(x => x.Id);
                    foreach (var entity in batch)
                    {
                        // Entities with a null Id or no stored document keep the CreatedOn they
                        // arrived with.
                        if (entity.Id != null && existingEntitiesDict.TryGetValue(entity.Id, out var existingEntity))
                        {
                            ((IEntityCreatedOn)entity).CreatedOn = ((IEntityCreatedOn)existingEntity).CreatedOn;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches properties by name: each TPartial property that T also has, except Id, becomes a
        /// Set on the document with the partial's Id. Null values are written as null too, and no
        /// stamping or auditing is applied.
        /// </summary>
        protected UpdateResult BaseUpdateFieldsByPartialEntity<TPartial, T1>(TPartial partialEntity) where TPartial : IEntityWithId<T1>
        {
            var partialProps = BaseMongoDal.GetPropertyInfoMap(typeof(TPartial));
            var entityProps = BaseMongoDal.GetPropertyInfoMap(typeof(T));
            var updates = new List<UpdateDefinition<T>>();
            foreach (var propInfo in partialProps.Values)
            {
                if (propInfo.Name == nameof(IEntityWithId<T1>.Id) || !entityProps.ContainsKey(propInfo.Name))
                {
                    continue;
                }
                updates.Add(Builders<T>.Update.Set<object>(propInfo.Name, propInfo.GetValue(partialEntity)));
            }
            // Only one document is updated and upsert is off, so an unknown Id changes nothing.
            return _collection.UpdateOne(Builders<T>.Filter.Eq(nameof(IEntityWithId<T1>.Id), partialEntity.Id), Builders<T>.Update.Combine(updates), new UpdateOptions { IsUpsert = false });
        }

        protected void CheckLicense()
        {
            LicenseStatus status;
            // Throws with the status text when the dal's license check fails.
            if (!Dal.CheckLicense(out status))
                throw new Exception($"License check failed: {status}");
        }

        /// <summary>
        /// Builds single-field snapshots for the audit log. Example for IncField on an int field
        /// Count with stored 3 and value 5: the new value becomes 8, dataBefore wraps the
        /// serialized 3 and dataAfter the serialized 8 under the key Count, and dataDiff comes from
        /// JsonUtils.CompareJsons.
        /// </summary>
        internal (string fieldName, string dataBefore, string dataAfter, string dataDiff) GetUpdatedFieldsData<S1, S2>(LambdaExpression fieldExpression, S1 oldDocument,
            S2 newValue, AuditDbAction auditAction)
        {
            // Lambdas that convert the member, as x => (object)x.Count does for a value type, are
            // not MemberExpressions and yield empty data with this message as the diff.
            if (!(fieldExpression.Body is MemberExpression memberExpression))
            {
                return (string.Empty, string.Empty, string.Empty, "The field expression must be a member expression (i.e., a property access).");
            }

            var fieldName = memberExpression.Member.Name;

            // The old value is read from the Newtonsoft JSON form of the document, so the lookup
            // uses the JSON property name, which matches the member name unless it is renamed for
            // JSON.
            var oldValue = oldDocument == null ? null : JObject.FromObject(oldDocument)?.Properties()?.FirstOrDefault(prop => prop.Name == fieldName)?.Value;
            // Only int increments are totalled; other numeric types log the increment itself as
            // the after-value.
            if (auditAction == AuditDbAction.IncField && typeof(S2) == typeof(int) && oldValue != null && oldValue.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
            {
                newValue = (S2)(object)((int)(object)newValue! + oldValue.ToObject<int>());
            }

            var dataBefore = $"{{\"{fieldName}\": {(oldValue.SerializeDocument() ?? "null")} }}";
            var dataAfter = $"{{\"{fieldName}\": {(newValue.SerializeDocument() ?? "null")} }}";
            var dataDiff = JsonUtils.CompareJsons(dataBefore, dataAfter);
            return (fieldName, dataBefore, dataAfter, dataDiff?.ToString());
        }

        /// <summary>
        /// Reads the matching documents, writes one audit entry per document with its own
        /// before-value, then runs UpdateMany. Audit info comes from value when it is an
        /// IEntityAudit, else from updateOptionsEx.
        /// </summary>
        private UpdateResult HandleUpdateManyRecordsWithOptinalAudit<TDt, TField>(IMongoCollection<TDt> collection, Expression<Func<TDt, bool>> whereExpression,
            LambdaExpression fieldExpression, TField value, AuditDbAction auditAction, UpdateDefinition<TDt> updateDefinition,
            UpdateOptions updateOptions, UpdateOptionsEx updateOptionsEx = null) where TDt : T
        {
            var filter = Builders<TDt>.Filter.Where(whereExpression);

            if (updateOptionsEx == null || !updateOptionsEx.SkipHandleEntitiesBeforeUpdate)
            {
                this.HandleEntityBeforeUpdate(updateOptionsEx?.AuditInfo, ref updateDefinition);
            }

            var auditUserInfo = (value as IEntityAudit)?.AuditUserInfo ?? updateOptionsEx?.AuditInfo;

            if (BaseMongoDal.DbAuditLog != null && auditUserInfo != null)
            {
                // This Find uses the same filter as the later UpdateMany, giving each entry that
                // document's pre-update state.
                var documentsToBeUpdated = collection.Find(filter).ToList();
                var auditLogs = new List<AuditLogInfo>();
                foreach (var document in documentsToBeUpdated)
                {
                    var id = (document as IEntityWithId<int>)?.Id.ToString() ?? (document as IEntityWithId<string>)?.Id;
                    var data = this.GetUpdatedFieldsData(fieldExpression, document, value, auditAction);
                    var auditLog = new AuditLogInfo
                    {
                        DataBaseName = Dal.DatabaseName,
                        CollectionName = Name,
                        EntityName = this.EntityName,
                        RecordId = id,
                        Action = auditAction,
                        AuditUserInfo = auditUserInfo,
                        DataBefore = data.dataBefore,
                        DataAfter = data.dataAfter,
                        DataDiff = data.dataDiff,
                        FieldName = data.fieldName,
                        Caller = String.Join("; ", BaseMongoDal.GetCallingMethodNames(5))
                    };
                    // The entries share the one AuditUserInfo object, so its Time ends as the last
                    // value set.
                    auditLog.AuditUserInfo.Time = DateTime.UtcNow;
                    auditLogs.Add(auditLog);
                }
                BaseMongoDal.DbAuditLog.SaveAuditBulkRecords(auditLogs);
            }

            // The driver's own result is returned whether or not auditing ran.
            return collection.UpdateMany(filter, updateDefinition, updateOptions);
        }

        /// <summary>
        /// With auditing, replaces the first match and logs the full before and after documents
        /// with their diff; without it, issues a plain ReplaceOne.
        /// </summary>
        private ReplaceOneResult HandleReplaceOneWithOptinalAudit<TDt>(IMongoCollection<TDt> collection, Expression<Func<TDt, bool>> whereExpression,
            TDt newDocuemnt, AuditDbAction auditAction, ReplaceOptions replaceOptions, UpdateOptionsEx updateOptionsEx = null) where TDt : T
        {
            var filter = Builders<TDt>.Filter.Where(whereExpression);

            var auditUserInfo = (newDocuemnt as IEntityAudit)?.AuditUserInfo ?? updateOptionsEx?.AuditInfo;

            if (BaseMongoDal.DbAuditLog != null && auditUserInfo != null)
            {
                // FindOneAndReplace writes and returns the pre-replace document in one call, so no
                // extra read is needed; it returns null when nothing matched, including an upsert
                // that inserts.
                var document = collection.FindOneAndReplace(filter, newDocuemnt, new FindOneAndReplaceOptions<TDt> { IsUpsert = replaceOptions.IsUpsert, ReturnDocument = ReturnDocument.Before });

                var id = (document as IEntityWithId<int>)?.Id.ToString() ?? (document as IEntityWithId<string>)?.Id;
                var auditLog = new AuditLogInfo
                {
                    DataBaseName = Dal.DatabaseName,
                    CollectionName = Name,
                    EntityName = this.EntityName,
                    RecordId = id,
                    Action = auditAction,
                    AuditUserInfo = auditUserInfo,
                    DataBefore = document.SerializeDocument(),
                    DataAfter = newDocuemnt.SerializeDocument(),
                    FieldName = null,
                    Caller = String.Join("; ", BaseMongoDal.GetCallingMethodNames(5))
                };
                auditLog.DataDiff = JsonUtils.CompareJsons(auditLog.DataBefore, auditLog.DataAfter)?.ToString();
                auditLog.AuditUserInfo.Time = DateTime.UtcNow;
                BaseMongoDal.DbAuditLog.SaveAuditRecord(auditLog);

                var count = document != null ? 1 : 0;
                // The result is built by hand: 1 matched and modified when a document existed,
                // else 0, and no upserted id even when an insert happened.
                return new ReplaceOneResult.Acknowledged(count, count, null);
            }

            // Without auditing the caller's options go straight to ReplaceOne.
            return collection.ReplaceOne(filter, newDocuemnt, replaceOptions);
        }

        /// <summary>
        /// Updates the first match; with auditing it does so through FindOneAndUpdate and logs the
        /// changed field's before and after values.
        /// </summary>
        private UpdateResult HandleUpdateOneWithOptinalAudit<TDt, TField>(IMongoCollection<TDt> collection, Expression<Func<TDt, bool>> whereExpression,
            LambdaExpression fieldExpression, TField value, AuditDbAction auditAction, UpdateDefinition<TDt> updateDefinition,
            UpdateOptions updateOptions, UpdateOptionsEx updateOptionsEx = null) where TDt : T
        {
            var filter = Builders<TDt>.Filter.Where(whereExpression);

            var auditUserInfo = ((value as IEntityAudit)?.AuditUserInfo) ?? updateOptionsEx?.AuditInfo;

            if (BaseMongoDal.DbAuditLog != null && auditUserInfo != null)
            {
                // ReturnDocument.Before gives the pre-update document from the same call that
                // applies the update; it is null when nothing matched.
                var document = collection.FindOneAndUpdate(filter, updateDefinition, new FindOneAndUpdateOptions<TDt> { IsUpsert = updateOptions.IsUpsert, ReturnDocument = ReturnDocument.Before });

                var id = (document as IEntityWithId<int>)?.Id.ToString() ?? (document as IEntityWithId<string>)?.Id;
                // The field expression and value, not the update definition, determine the logged
                // before and after data.
                var data = this.GetUpdatedFieldsData(fieldExpression, document, value, auditAction);
                var auditLog = new AuditLogInfo
                {
                    DataBaseName = Dal.DatabaseName,
                    CollectionName = Name,
                    EntityName = this.EntityName,
                    RecordId = id,
                    Action = auditAction,
                    AuditUserInfo = auditUserInfo,
                    DataBefore = data.dataBefore,
                    DataAfter = data.dataAfter,
                    DataDiff = data.dataDiff,
                    FieldName = data.fieldName,
                    Caller = String.Join("; ", BaseMongoDal.GetCallingMethodNames(5))
                };
                auditLog.AuditUserInfo.Time = DateTime.UtcNow;
                BaseMongoDal.DbAuditLog.SaveAuditRecord(auditLog);

                var count = document != null ? 1 : 0;
                // Same hand-built result as the replace path: 1 or 0 matched and modified, with no
                // upserted id.
                return new UpdateResult.Acknowledged(count, count, null);
            }

            return collection.UpdateOne(filter, updateDefinition, updateOptions);
        }

        /// <summary>
        /// Replaces the document with the entity's Id, auditing the whole before and after
        /// documents when audit info is available; it does no stamping itself.
        /// </summary>
        protected ReplaceOneResult HandleSaveOneWithOptinalAudit<TDt>(IMongoCollection<TDt> collection, TDt newEntity, ReplaceOptions replaceOptions,
            UpdateOptionsEx updateOptionsEx) where TDt : IEntityWithId<ID>
        {
            var auditUserInfo = ((newEntity as IEntityAudit)?.AuditUserInfo) ?? updateOptionsEx?.AuditInfo;

            if (BaseMongoDal.DbAuditLog != null && auditUserInfo != null)
            {
                var document = collection.FindOneAndReplace(x => x.Id.Equals(newEntity.Id), newEntity, new FindOneAndReplaceOptions<TDt> { IsUpsert = replaceOptions.IsUpsert, ReturnDocument = ReturnDocument.Before });

                AuditLogInfo auditLog = new AuditLogInfo
                {
                    DataBaseName = Dal.DatabaseName,
                    CollectionName = Name,
                    EntityName = this.EntityName,
                    RecordId = newEntity.Id.ToString(),
                    Action = AuditDbAction.SaveOne,
                    AuditUserInfo = auditUserInfo,
                    DataBefore = document.SerializeDocument(),
                    DataAfter = newEntity.SerializeDocument(),
                    FieldName = null,
                    Caller = String.Join("; ", BaseMongoDal.GetCallingMethodNames(5))
                };
                // The diff is computed only when both snapshots are non-null.
                if (auditLog.DataBefore != null && auditLog.DataAfter != null)
                {
                    auditLog.DataDiff = JsonUtils.CompareJsons(auditLog.DataBefore, auditLog.DataAfter)?.ToString();
                }
                auditLog.AuditUserInfo.Time = DateTime.UtcNow;
                BaseMongoDal.DbAuditLog.SaveAuditRecord(auditLog);

                var count = document != null ? 1 : 0;
                return new ReplaceOneResult.Acknowledged(count, count, null);
            }

            // Without auditing this is a plain ReplaceOne filtered on the entity's Id.
            return collection.ReplaceOne(x => x.Id.Equals(newEntity.Id), newEntity, replaceOptions);
        }

        private UpdateDefinition<T> CreateDefinition<TField>(Expression<Func<T, bool>> whereExpression, Expression<Func<T, IEnumerable<TField>>> field, TField value,
            UpdateOptions updateOptions)
        {
            // With upsert, a plain AddToSet or Push on a document that does not match yet would be
            // applied to the upserted document; when no matching document has the array, the array
            // is set to a one-element list instead. When the filter matches more than one document,
            // the first one decides, as it is the one the update changes.
            if (updateOptions.IsUpsert)
            {
                // Loads every matching document and applies the compiled field selector in memory;
                // FirstOrDefault then yields the first document's array, null when nothing matches
                // or that array is missing.
                var doc = _collection.Find(whereExpression).ToList().Select(field.Compile()).FirstOrDefault();
                if (doc != null)
                {
                    // Returning null makes the caller fall back to its own AddToSet or Push
                    // definition.
                    return null;
                }
                else
                {
                    return Builders<T>.Update.Set(field, new List<TField> { value });
                }
            }
            return null;
        }

        /// <summary>
        /// Same rule as the T overload, but reads through the OfType view so only documents of the
        /// derived type are checked.
        /// </summary>
        private UpdateDefinition<TDt> CreateDefinition<TDt, TField>(Expression<Func<TDt, bool>> whereExpression, Expression<Func<TDt, IEnumerable<TField>>> field, TField value,
            UpdateOptions updateOptions) where TDt : T
        {
            if (updateOptions.IsUpsert)
            {
                var doc = _collection.OfType<TDt>().Find(whereExpression).ToList().Select(field.Compile()).FirstOrDefault();
                if (doc != null)
                {
                    return null;
                }
                else
                {
                    return Builders<TDt>.Update.Set(field, new List<TField> { value });
                }
            }
            return null;
        }

        /// <summary>
        /// Any audit entry is saved from a FindById read before DeleteOne removes the document.
        /// </summary>
        public DeleteResult HardDelete(ID id, UpdateOptionsEx updateOptionsEx = null)
        {
            AddToAuditLog(id, updateOptionsEx, AuditDbAction.DeleteDocument);
            return _collection.DeleteOne(x => x.Id.Equals(id));
        }

        public UpdateResult SoftDelete(ID id, UpdateOptionsEx updateOptionsEx = null)
        {
            AddToAuditLog(id, updateOptionsEx, AuditDbAction.SoftDeleteDocument);
            // The cast lets the driver address IsDeleted on T; no options are passed on, so upsert
            // is off and the update writes no field-level audit entry of its own, leaving only the
            // one from AddToAuditLog.
            return UpdateField(x => x.Id.Equals(id), x => ((IEntitySoftDeleted)x).IsDeleted, true);
        }

        /// <summary>
        /// Records the full current document as DataBefore with no after-state. Nothing is written
        /// when auditing is off, audit info is missing, or FindById finds no document.
        /// </summary>
        internal void AddToAuditLog(ID id, UpdateOptionsEx updateOptionsEx, AuditDbAction auditAction)
        {
            if (BaseMongoDal.DbAuditLog != null && updateOptionsEx?.AuditInfo != null)
            {
                var doc = FindById(id);
                if (doc != null)
                {
                    var auditLog = new AuditLogInfo
                    {
                        DataBaseName = Dal.DatabaseName,
                        CollectionName = Name,
                        EntityName = typeof(T).Name,
                        RecordId = id.ToString(),
                        Action = auditAction,
                        AuditUserInfo = updateOptionsEx.AuditInfo,
                        DataBefore = doc.SerializeDocument(),
                        DataAfter = null,
                        DataDiff = null,
                        FieldName = null,
                        Caller = String.Join("; ", BaseMongoDal.GetCallingMethodNames(5))
                    };
                    // Stamps Time on the caller's AuditUserInfo object itself, which the caller
                    // still holds.
                    auditLog.AuditUserInfo.Time = DateTime.UtcNow;
                    BaseMongoDal.DbAuditLog.SaveAuditRecord(auditLog);
                }
            }
        }
    }
}
