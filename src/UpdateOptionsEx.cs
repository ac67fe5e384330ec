using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;
using Newtonsoft.Json.Linq;
using Proline.CommonUtils.BaseEntities;
using System.Data.Common;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace BaseDal
{
    /// <summary>
    /// 更新实体扩展选项
    /// </summary>
    public class UpdateOptionsEx
    {
        /// <summary>
        /// 审计信息
        /// </summary>
        public AuditUserInfo AuditInfo { get; set; }
        /// <summary>
        /// 跳过更新前的实体处理
        /// </summary>
        public bool SkipHandleEntitiesBeforeUpdate { get; set; }
        /// <summary>
        /// 是否为更新插入
        /// </summary>
        public bool IsUpsert { get; set; }
    }
}
