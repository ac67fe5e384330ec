/*
 * Declares the contract for a MongoDB-backed data access layer. It covers license checks, named
 * configuration values and config maps (plain, cached and time-stamped reads, saves and removals),
 * integer identity counters, GridFS file transfer, change streams over configs, and metrics
 * wiring. Implementations also expose the MongoClient and IMongoDatabase they use, so callers can
 * reach collections directly.
 */
using System;
using System.Collections.Generic;
using BaseDal.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using Proline.CommonUtils.BaseEntities;
using Proline.CommonUtils.Metrics;
using System.Linq;


namespace BaseDal
{
    /// <summary>
    /// Carries explicit numeric values, so stored or compared numbers stay fixed even if members
    /// are reordered. The values fall into two ranges: 1–2 and 11–14.
    /// </summary>
    public enum LicenseStatus
    {
        LocalhostNoNeedLicense = 1,
        LicenseOk = 2,
        LicenseNotSet = 11,
        LicenseNotVerified = 12,
        LicenseExpired = 13,
        HostNotLicensed = 14,
    }

    public interface IBaseDal
    {
        public string DatabaseName { get; }
        public MongoClient MongoClient { get; }
        public IMongoDatabase MongoDatabase { get; }
        /// <summary>
        /// The boolean result and the out status are reported together, so a caller gets both a
        /// pass/fail answer and the specific LicenseStatus.
        /// </summary>
        public bool CheckLicense(out LicenseStatus licenseStatus);
        void DownloadFileFromDBWithGridFS(string path, string filename);
        IEnumerable<string> GetAllCollectionNames();

        string GetClientSettingsString();

        IMongoCollection<BsonDocument> GetCollection(string collectionName);
        T GetConfig<T>(string name);
        /// <summary>
        /// The cached variants take a timeout in seconds that defaults to 60, and the same default
        /// appears on every cached overload below.
        /// </summary>
        T GetConfigCached<T>(string name, int cacheTimeoutSeconds = 60);
        T GetConfigMapValue<T>(string map, string key);
        T GetConfigMapValueCached<T>(string map, string key, int cacheTimeoutSeconds = 60);
        /// <summary>
        /// The keys parameter defaults to null, which the signature leaves open as a request for
        /// the map's values without a key filter.
        /// </summary>
        Dictionary<string, T> GetConfigMapValues<T>(string map, List<string> keys = null);
        Dictionary<string, T> GetConfigMapValuesCached<T>(string map, int cacheTimeoutSeconds = 60);
        /// <summary>
        /// Pairs each value with a DateTime in a named tuple, so callers can read when an entry was
        /// stored alongside its value.
        /// </summary>
        Dictionary<string, (DateTime Time, T Val)> GetConfigMapValuesWithTime<T>(string map, List<string> keys = null);
        (DateTime Time, T Val) GetConfigMapValueWithTime<T>(string map, string key);
        (DateTime Time, T Val) GetConfigWithTime<T>(string name);
        string GetHostForCommandLineParam();
        List<string> GetHosts();
        string GetJson<T>(string name);
        /// <summary>
        /// Takes a count, unlike GetNextIdentity, so a caller can reserve several counter values in
        /// one call.
        /// </summary>
        int GetNextIdentities(string name, int count);
        int GetNextIdentity(string name);
        string GetServerSettings();

        /// <summary>
        /// Init next identity for counter if it doesn't exist yet.
        /// </summary>
        void InitNextIdentity(string name, int value);

        void MigrateConfigs(string collectionName);

        /// <summary>
        /// Remove config map element permanently
        /// </summary>
        bool RemoveConfigMapValue<T>(string map, string key, UpdateOptionsEx updateOptionsEx);

        /// <summary>
        /// Remove config value permanently
        /// </summary>
        bool RemoveConfigValue<T>(string id, UpdateOptionsEx updateOptionsEx);

        void SaveConfig<T>(string name, T value, UpdateOptionsEx updateOptionsEx = null);
        void SaveConfigMapValue<T>(string map, string key, T value, UpdateOptionsEx updateOptionsEx = null);

        /// <summary>
        /// The replaceList flag defaults to false, so by default the given entries are saved into
        /// the map without a request to replace the whole list.
        /// </summary>
        void SaveConfigMapValues<T>(string map, Dictionary<string, T> valueList, bool replaceList = false,
            UpdateOptionsEx updateOptionsEx = null);

        void SetLicense(LicenseRecord licenseRecord, string licenseSignature);

        /// <summary>
        /// The onError callback is optional and receives the exception together with a string.
        /// </summary>
        void SetMetricsRecordsManager(MetricsRecordsManager.OnMetricsMinuteEventFunc onMetricsMinuteEventFunc,
            Action<Exception, string> onError = null);

        /// <summary>
        /// Both change-stream starters accept optional MongoChangeStreamParams, and each takes its
        /// own callback delegate type from BaseMongoDal.
        /// </summary>
        void StartConfigChangeStream(
            BaseMongoDal.ChangeStreamEventFunc<BsonDocument> changeStreamCallback,
            MongoChangeStreamParams changeStreamParams = null);

        void StartConfigMapChangeStream(BaseMongoDal.ChangeStreamConfigMapEventFunc changeStreamCallback,
            MongoChangeStreamParams changeStreamParams = null);

        bool TryDeleteFileFromGridFSBucket(string filename);
        void UploadFileToDBWithGridFS(string path, string filename);

        /// <summary>
        /// Check and update next identity for counter if value less than minimum.
        /// </summary>
        void VerifyNextIdentity(string name, int minValue);

        /// <summary>
        /// Check and update next identity for counter based on queryable data.
        /// </summary>
        void VerifyNextIdentity<T>(string name, IQueryable<T> queryable, int minValue = 0)
            where T : IEntityIntId;
    }
}
