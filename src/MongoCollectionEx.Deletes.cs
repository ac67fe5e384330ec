/*
 * Removes entities from a MongoCollectionEx collection, either by deleting the document outright
 * or by setting its IsDeleted flag. Before either change, both methods call AddToAuditLog. It
 * reads the stored entity and saves a serialized snapshot of it, together with the calling method
 * names, as an audit record.
 */
using System;
using Proline.CommonUtils.BaseEntities;

using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;

namespace BaseDal;
public static class MongoCollectionEx
{
    public static DeleteResult HardDelete<T, ID>(this MongoCollectionEx<T, ID> mongoCollectionEx,
        ID id, UpdateOptionsEx? updateOptionsEx = null)
    where T : IEntityWithId<ID>
    {
        // This must run before DeleteOne, because afterwards FindById would find nothing and the
        // audit would be skipped.
        AddToAuditLog(mongoCollectionEx, id, updateOptionsEx, AuditDbAction.Delete);

        return mongoCollectionEx.GetCollection().DeleteOne(x => x.Id!.Equals(id));
    }

    public static UpdateResult SoftDelete<T, ID>(this MongoCollectionEx<T, ID> mongoCollectionEx,
        ID id, UpdateOptionsEx? updateOptionsEx = null)
    where T : IEntitySoftDeleted, IEntityWithId<ID>
    {
        AddToAuditLog(mongoCollectionEx, id, updateOptionsEx, AuditDbAction.SoftDelete);

        // The document stays in the collection and only IsDeleted is set to true.
        return mongoCollectionEx.UpdateField(x => x.Id!.Equals(id),
            x => x.IsDeleted, true,
            null);
    }

    internal static void AddToAuditLog<T, ID>(MongoCollectionEx<T, ID> mongoCollectionEx,
        ID id, UpdateOptionsEx? updateOptionsEx,
        AuditDbAction auditAction)
    where T : IEntityWithId<ID>
    {
        // Each early return just skips auditing, so the delete still proceeds without an audit
        // record.
        if (BaseMongoDal.DbAuditLog == null) return;

        var auditUserInfo = updateOptionsEx?.AuditInfo;
        if (auditUserInfo == null) return;

        // This snapshot becomes DataBefore, and an unknown id writes no audit record.
        var oldEntity = mongoCollectionEx.FindById(id);
        if (oldEntity == null) return;

        var auditInfo = new AuditLogInfo()
        {
            DataBaseName = mongoCollectionEx.Dal.DatabaseName,
            CollectionName = mongoCollectionEx.Name,

            EntityName = typeof(T).Name,
            RecordId = id!.ToString()!,

            Action = auditAction,
            AuditUserInfo = auditUserInfo,

            DataBefore = MongoHelper
                .SerializeDocument(oldEntity)!,
            DataAfter = null,
            DataDiff = null,

            FieldName = null,

            Caller = String.Join("; ",
                BaseMongoDal
                .GetCallingMethodNames(5)),
        };

        auditInfo.AuditUserInfo.Time = DateTime.UtcNow;
        BaseMongoDal.DbAuditLog.SaveAuditRecord(auditInfo);
    }

}
