// Stand-in for the maker's Proline.CommonUtils library (not served by any registry):
// the entity interfaces and audit types that BaseDal uses.
using System;
using System.Collections.Generic;

namespace Proline.CommonUtils.BaseEntities
{
    public interface IEntityWithId<ID>
    {
        ID Id { get; set; }
    }

    public interface IEntityIntId : IEntityWithId<int>
    {
    }

    public interface IEntityRefId<ID> : IEntityWithId<ID>
    {
    }

    public interface IEntityWithGenerateId<ID>
    {
    }

    public interface IEntityCreatedOn
    {
        DateTime CreatedOn { get; set; }
    }

    public interface IEntityUpdatedOn
    {
        DateTime UpdatedOn { get; set; }
    }

    public interface IEntityAudit
    {
        AuditUserInfo AuditUserInfo { get; set; }
    }

    public interface IEntitySoftDeleted
    {
        bool IsDeleted { get; set; }
    }

    public interface IEntityWithBeforeSaveAction
    {
        void BeforeSaveAction();
    }

    public class AuditUserInfo
    {
        public DateTime Time { get; set; }
    }

    public enum AuditDbAction
    {
        Save,
        SaveOne,
        DelAll,
        Delete,
        DeleteDocument,
        SoftDelete,
        SoftDeleteDocument,
        ReplaceDocument,
        UpdateField,
        IncField,
        AddToSet,
        Push,
    }

    public class AuditLogInfo
    {
        public string DataBaseName { get; set; }
        public string CollectionName { get; set; }
        public string EntityName { get; set; }
        public string RecordId { get; set; }
        public AuditDbAction Action { get; set; }
        public AuditUserInfo AuditUserInfo { get; set; }
        public string DataBefore { get; set; }
        public string DataAfter { get; set; }
        public string DataDiff { get; set; }
        public string FieldName { get; set; }
        public string Caller { get; set; }
    }

    public interface IAuditLog
    {
        void SaveAuditRecord(AuditLogInfo auditLogInfo);
        void SaveAuditBulkRecords(List<AuditLogInfo> auditLogInfos);
    }
}
