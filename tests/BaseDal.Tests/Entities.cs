using System;
using System.Collections.Generic;
using Proline.CommonUtils.BaseEntities;

namespace BaseDal.Tests
{
    public class Item : IEntityIntId, IEntityCreatedOn, IEntityUpdatedOn, IEntityAudit, IEntitySoftDeleted
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public int Qty { get; set; }
        public List<string> Tags { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime UpdatedOn { get; set; }
        public AuditUserInfo AuditUserInfo { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class SpecialItem : Item
    {
        public string Extra { get; set; }
    }

    public class Doc : IEntityRefId<string>, IEntityCreatedOn, IEntityUpdatedOn, IEntityWithBeforeSaveAction
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Version { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime UpdatedOn { get; set; }
        public int BeforeSaveCalls { get; set; }

        public void BeforeSaveAction()
        {
            BeforeSaveCalls++;
        }
    }

    public class DocTitle : IEntityRefId<string>
    {
        public string Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>The caller's audit log, handed in through BaseMongoDal.DbAuditLog.</summary>
    public class RecordingAuditLog : IAuditLog
    {
        public readonly List<AuditLogInfo> Records = new List<AuditLogInfo>();

        public void SaveAuditRecord(AuditLogInfo auditLogInfo)
        {
            Records.Add(auditLogInfo);
        }

        public void SaveAuditBulkRecords(List<AuditLogInfo> auditLogInfos)
        {
            Records.AddRange(auditLogInfos);
        }
    }
}
