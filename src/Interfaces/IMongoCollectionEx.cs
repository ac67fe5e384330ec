using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Driver;

namespace BaseDal.Interfaces
{
    /// <summary>
    /// Contract over one collection of T keyed by ID; overloads with a TDt or DT parameter take
    /// expressions over a subtype of T, so one collection can be queried and updated through its
    /// derived record types.
    /// </summary>
    public interface IMongoCollectionEx<T, ID>
    {
        string EntityName { get; }
        string Name { get; }

        /// <summary>
        /// Atomically adds the given value to an array field if it doesn't already exist
        /// </summary>
        /// <typeparam name="TDt">DT class/type to query from and create cursor of</typeparam>
        /// <typeparam name="TField">The field type</typeparam>
        /// <param name="whereExpression">Where query expression</param>
        /// <param name="field">Field</param>
        /// <param name="value">The value to atomically add to the set</param>
        /// <param name="updateOptionsEx">Update Options</param>
        UpdateResult AddToSet<TDt, TField>(
            Expression<Func<TDt, bool>> whereExpression,
            Expression<Func<TDt, IEnumerable<TField>>> field,
            TField value,
            UpdateOptionsEx updateOptionsEx = null) where TDt : T;

        UpdateResult AddToSet<TField>(
            Expression<Func<T, bool>> whereExpression,
            Expression<Func<T, IEnumerable<TField>>> field,
            TField value,
            UpdateOptionsEx updateOptionsEx = null);

        /// <summary>
        /// Creates an IQueryable that executes an aggregation pipeline when it is enumerated.
        /// </summary>
        /// <param name="aggregateOptions">The options.</param>
        IQueryable<T> AsQueryable(AggregateOptions aggregateOptions = null);

        /// <summary>
        /// Creates an IQueryable that executes an aggregation pipeline when it is enumerated.
        /// </summary>
        /// <typeparam name="TDt">DT class/type to query from and create cursor of.</typeparam>
        /// <param name="aggregateOptions">The options.</param>
        IQueryable<TDt> AsQueryable<TDt>(AggregateOptions aggregateOptions = null);

        long Count(Expression<Func<T, bool>> whereExpression);

        /// <summary>
        /// Destructive: the collection is removed and created again, so every record in it is lost.
        /// </summary>
        void DropCreate();

        T FindById(ID id);

        /// <summary>
        /// Unlike FindById, may return a record read up to cacheTimeoutSeconds earlier, so callers
        /// must tolerate stale data; the default keeps entries for 60 seconds.
        /// </summary>
        T GetCachedById(ID id, int cacheTimeoutSeconds = 60);

        IMongoCollection<T> GetCollection();

        /// <summary>
        /// Removes all matching records outright; an expression that matches everything empties the
        /// collection.
        /// </summary>
        DeleteResult HardDeleteByQuery(Expression<Func<T, bool>> whereExpression);

        /// <summary>
        /// Increments the field by value in one atomic update, avoiding the lost updates a
        /// read-modify-write would risk under concurrent writers; a negative value decrements.
        /// </summary>
        UpdateResult IncField<DT, TField>(
                Expression<Func<DT, bool>> whereExpression,
                Expression<Func<DT, TField>> field,
                TField value)
            where DT : T;

        UpdateResult IncField<TField>(
            Expression<Func<T, bool>> whereExpression,
            Expression<Func<T, TField>> field,
            TField value);

        /// <summary>
        /// Unlike AddToSet, appends even when the array already holds the value, so duplicates can
        /// build up.
        /// </summary>
        UpdateResult Push<DT, TField>(
            Expression<Func<DT, bool>> whereExpression,
            Expression<Func<DT, IEnumerable<TField>>> field,
            TField value,
            UpdateOptionsEx updateOptionsEx = null) where DT : T;

        UpdateResult Push<TField>(
            Expression<Func<T, bool>> whereExpression,
            Expression<Func<T, IEnumerable<TField>>> field,
            TField value,
            UpdateOptionsEx updateOptionsEx = null);

        /// <summary>
        /// Changes are delivered to changeStreamCallback; changeStreamParams shapes the stream.
        /// </summary>
        void StartChangeStream(BaseMongoDal.ChangeStreamEventFunc<T> changeStreamCallback, MongoChangeStreamParams changeStreamParams);

        UpdateResult Touch<TD>(Expression<Func<T, bool>> whereExpression);

        UpdateResult UpdateField<TDt, TField>(
                Expression<Func<TDt, bool>> whereExpression,
                Expression<Func<TDt, TField>> field,
                TField value,
                UpdateOptionsEx updateOptionsEx = null)
            where TDt : T;

        UpdateResult UpdateField<TField>(
            Expression<Func<T, bool>> whereExpression,
            Expression<Func<T, TField>> field,
            TField value,
            UpdateOptionsEx updateOptionsEx = null);

        /// <summary>
        /// Applies to every matching record, whereas UpdateField takes the where expression as one
        /// update call for a single field.
        /// </summary>
        UpdateResult UpdateFieldMany<DT, TField>(
                Expression<Func<DT, bool>> whereExpression,
                Expression<Func<DT, TField>> field,
                TField value,
                UpdateOptionsEx updateOptionsEx = null)
            where DT : T;

        UpdateResult UpdateFieldMany<TField>(
            Expression<Func<T, bool>> whereExpression,
            Expression<Func<T, TField>> field,
            TField value,
            UpdateOptionsEx updateOptionsEx = null);
    }
}
