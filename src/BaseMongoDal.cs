/*
 * Wraps one MongoDB database for derived data-access classes. Init takes a MongoClient from a
 * static cache keyed by the settings, opens the database, the NextIdentity collection and a GridFS
 * bucket, indexes ConfigMaps and migrates old config documents; after that, each read of the
 * database passes the tenant check in AssertTenant. On top of this it keeps typed settings in
 * Configs (one value per name) and ConfigMaps (values stored under "map.key"), with optional audit
 * records through the static DbAuditLog and a per-instance, time-limited cache. Change streams are
 * assembled here and handed to ChangeStreamWorker together with the instance token that Dispose
 * cancels. Other members run the Mongo command-line tools, allocate integer ids atomically, check
 * a signed license against the connected hosts and write large lists as chunked bulk upserts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;
using Newtonsoft.Json;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using Proline.CommonUtils.BaseEntities;
using Proline.CommonUtils.Metrics;
using Proline.CommonUtils.Misc;
using Proline.CommonUtils.Misc.Crypto;
using BaseDal.Models;

namespace BaseDal
{
    public class BaseMongoDal : IBaseDal, IDisposable
    {
        /// <summary>
        /// Detects a login already present in tool arguments: one of -u, --username, --config or
        /// --uri at the start or after whitespace, followed by '=' or whitespace. For example "
        /// -h=x -u=admin" matches, so AddToolsLogin leaves it alone, while " -h=x --userx" does not
        /// match.
        /// </summary>
        private static readonly Regex ExistingLoginRegex =
            new Regex(@"(^|\s)(--username|-u|--config|--uri)(=|\s)", RegexOptions.Compiled);

        /// <summary>
        /// Used only when audit records serialize a deleted entity with Newtonsoft, so null
        /// properties are left out of DataBefore.
        /// </summary>
        private static JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Shape of a Configs document. Id is the config name given to SaveConfig or GetConfig, and
        /// Val holds the typed value as written by the driver. MigrateConfigs moves older documents
        /// that carry a "Value" field into this shape.
        /// </summary>
        public class ConfigEntity<T> : IEntityCreatedOn, IEntityUpdatedOn
        {
            public string Id { get; set; }
            public DateTime CreatedOn { get; set; }
            public DateTime UpdatedOn { get; set; }
            public T Val { get; set; }
        }

        /// <summary>
        /// Shape of a ConfigMaps document. Id is "Map.Key" from GenerateConfigMapKey. Map and Key
        /// are also stored separately, set only when the document is first inserted, so that
        /// GetConfigMapValuesWithTime can filter by Map and by Key through the indexes created in
        /// InitCore.
        /// </summary>
        public class ConfigMapEntity<T> : IEntityCreatedOn, IEntityUpdatedOn
        {
            public string Id { get; set; }
            public DateTime CreatedOn { get; set; }
            public DateTime UpdatedOn { get; set; }
            public string Map { get; set; }
            public string Key { get; set; }
            public T Val { get; set; }
        }

        private const string CONFIGS_COLLECTION_NAME = "Configs";
        private const string CONFIG_MAPS_COLLECTION_NAME = "ConfigMaps";

        /// <summary>
        /// Shared by every change stream that this instance starts through its own
        /// StartChangeStream, StartConfigChangeStream and StartConfigMapChangeStream methods.
        /// Dispose cancels it, so all of them receive the same cancellation together.
        /// </summary>
        internal readonly CancellationTokenSource ChangeStreamCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// One per-instance cache for three kinds of reads, kept apart by key prefix: "config_" for
        /// single configs, "configmap_" for single map values and "configmaps_" for whole maps.
        /// Each entry stores the time it was loaded and the value as object, and the cached getters
        /// cast that value back to the caller's type.
        /// </summary>
        private ConcurrentDictionary<string, (DateTime Time, object Val)> _configCache = new ConcurrentDictionary<string, (DateTime Time, object Val)>();

        /// <summary>
        /// Callback for a single-collection stream. documentKey is the event's document key as
        /// JSON, updatedFields is null unless the event carries an update description, and entity
        /// is the full document when the event includes one.
        /// </summary>
        public delegate void ChangeStreamEventFunc<T>(ChangeStreamOperationType operationType, string documentKey, 
            Dictionary<string, string> updatedFields, T entity, AuditUserInfo auditUserInfo,
            MongoChangeStreamParams changeStreamParams);

        /// <summary>
        /// Same as ChangeStreamEventFunc but for a database-wide stream, so the collection name of
        /// each event comes first and the entity is always a raw BsonDocument.
        /// </summary>
        public delegate void ChangeStreamMultiCollectionEventFunc(string collectionName, ChangeStreamOperationType operationType, string documentKey,
            Dictionary<string, string> updatedFields, BsonDocument entity, AuditUserInfo auditUserInfo,
            MongoChangeStreamParams changeStreamParams);

        /// <summary>
        /// Callback for ConfigMaps events, after ConfigMaps_ChangeStreamEventCallback has split the
        /// document id into map and key.
        /// </summary>
        public delegate void ChangeStreamConfigMapEventFunc(ChangeStreamOperationType operationType, string documentKey,
            string map, string key, Dictionary<string, string> updatedFields, BsonDocument entity);

        /// <summary>
        /// Auto-maps the members and tolerates stored fields that the class does not declare. The
        /// config getters in this class pass an identical lambda to RegisterClassMap.
        /// </summary>
        public static readonly Action<BsonClassMap> DefaultRegisterClassMapAction = cm =>
        {
            cm.AutoMap();
            cm.SetIgnoreExtraElements(true);
        };
        /// <summary>
        /// Serializes the check-then-register sequence in both RegisterClassMap overloads. The
        /// driver throws when a type is registered twice, so two threads passing the
        /// IsClassMapRegistered check together would otherwise race.
        /// </summary>
        private static object lockRegisterClassMapObj = new object();

        protected internal static void StartChangeStreamLoop<T>(IMongoCollection<T> collection, ChangeStreamEventFunc<T> changeStreamCallback,
            MongoChangeStreamParams changeStreamParams, CancellationToken cancellationToken)
        {
            StartChangeStreamLoop(collection, changeStreamCallback, changeStreamParams, cancellationToken, null);
        }

        /// <summary>
        /// Sets up and starts a watcher on one typed collection. The worker receives a factory that
        /// opens a cursor from a startAfter document and a cancellation token, so each time the
        /// worker opens the stream it gets the same pipeline and options with that position
        /// applied. onChangeStreamOpened is passed through to the worker unchanged and may be null.
        /// </summary>
        protected internal static void StartChangeStreamLoop<T>(IMongoCollection<T> collection, ChangeStreamEventFunc<T> changeStreamCallback,
            MongoChangeStreamParams changeStreamParams, CancellationToken cancellationToken, Action<bool> onChangeStreamOpened)
        {
            // A null collection starts nothing and raises no error. A null parameter object is
            // replaced with defaults so the pipeline and option builders below can read its
            // properties without null checks.
            if (collection == null) return;
            if (changeStreamParams == null)
            {
                changeStreamParams = new MongoChangeStreamParams();
            }
            // The first argument is a readable name for the stream, the collection's full
            // namespace such as "mydb.Configs".
            var worker = new ChangeStreamWorker<T>(
                collection.CollectionNamespace.FullName,
                (startAfter, ct) => collection.Watch(
                    BuildCollectionPipeline<T>(changeStreamParams),
                    BuildOptions(changeStreamParams, startAfter),
                    ct),
                change => DispatchCollectionEvent(change, changeStreamCallback, changeStreamParams),
                onChangeStreamOpened,
                cancellationToken);
            worker.Start();
        }

        /// <summary>
        /// With a TypeFilter such as "Order", only events whose fullDocument._t equals "Order"
        /// pass. Events without a fullDocument do not match, which includes deletes and, when
        /// FullDocument is false, updates. Without a filter every event passes.
        /// </summary>
        internal static PipelineDefinition<ChangeStreamDocument<T>, ChangeStreamDocument<T>> BuildCollectionPipeline<T>(
            MongoChangeStreamParams changeStreamParams)
        {
            if (!string.IsNullOrEmpty(changeStreamParams.TypeFilter))
            {
                // only take into account events of document's type -> _t = type
                return PipelineDefinition<ChangeStreamDocument<T>, ChangeStreamDocument<T>>.Create(
                    new[] { new BsonDocument("$match", new BsonDocument("fullDocument._t", changeStreamParams.TypeFilter)) });
            }
            return new EmptyPipelineDefinition<ChangeStreamDocument<T>>();
        }

        /// <summary>
        /// FullDocument=true asks the server to look up the current document for update events
        /// (UpdateLookup). StartAfter is null on a fresh start and otherwise a resume token
        /// supplied by the worker.
        /// </summary>
        internal static ChangeStreamOptions BuildOptions(MongoChangeStreamParams changeStreamParams, BsonDocument startAfter)
        {
            return new ChangeStreamOptions
            {
                FullDocument = changeStreamParams.FullDocument
                    ? ChangeStreamFullDocumentOption.UpdateLookup
                    : ChangeStreamFullDocumentOption.Default,
                StartAfter = startAfter,
            };
        }

        /// <summary>
        /// Turns one typed change event into the callback's arguments. A missing callback turns
        /// events into no-ops instead of failing.
        /// </summary>
        internal static void DispatchCollectionEvent<T>(ChangeStreamDocument<T> change, ChangeStreamEventFunc<T> changeStreamCallback,
            MongoChangeStreamParams changeStreamParams)
        {
            if (changeStreamCallback == null) return;
            AuditUserInfo auditUserInfo = null;
            // Audit info comes from the full document when the entity type implements
            // IEntityAudit. When that is missing or null, it falls back to an AuditUserInfo field
            // set by the update itself.
            if (change.FullDocument is IEntityAudit auditable) auditUserInfo = auditable.AuditUserInfo;
            if (auditUserInfo == null) auditUserInfo = TryGetAuditUserInfoFromUpdatedFields(change.UpdateDescription);
            changeStreamCallback(
                change.OperationType,
                change.DocumentKey?.ToJson(),
                CollectUpdatedFields(change.UpdateDescription),
                change.FullDocument,
                auditUserInfo,
                changeStreamParams);
        }

        public void StartChangeStream(List<string> collectionNames,
            ChangeStreamMultiCollectionEventFunc changeStreamCallback, MongoChangeStreamParams changeStreamParams)
        {
            StartChangeStream(collectionNames, changeStreamCallback, changeStreamParams, null);
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.StartChangeStream(System.Collections.Generic.List{string},System.Action{string,MongoDB.Driver.ChangeStreamOperationType,string,System.Collections.Generic.Dictionary{string,string},MongoDB.Bson.BsonDocument,Proline.CommonUtils.BaseEntities.AuditUserInfo,BaseDal.MongoChangeStreamParams},BaseDal.MongoChangeStreamParams,System.Action{bool})"/>
        /// </summary>
        public void StartChangeStream(List<string> collectionNames, ChangeStreamMultiCollectionEventFunc changeStreamCallback,
            MongoChangeStreamParams changeStreamParams, Action<bool> onChangeStreamOpened)
        {
            StartChangeStreamLoop(_database, collectionNames, changeStreamCallback, changeStreamParams,
                ChangeStreamCancellationTokenSource.Token, onChangeStreamOpened);
        }

        protected internal static void StartChangeStreamLoop(IMongoDatabase database, List<string> collectionNames,
            ChangeStreamMultiCollectionEventFunc changeStreamCallback, MongoChangeStreamParams changeStreamParams, CancellationToken cancellationToken)
        {
            StartChangeStreamLoop(database, collectionNames, changeStreamCallback, changeStreamParams, cancellationToken, null);
        }

        /// <summary>
        /// Database-wide counterpart of the loop above: one stream filtered to a list of
        /// collections, so every event is decoded as BsonDocument.
        /// </summary>
        protected internal static void StartChangeStreamLoop(IMongoDatabase database, List<string> collectionNames,
            ChangeStreamMultiCollectionEventFunc changeStreamCallback, MongoChangeStreamParams changeStreamParams, CancellationToken cancellationToken,
            Action<bool> onChangeStreamOpened)
        {
            // Cleaning the names first lets a null list, or a list holding only blank names, end
            // in the early return below instead of opening a stream that matches nothing.
            collectionNames = PrepareCollectionNames(collectionNames);
            if (database == null || collectionNames.Count == 0) return;
            if (changeStreamParams == null)
            {
                changeStreamParams = new MongoChangeStreamParams();
            }
            // Name of the form "db.[A,B]", for example "mymongo.[Entries,Configs]" for those two
            // collections.
            var worker = new ChangeStreamWorker<BsonDocument>(
                $"{database.DatabaseNamespace.DatabaseName}.[{string.Join(",", collectionNames)}]",
                (startAfter, ct) => database.Watch(
                    BuildDatabasePipeline(collectionNames, changeStreamParams),
                    BuildOptions(changeStreamParams, startAfter),
                    ct),
                change => DispatchDatabaseEvent(change, changeStreamCallback, changeStreamParams),
                onChangeStreamOpened,
                cancellationToken);
            worker.Start();
        }

        /// <summary>
        /// Always one $match stage. ns.coll must be one of the names, and with a TypeFilter the
        /// full document's _t must also match, since both conditions share the same document. For
        /// ["A","B"] and filter "T" the stage is
        /// {$match:{"ns.coll":{$in:["A","B"]},"fullDocument._t":"T"}}.
        /// </summary>
        internal static PipelineDefinition<ChangeStreamDocument<BsonDocument>, ChangeStreamDocument<BsonDocument>> BuildDatabasePipeline(
            List<string> collectionNames, MongoChangeStreamParams changeStreamParams)
        {
            var matchDocument = new BsonDocument("ns.coll", new BsonDocument("$in", new BsonArray(collectionNames)));
            if (!string.IsNullOrEmpty(changeStreamParams.TypeFilter))
            {
                matchDocument.Add("fullDocument._t", changeStreamParams.TypeFilter);
            }
            return PipelineDefinition<ChangeStreamDocument<BsonDocument>, ChangeStreamDocument<BsonDocument>>.Create(
                new BsonDocument("$match", matchDocument));
        }

        /// <summary>
        /// The entity is untyped here, so audit info is read from an "AuditUserInfo" element of the
        /// full document rather than through IEntityAudit, with the same fallback to the updated
        /// fields.
        /// </summary>
        internal static void DispatchDatabaseEvent(ChangeStreamDocument<BsonDocument> change,
            ChangeStreamMultiCollectionEventFunc changeStreamCallback, MongoChangeStreamParams changeStreamParams)
        {
            if (changeStreamCallback == null) return;
            var fullDocument = change.FullDocument;
            AuditUserInfo auditUserInfo = TryGetAuditUserInfo(fullDocument)
                ?? TryGetAuditUserInfoFromUpdatedFields(change.UpdateDescription);
            changeStreamCallback(
                change.CollectionNamespace?.CollectionName,
                change.OperationType,
                change.DocumentKey?.ToJson(),
                CollectUpdatedFields(change.UpdateDescription),
                fullDocument,
                auditUserInfo,
                changeStreamParams);
        }

        /// <summary>
        /// Maps each updated field path to its new value as JSON, for example
        /// {"Score":"5","Tags.0":"\"x\""}. Returns null for events without an update description,
        /// such as inserts and deletes.
        /// </summary>
        private static Dictionary<string, string> CollectUpdatedFields(ChangeStreamUpdateDescription updateDescription)
        {
            if (updateDescription?.UpdatedFields == null) return null;
            return updateDescription.UpdatedFields.Elements
                .ToDictionary(e => e.Name, e => e.Value.ToJson());
        }

        /// <summary>
        /// Recovers the AuditUserInfo from the update description when the full document doesn't carry it.
        /// </summary>
        private static AuditUserInfo TryGetAuditUserInfoFromUpdatedFields(ChangeStreamUpdateDescription updateDescription)
        {
            if (updateDescription?.UpdatedFields == null) return null;
            try
            {
                // Matches only an update that sets the whole AuditUserInfo field. An update of a
                // sub-path such as "AuditUserInfo.Time" is a different element name and yields
                // null.
                if (updateDescription.UpdatedFields.TryGetElement("AuditUserInfo", out var element))
                {
                    return BsonSerializer.Deserialize<AuditUserInfo>(element.Value.ToBsonDocument());
                }
            }
            catch
            {
                // the updated fields could not be deserialized into an AuditUserInfo - ignore
            }
            return null;
        }

        /// <summary>
        /// Removes null and blank names, trims the rest and drops duplicates, with exact
        /// case-sensitive comparison. [" A ", "A", "", null, "a"] becomes ["A", "a"]. A null input
        /// gives an empty list.
        /// </summary>
        private static List<string> PrepareCollectionNames(List<string> collectionNames)
        {
            return (collectionNames ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// A missing document, a missing field or a value that fails to deserialize each give null,
        /// so the caller can fall back to the updated fields.
        /// </summary>
        private static AuditUserInfo TryGetAuditUserInfo(BsonDocument document)
        {
            if (document == null) return null;
            if (!document.TryGetValue("AuditUserInfo", out var value)) return null;
            try
            {
                return BsonSerializer.Deserialize<AuditUserInfo>(value.ToBsonDocument());
            }
            catch
            {
                // the entity doesn't serialize into an AuditUserInfo - ignore
            }
            return null;
        }

        public string GetHostForCommandLineParam()
        {
            return GetHostForCommandLineParam(_database.Client.Settings);
        }

        /// <summary>
        /// Builds the host argument for the Mongo tools. With several servers it lists host:port
        /// for each; otherwise it uses the single Server setting. A replica set name is put in
        /// front with '/', so replica set "rs0" with h1:27017 and h2:27017 gives
        /// "rs0/h1:27017,h2:27017", and one server without a set gives "h1:27017".
        /// </summary>
        public static string GetHostForCommandLineParam(MongoClientSettings settings)
        {
            List<string> hosts;
            if (settings.Servers != null && settings.Servers.Count() > 1)
            {
                hosts = settings.Servers.Select(x => x.Host + ":" + x.Port).ToList();
            }
            else
            {
                hosts = new List<string> {settings.Server.Host + ":" + settings.Server.Port};
            }
            var replicaSetName = settings.ReplicaSetName;
            return string.IsNullOrEmpty(replicaSetName) ? string.Join(",", hosts) : replicaSetName + "/" + string.Join(",", hosts);
        }

        /// <summary>
        /// Host names only, lowercased and without ports, chosen the same way as in
        /// GetHostForCommandLineParam. CheckLicense compares these with the licensed hosts.
        /// </summary>
        public List<string> GetHosts()
        {
            List<string> hosts;
            if (_database.Client.Settings.Servers != null && _database.Client.Settings.Servers.Count() > 1)
            {
                hosts = _database.Client.Settings.Servers.Select(x => x.Host.ToLower()).ToList();
            }
            else
            {
                hosts = new List<string> {_database.Client.Settings.Server.Host.ToLower()};
            }
            return hosts;
        }

        /// <summary>
        /// Returns the tool's exit code as a string, "0" on success; it does not throw when the
        /// tool fails. options are appended through CreateOptionsStr, so
        /// {"--excludeCollectionsWithPrefix":"system"} adds
        /// "--excludeCollectionsWithPrefix=system".
        /// </summary>
        public static string MongoDump(string mongoBinPath, string workingDirectory, string hostName, string fromDbName, string collectionName, Dictionary<string, string> options = null)
        {
            //example: mongodump -h=192.168.1.17 -d=mymongo -c=Entries --excludeCollectionsWithPrefix=system
            var arguments = $" -h={hostName} -d={fromDbName} -c={collectionName} {CreateOptionsStr(options)}";
            var fileNamePath = Path.Combine(mongoBinPath, "mongodump");
            return RunProcess(nameof(MongoDump), workingDirectory, fileNamePath, arguments);
        }

        /// <summary>
        /// Restores one collection from collectionFileName into toDbName.toCollectionName. --drop
        /// makes mongorestore drop the target collection before inserting. The result is the exit
        /// code as a string, as in MongoDump.
        /// </summary>
        public static string MongoRestore(string mongoBinPath, string workingDirectory, string hostName, string toDbName, string collectionFileName, string toCollectionName, Dictionary<string, string> options = null)
        {
            //example: mongorestore -h=192.168.1.17 -d=mymongo -c=Entries mymongo/Entries.bson --drop
            var arguments = $" -h={hostName} -d={toDbName} -c={toCollectionName} {CreateOptionsStr(options)} --drop {collectionFileName}";
            var fileNamePath = Path.Combine(mongoBinPath, "mongorestore");
            return RunProcess(nameof(MongoRestore), workingDirectory, fileNamePath, arguments);
        }

        /// <summary>
        /// Uses space-separated options and no --drop, so restored documents are added to whatever
        /// the target collection already holds.
        /// </summary>
        public static string MongoRestoreFromFile(string mongoBinPath, string workingDirectory, string hostName, string toDbName, string toCollectionName, string filePath)
        {
            //example: mongorestore -h 192.168.1.17 -d mymongo -c Entries Entries1.bson
            var arguments = $" -h {hostName} -d {toDbName} -c {toCollectionName} {filePath}";
            var fileNamePath = Path.Combine(mongoBinPath, "mongorestore");
            return RunProcess(nameof(MongoRestoreFromFile), workingDirectory, fileNamePath, arguments);
        }

        /// <summary>
        /// query, sort and the joined field list are each wrapped in double quotes so that braces
        /// and commas reach the tool as a single argument. A null or empty fields list leaves out
        /// -f.
        /// </summary>
        public static string MongoExport(string mongoBinPath, string workingDirectory, string hostName, string dbName, string collectionName,
            List<string> fields = null, string query = null, string sort = null, string fileType = "json", string fileName = null)
        {
            //example: mongoexport -h 192.168.1.17 -d mymongo -c EntryRefEntities -q {ScoreRefType:1} --type csv -f _id,ScoreRefType,ItemRefId1 ^
            //                     --sort {_id:-1} -o 1.csv
            var arguments = $" -h {hostName} -d {dbName} -c {collectionName} --type {fileType}";
            if (query != null)
            {
                // on cmd -> db.EntryRefEntities.find({ ScoreRefType: 1, _id : {$gt : 392437750}})
                arguments += " -q \"" + query + "\"";
            }
            if (sort != null)
            {
                arguments += " --sort \"" + sort + "\"";
            }
            if (fields != null && fields.Count > 0)
            {
                arguments += " -f \""+ string.Join(",", fields) + "\"";
            }
            // The output file name defaults to the collection name, so collection "Entries" with
            // the default type becomes "Entries.json" in the working directory.
            arguments += $" -o {fileName ?? collectionName}.{fileType}";
            var fileNamePath = Path.Combine(mongoBinPath, "mongoexport");
            return RunProcess(nameof(MongoExport), workingDirectory, fileNamePath, arguments);
        }

        public static string MongoImport(string mongoBinPath, string workingDirectory, string hostName, string dbName, string collectionName,
            string fileName, string fileType = "json")
        {
            //example: mongoimport -h  172.16.149.128:27017 -d mymongo -c EntryRefEntities --type csv --file 1.csv
            var arguments = $" -h {hostName} -d {dbName} -c {collectionName} --type {fileType} --file {fileName}";
            var fileNamePath = Path.Combine(mongoBinPath, "mongoimport");
            return RunProcess(nameof(MongoImport), workingDirectory, fileNamePath, arguments);
        }

        /// <summary>
        /// Unlike MongoDump, this throws when the exit code is not "0", so a failed archive never
        /// passes silently.
        /// </summary>
        public static void MongoDumpAsGzipToArchive(string mongoBinPath, string workingDirectory, string hostName, string fromDbName, string collectionName, string archiveName)
        {
            var arguments = $" -h {hostName} -d {fromDbName} -c {collectionName} --gzip --archive={archiveName}";
            var fileNamePath = Path.Combine(mongoBinPath, "mongodump");
            if (RunProcess(nameof(MongoDumpAsGzipToArchive), workingDirectory, fileNamePath, arguments) != "0")
            {
                throw new Exception("mongodump failed to write archive '" + archiveName + "'");
            }
        }

        /// <summary>
        /// The archive must exist under workingDirectory, since the tool runs there and receives
        /// only the relative name. Any non-zero exit code throws.
        /// </summary>
        public static void MongoRestoreArchivedGzip(string mongoBinPath, string workingDirectory, string hostName, string toDbName, string collectionFileName, string toCollectionName,
            string fromDbName = null, string fromCollectionName = null)
        {
            if (!File.Exists(Path.Combine(workingDirectory, collectionFileName)))
            {
                throw new Exception("Please verify file path '" + workingDirectory + "/" + collectionFileName);
            }

            var arguments = $" -h {hostName} --gzip --archive={collectionFileName} --drop";
            // Namespaces are remapped only when both source names are given, for example
            // --nsFrom="a.X" --nsTo="b.Y". Otherwise mongorestore uses the namespaces recorded in
            // the archive.
            if (!string.IsNullOrEmpty(fromDbName) && !string.IsNullOrEmpty(fromCollectionName))
            {
                arguments += $" --nsFrom=\"{fromDbName}.{fromCollectionName}\" --nsTo=\"{toDbName}.{toCollectionName}\"";
            }
            var fileNamePath = Path.Combine(mongoBinPath, "mongorestore");
            if (RunProcess(nameof(MongoRestoreArchivedGzip), workingDirectory, fileNamePath, arguments) != "0")
            {
                throw new Exception("mongorestore failed to restore archive '" + collectionFileName + "'");
            }
        }

        /// <summary>
        /// Shared runner for all tool wrappers. Login arguments are added first, so the logged line
        /// shows the final command. The call blocks until the process exits, and the result is the
        /// exit code as a string, which callers compare with "0".
        /// </summary>
        private static string RunProcess(string callingMethodName, string workingDirectory, string fileNamePath, string arguments)
        {
            arguments = AddToolsLogin(arguments);
            Console.WriteLine($"Method: {callingMethodName}; File: {fileNamePath}; Arguments: {arguments};");
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileNamePath,
                    Arguments = arguments,
                    WorkingDirectory = workingDirectory,
                }
            };
            process.Start();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                Console.WriteLine($"Method: {callingMethodName}; File: {fileNamePath}; FAILED with exit code {process.ExitCode}");
            }
            return process.ExitCode.ToString();
        }

        /// <summary>
        /// Mongo's backup tools (mongodump/mongoexport/mongoimport/mongorestore) need the same login as the service on a secure server:
        /// --username/--authenticationDatabase/--config (password and host taken from the config yaml) and, with TLS, --ssl/--sslCAFile.
        /// Added only when the yaml path and user name env vars are present and no login was passed explicitly.
        /// </summary>
        internal static string AddToolsLogin(string arguments)
        {
            var configPath = MongoConfig.EnvironmentReader(MongoConfig.EnvYamlPath)?.Trim();
            var username = MongoConfig.EnvironmentReader(MongoConfig.EnvUserName);
            // Nothing is added when either setting is missing or when the caller already passed a
            // login, so an explicit -u or --uri always wins.
            if (string.IsNullOrEmpty(configPath) || string.IsNullOrEmpty(username) || ExistingLoginRegex.IsMatch(arguments ?? ""))
            {
                return arguments;
            }

            // A missing config file only logs a warning; the login arguments are still added and
            // the tool reports the failed login itself.
            if (!File.Exists(configPath))
            {
                Console.WriteLine($"WARNING: MONGO_YAML_PATH={configPath} not found or not readable: the Mongo tool login will fail (run 66-backup-login.sh on this server)");
            }
            var loginArgs = new StringBuilder();
            loginArgs.Append($" --username={username} --authenticationDatabase=admin --config=\"{configPath}\"");
            // The TLS setting must parse as a boolean such as "true" or "True". Any other value,
            // or none, leaves TLS off, and the CA file is added only when TLS is on.
            if (bool.TryParse(MongoConfig.EnvironmentReader(MongoConfig.EnvTls), out var tls) && tls)
            {
                loginArgs.Append(" --ssl");
                var caFile = MongoConfig.EnvironmentReader(MongoConfig.EnvTlsCaFile);
                if (!string.IsNullOrEmpty(caFile))
                {
                    loginArgs.Append($" --sslCAFile=\"{caFile}\"");
                }
            }
            // Login arguments go in front of the caller's arguments, for example " --username=u
            // --authenticationDatabase=admin --config=\"p\"  -h=x -d=y".
            return $"{loginArgs} {arguments}";
        }

        /// <summary>
        /// Each pair becomes "key=value " or, with a null value, just "key ".
        /// {"--gzip":null,"--numParallelCollections":"4"} gives "--gzip --numParallelCollections=4
        /// ". A null dictionary gives "".
        /// </summary>
        private static string CreateOptionsStr(Dictionary<string, string> options)
        {
            var dictionaryStr = new StringBuilder();
            if (options != null)
            {
                foreach (var pair in options)
                {
                    dictionaryStr.Append($"{pair.Key}");
                    if (pair.Value != null) dictionaryStr.Append($"={pair.Value}");
                    dictionaryStr.Append(" ");
                }
            }
            return dictionaryStr.ToString();
        }

        /// <summary>
        /// Until April 2025, we persisted ConfigEntity with a Value:{_t:"Int32", _v:1} (auto-serialization of T).
        /// We migrated this to persist the T as is in Val, without the checks of how T should be retrieved from BsonDocument.
        /// This function migrates the documents that still use the Value:{_t:"Int32", _v:1} format.
        /// </summary>
        public void MigrateConfigs(string collectionName)
        {
            // Runs on every Init for both config collections. It selects only documents with no
            // Val field, so documents already migrated are not selected again and repeated runs
            // change nothing. Documents with neither Val nor Value are left untouched.
            var collection = MongoDatabase.GetCollection<BsonDocument>(collectionName);
            // We don't have to use the actually generic 'ConfigEntity<T>'.
            var list = collection.Find(Builders<BsonDocument>.Filter.Exists("Val", false)).ToList();
            if (!list.Any())
            {
                Console.WriteLine("MigrateConfigs for " + collectionName + " - no docs to upgrade");
                return;
            }
            var writes = new List<WriteModel<BsonDocument>>();
            foreach (var doc in list)
            {
                if (doc.TryGetValue("Value", out var valElem))
                {
                    BsonValue val = null;
                    if (valElem.IsBsonDocument)
                    {
                        var valDoc = valElem.AsBsonDocument;
                        // When we removed auto-deserialization, the Value might instead look like this:
                        // "Value" : { "_id" : "Id", "AggregationHistAppliedManualChangesActivated" : true }
                        // In this case, "_t" : "..." and "_v" : {..} don't exist and we can fall back to valDoc.
                        valDoc.Remove("_t");
                        // {"_t":"Int32","_v":1} becomes Val 1. A Value document without "_v", such
                        // as {"_id":"Id","Flag":true}, keeps its remaining fields and becomes Val
                        // as a whole. The old Value field is not removed, since only Val is set.
                        val = valDoc.Contains("_v") ? valDoc["_v"] : valDoc;
                    }
                    else
                    {
                        // Value is of primitive type or string. Just write it to Val.
                        val = valElem;
                    }
                    // All updates go out in one bulk write keyed by _id, and only after the whole
                    // list has been examined.
                    var model = new UpdateOneModel<BsonDocument>(
                        Builders<BsonDocument>.Filter.Eq("_id", doc["_id"]),
                        Builders<BsonDocument>.Update.Set("Val", val));
                    writes.Add(model);
                }
            }
            if (writes.Any())
            {
                Console.WriteLine($"MigrateConfigs - updated {writes.Count} docs");
                collection.BulkWrite(writes);
            }
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.SaveConfig{T}(string,T,UpdateOptionsEx)"/>
        /// </summary>
        public void SaveConfig<T>(string name, T value, UpdateOptionsEx updateOptionsEx = null)
        {
            // A DateTime is stored with the same ticks but marked UTC, so it is relabelled rather
            // than converted: 10:00 Local is saved as 10:00Z. Other types pass through unchanged.
            T val2write = value is DateTime dtValue ? (T)(object)new DateTime(dtValue.Ticks, DateTimeKind.Utc) : value;

            var buildCollection = MongoDatabase.GetCollection<ConfigEntity<T>>(CONFIGS_COLLECTION_NAME);
            // The audited path is taken only when both the static DbAuditLog and the caller's
            // AuditInfo are set. Both paths upsert the same fields; the audited one also fetches
            // the document as it was before the update.
            if (DbAuditLog != null)
            {
                if (updateOptionsEx?.AuditInfo != null)
                {
                    // auditable
                    var orig = buildCollection.FindOneAndUpdate(
                        Builders<ConfigEntity<T>>.Filter.Where(x => x.Id == name),
                        Builders<ConfigEntity<T>>.Update
                            .Set(x => x.Val, val2write)
                            .Set(x => x.UpdatedOn, DateTime.UtcNow)
                            .SetOnInsert(x => x.CreatedOn, DateTime.UtcNow),
                        new FindOneAndUpdateOptions<ConfigEntity<T>> {IsUpsert = true, ReturnDocument = ReturnDocument.Before}
                    );
                    // Records the call stack in the audit record so a saved value can be traced to
                    // the code that wrote it.
                    var propCalling = GetCallingMethodNames(5);
                    var auditLogInfo = new AuditLogInfo
                    {
                        DataBaseName = DatabaseName,
                        CollectionName = CONFIGS_COLLECTION_NAME,
                        EntityName = typeof(T).Name,
                        RecordId = name,
                        Action = AuditDbAction.Save,
                        AuditUserInfo = updateOptionsEx.AuditInfo,
                        DataBefore = MongoHelper.SerializeDocument(orig != null ? orig.Val : (object)null),
                        DataAfter = MongoHelper.SerializeDocument(val2write),
                        FieldName = null,
                        // state where we did the saving for debugging
                        Caller = string.Join("; ", propCalling),
                    };
                    // A diff is produced only when both the old and the new value exist; creating
                    // a config or writing null leaves DataDiff empty.
                    if (orig != null && orig.Val != null && val2write != null)
                    {
                        auditLogInfo.DataDiff = JsonUtils
                            .CompareJsons(JsonConvert.SerializeObject(orig.Val), JsonConvert.SerializeObject(val2write))
                            ?.ToString();
                    }
                    // the remote time of the operation, just in case
                    auditLogInfo.AuditUserInfo.Time = DateTime.UtcNow;
                    // The audit record is saved after the write has already happened, and the
                    // return skips the plain UpdateOne below. The Time set just above is written
                    // onto the caller's AuditUserInfo object itself.
                    DbAuditLog.SaveAuditRecord(auditLogInfo);
                    return;
                }
            }
            // Upsert: the first save creates the document with CreatedOn, and later saves only
            // replace Val and UpdatedOn.
            buildCollection.UpdateOne(x => x.Id == name,
                Builders<ConfigEntity<T>>.Update
                    .Set(x => x.Val, val2write)
                    .Set(x => x.UpdatedOn, DateTime.UtcNow)
                    .SetOnInsert(x => x.CreatedOn, DateTime.UtcNow),
                new UpdateOptions {IsUpsert = true });
        }

        public T GetConfig<T>(string name)
        {
            return GetConfigWithTime<T>(name).Val;
        }

        /// <summary>
        /// Registers a class map for T once per process, then reads the single document with that
        /// name. The time returned is UpdatedOn, the last save, not the creation time. A missing
        /// document, a null Val or a Val that is not a T gives (default DateTime, default T).
        /// </summary>
        public (DateTime Time, T Val) GetConfigWithTime<T>(string name)
        {
            RegisterClassMap<T>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });
            var buildCollection = MongoDatabase.GetCollection<ConfigEntity<T>>(CONFIGS_COLLECTION_NAME);
            var q = buildCollection.AsQueryable();
            var entity = q.FirstOrDefault(x => x.Id == name);
            if (entity != null && entity.Val != null)
            {
                // check if T is of type correctly
                if (entity.Val is T)
                {
                    return (entity.UpdatedOn, entity.Val);
                }
            }
            return (default(DateTime), default(T));
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.GetConfigCached{T}(string,int)"/>
        /// </summary>
        public T GetConfigCached<T>(string name, int cacheTimeoutSeconds = 60)
        {
            // Cache entries belong to this instance, and a save through this instance does not
            // refresh them, so a value may be up to cacheTimeoutSeconds old. A missing config is
            // cached too, as default(T).
            AssertTenant(nameof(GetConfigCached));
            if (_configCache.TryGetValue("config_" + name, out var item))
            {
                // With the default 60 seconds, an entry loaded at 12:00:00 is served until just
                // before 12:01:00, and the next read reloads it from the database.
                if ((DateTime.UtcNow - item.Time).TotalSeconds < cacheTimeoutSeconds)
                {
                    // The key does not include T, so a given name must always be read with the
                    // same T; a different T within the timeout fails at this cast.
                    return (T) item.Val;
                }
            }
            var value = GetConfig<T>(name);
            _configCache["config_" + name] = (DateTime.UtcNow, value);
            return value;
        }

        /// <summary>
        /// Returns whether a document with that id was deleted. An audit record is written only
        /// when something was actually removed and auditing is on.
        /// </summary>
        public bool RemoveConfigValue<T>(string id, UpdateOptionsEx updateOptionsEx)
        {
            var buildCollection = MongoDatabase.GetCollection<ConfigEntity<T>>(CONFIGS_COLLECTION_NAME);
            var filter = Builders<ConfigEntity<T>>.Filter.Where(x => x.Id == id);
            if (DbAuditLog != null)
            {
                if (updateOptionsEx?.AuditInfo != null)
                {
                    // auditable
                    var origEntity = buildCollection.FindOneAndDelete(filter);
                    if (origEntity != null)
                    {
                        var auditLogInfo = new AuditLogInfo
                        {
                            DataBaseName = DatabaseName,
                            CollectionName = CONFIGS_COLLECTION_NAME,
                            EntityName = nameof(ConfigEntity<T>),
                            RecordId = id,
                            Action = AuditDbAction.Delete,
                            AuditUserInfo = updateOptionsEx.AuditInfo,
                            DataBefore = JsonConvert.SerializeObject(origEntity, Formatting.Indented, _jsonSettings),
                        };
                        // the remote time of the operation, just in case
                        auditLogInfo.AuditUserInfo.Time = DateTime.UtcNow;
                        DbAuditLog.SaveAuditRecord(auditLogInfo);
                    }
                    return origEntity != null;
                }
            }
            var deleteResult = buildCollection.DeleteOne(filter);
            return deleteResult.DeletedCount == 1;
        }

        /// <summary>
        /// Returns the stored value as JSON, or null when no document has that name.
        /// </summary>
        public string GetJson<T>(string name)
        {
            var buildCollection = MongoDatabase.GetCollection<ConfigEntity<T>>(CONFIGS_COLLECTION_NAME);
            var q = buildCollection.AsQueryable();
            var val = q.FirstOrDefault(x => x.Id == name);
            return val == null ? null : val.Val.ToJson();
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.StartConfigChangeStream"/>
        /// </summary>
        public void StartConfigChangeStream(ChangeStreamEventFunc<BsonDocument> changeStreamCallback,
            MongoChangeStreamParams changeStreamParams = null)
        {
            StartConfigChangeStream(changeStreamCallback, changeStreamParams, null);
        }

        /// <summary>
        /// Watches Configs as raw BsonDocument, so callbacks receive untyped entities whatever T
        /// was used to save them.
        /// </summary>
        public void StartConfigChangeStream(ChangeStreamEventFunc<BsonDocument> changeStreamCallback,
            MongoChangeStreamParams changeStreamParams, Action<bool> onChangeStreamOpened)
        {
            StartChangeStreamLoop(MongoDatabase.GetCollection<BsonDocument>(CONFIGS_COLLECTION_NAME), changeStreamCallback,
                changeStreamParams, ChangeStreamCancellationTokenSource.Token, onChangeStreamOpened);
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.SaveConfigMapValue{T}(string,string,T,UpdateOptionsEx)"/>
        /// </summary>
        public void SaveConfigMapValue<T>(string map, string key, T value, UpdateOptionsEx updateOptionsEx = null)
        {
            var buildCollection = MongoDatabase.GetCollection<ConfigMapEntity<T>>(CONFIG_MAPS_COLLECTION_NAME);
            // The document id joins map and key with '.', for example map "Colors" and key "bg"
            // give "Colors.bg".
            var name = GenerateConfigMapKey(map, key);
            if (DbAuditLog != null)
            {
                if (updateOptionsEx?.AuditInfo != null)
                {
                    // auditable
                    var orig = buildCollection.FindOneAndUpdate(
                        Builders<ConfigMapEntity<T>>.Filter.Where(x => x.Id == name),
                        Builders<ConfigMapEntity<T>>.Update
                            .Set(x => x.Val, value)
                            .Set(x => x.UpdatedOn, DateTime.UtcNow)
                            .SetOnInsert(x => x.Map, map)
                            .SetOnInsert(x => x.Key, key)
                            .SetOnInsert(x => x.CreatedOn, DateTime.UtcNow),
                        new FindOneAndUpdateOptions<ConfigMapEntity<T>> {IsUpsert = true, ReturnDocument = ReturnDocument.Before}
                    );
                    var propCalling = GetCallingMethodNames(5);
                    var auditLogInfo = new AuditLogInfo
                    {
                        DataBaseName = DatabaseName,
                        CollectionName = CONFIG_MAPS_COLLECTION_NAME,
                        EntityName = typeof(T).Name,
                        RecordId = name,
                        Action = AuditDbAction.Save,
                        AuditUserInfo = updateOptionsEx.AuditInfo,
                        DataBefore = MongoHelper.SerializeDocument(orig != null ? orig.Val : (object)null),
                        DataAfter = MongoHelper.SerializeDocument(value),
                        FieldName = null,
                        // state where we did the saving for debugging
                        Caller = string.Join("; ", propCalling),
                    };
                    if (orig != null && orig.Val != null && value != null)
                    {
                        auditLogInfo.DataDiff = JsonUtils
                            .CompareJsons(JsonConvert.SerializeObject(orig.Val), JsonConvert.SerializeObject(value))
                            ?.ToString();
                    }
                    // the remote time of the operation, just in case
                    auditLogInfo.AuditUserInfo.Time = DateTime.UtcNow;
                    DbAuditLog.SaveAuditRecord(auditLogInfo);
                    return;
                }
            }
            buildCollection.UpdateOne(x => x.Id == name,
                Builders<ConfigMapEntity<T>>.Update
                    .Set(x => x.Val, value)
                    .Set(x => x.UpdatedOn, DateTime.UtcNow)
                    .SetOnInsert(x => x.Map, map)
                    .SetOnInsert(x => x.Key, key)
                    .SetOnInsert(x => x.CreatedOn, DateTime.UtcNow),
                new UpdateOptions {IsUpsert = true});
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.SaveConfigMapValues{T}(string,System.Collections.Generic.Dictionary{string,T},bool,UpdateOptionsEx)"/>
        /// </summary>
        public void SaveConfigMapValues<T>(string map, Dictionary<string, T> valueList, bool replaceList = false, UpdateOptionsEx updateOptionsEx = null)
        {
            // With replaceList, every existing entry of the map is deleted before the new values
            // are written. When audited, one DelAll record per deleted document goes to DbAuditLog
            // in a single bulk call before the delete.
            if (replaceList)
            {
                var collection = MongoDatabase.GetCollection<ConfigMapEntity<T>>(CONFIG_MAPS_COLLECTION_NAME);
                var deleteFilter = Builders<ConfigMapEntity<T>>.Filter.Where(x => x.Map == map);
                if (DbAuditLog != null)
                {
                    if (updateOptionsEx?.AuditInfo != null)
                    {
                        var origItems = collection.Find(deleteFilter).ToList();
                        var delList = new List<AuditLogInfo>();
                        foreach (var orig in origItems)
                        {
                            var origId = orig.Id;
                            var auditLogInfo = new AuditLogInfo
                            {
                                DataBaseName = DatabaseName,
                                CollectionName = CONFIG_MAPS_COLLECTION_NAME,
                                EntityName = typeof(T).Name,
                                RecordId = origId,
                                Action = AuditDbAction.DelAll,
                                AuditUserInfo = updateOptionsEx.AuditInfo,
                                DataBefore = MongoHelper.SerializeDocument(orig),
                                FieldName = null,
                                Caller = string.Join("; ", GetCallingMethodNames(5)),
                            };
                            // the remote time of the operation, just in case
                            auditLogInfo.AuditUserInfo.Time = DateTime.UtcNow;
                            delList.Add(auditLogInfo);
                        }
                        DbAuditLog.SaveAuditBulkRecords(delList);
                    }
                }
                // The delete and the saves that follow are separate operations, so a failure
                // during the loop leaves the map holding only the values saved so far.
                collection.DeleteMany(deleteFilter);
            }
            // Each value goes through SaveConfigMapValue and so gets its own upsert and, when
            // audited, its own Save record.
            foreach (var pair in valueList)
            {
                SaveConfigMapValue(map, pair.Key, pair.Value, updateOptionsEx);
            }
        }

        public T GetConfigMapValue<T>(string map, string key)
        {
            return GetConfigMapValueWithTime<T>(map, key).Val;
        }

        /// <summary>
        /// Same lookup and type check as GetConfigWithTime, on the "map.key" id in ConfigMaps.
        /// </summary>
        public (DateTime Time, T Val) GetConfigMapValueWithTime<T>(string map, string key)
        {
            RegisterClassMap<T>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });
            var id = GenerateConfigMapKey(map, key);
            var buildCollection = MongoDatabase.GetCollection<ConfigMapEntity<T>>(CONFIG_MAPS_COLLECTION_NAME);
            var q = buildCollection.AsQueryable();
            var entity = q.FirstOrDefault(x => x.Id == id);
            if (entity != null && entity.Val != null)
            {
                // check if T is of type correctly
                if (entity.Val is T)
                {
                    return (entity.UpdatedOn, entity.Val);
                }
            }
            return (default(DateTime), default(T));
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.GetConfigMapValueCached{T}(string,string,int)"/>
        /// </summary>
        public T GetConfigMapValueCached<T>(string map, string key, int cacheTimeoutSeconds = 60)
        {
            AssertTenant(nameof(GetConfigMapValueCached));
            // Shares the instance cache with configs under the "configmap_" prefix; as with
            // GetConfigCached, the key ignores T and a missing value is cached as default(T).
            var cacheKey = "configmap_" + map + "_" + key;
            if (_configCache.TryGetValue(cacheKey, out var item))
            {
                if ((DateTime.UtcNow - item.Time).TotalSeconds < cacheTimeoutSeconds)
                {
                    return (T) item.Val;
                }
            }
            var value = GetConfigMapValue<T>(map, key);
            _configCache[cacheKey] = (DateTime.UtcNow, value);
            return value;
        }

        public Dictionary<string, T> GetConfigMapValues<T>(string map, List<string> keys = null)
        {
            // Drops the times from GetConfigMapValuesWithTime, keeping the same keys.
            return GetConfigMapValuesWithTime<T>(map, keys).Select(x => new {x.Key, x.Value.Val}).ToDictionary(x => x.Key, x => x.Val);
        }

        /// <summary>
        /// Queries by the Map field rather than by id prefix, so it relies on the Map value set
        /// when each entry was first inserted. The result is keyed by Key.
        /// </summary>
        public Dictionary<string, (DateTime Time, T Val)> GetConfigMapValuesWithTime<T>(string map, List<string> keys = null)
        {
            RegisterClassMap<T>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });
            var buildCollection = MongoDatabase.GetCollection<ConfigMapEntity<T>>(CONFIG_MAPS_COLLECTION_NAME);
            var q = buildCollection.AsQueryable().Where(x => x.Map == map);
            if (keys != null)
            {
                // A null key list returns the whole map; an empty list returns an empty
                // dictionary, because nothing is contained in it.
                q = q.Where(x => keys.Contains(x.Key));
            }
            return q.ToList().ToDictionary(x => x.Key, x => (x.UpdatedOn, x.Val));
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.GetConfigMapValuesCached{T}(string,int)"/>
        /// </summary>
        public Dictionary<string, T> GetConfigMapValuesCached<T>(string map, int cacheTimeoutSeconds = 60)
        {
            AssertTenant(nameof(GetConfigMapValuesCached));
            // The cached dictionary is the instance returned to every caller within the timeout,
            // so callers share it and should not modify it.
            var cacheKey = "configmaps_" + map;
            if (_configCache.TryGetValue(cacheKey, out var item))
            {
                if ((DateTime.UtcNow - item.Time).TotalSeconds < cacheTimeoutSeconds)
                {
                    return (Dictionary<string, T>) item.Val;
                }
            }
            var value = GetConfigMapValues<T>(map);
            _configCache[cacheKey] = (DateTime.UtcNow, value);
            return value;
        }

        /// <summary>
        /// Same behaviour as RemoveConfigValue, applied to the "map.key" id in ConfigMaps.
        /// </summary>
        public bool RemoveConfigMapValue<T>(string map, string key, UpdateOptionsEx updateOptionsEx)
        {
            var id = GenerateConfigMapKey(map, key);
            var filter = Builders<ConfigMapEntity<T>>.Filter.Where(x => x.Id == id);
            var buildCollection = MongoDatabase.GetCollection<ConfigMapEntity<T>>(CONFIG_MAPS_COLLECTION_NAME);
            if (DbAuditLog != null)
            {
                if (updateOptionsEx?.AuditInfo != null)
                {
                    // auditable
                    var origEntity = buildCollection.FindOneAndDelete(filter);
                    if (origEntity != null)
                    {
                        var auditLogInfo = new AuditLogInfo
                        {
                            DataBaseName = DatabaseName,
                            CollectionName = CONFIG_MAPS_COLLECTION_NAME,
                            EntityName = nameof(ConfigMapEntity<T>),
                            RecordId = id,
                            Action = AuditDbAction.Delete,
                            AuditUserInfo = updateOptionsEx.AuditInfo,
                            DataBefore = JsonConvert.SerializeObject(origEntity, Formatting.Indented, _jsonSettings),
                        };
                        // the remote time of the operation, just in case
                        auditLogInfo.AuditUserInfo.Time = DateTime.UtcNow;
                        DbAuditLog.SaveAuditRecord(auditLogInfo);
                    }
                    return origEntity != null;
                }
            }
            var deleteResult = buildCollection.DeleteOne(filter);
            return deleteResult.DeletedCount == 1;
        }

        /// <summary>
        /// Only the first '.' is used when the id is split again in
        /// ConfigMaps_ChangeStreamEventCallback. Map "a" with key "b.c" gives "a.b.c" and splits
        /// back correctly; map "x.y" with key "z" gives "x.y.z", which splits back as map "x", key
        /// "y.z".
        /// </summary>
        private static string GenerateConfigMapKey(string map, string key)
        {
            return map + "." + key;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.StartConfigMapChangeStream"/>
        /// </summary>
        public void StartConfigMapChangeStream(ChangeStreamConfigMapEventFunc changeStreamCallback,
            MongoChangeStreamParams changeStreamParams = null)
        {
            StartConfigMapChangeStream(changeStreamCallback, changeStreamParams, null);
        }

        /// <summary>
        /// The caller's callback is carried in ExtraData of the parameter object and read back for
        /// each event. Because the parameter object is modified, two streams started with the same
        /// object both call whichever callback was stored last.
        /// </summary>
        public void StartConfigMapChangeStream(ChangeStreamConfigMapEventFunc changeStreamCallback,
            MongoChangeStreamParams changeStreamParams, Action<bool> onChangeStreamOpened)
        {
            if (changeStreamParams == null)
            {
                changeStreamParams = new MongoChangeStreamParams();
            }
            changeStreamParams.ExtraData = changeStreamCallback;
            StartChangeStreamLoop(MongoDatabase.GetCollection<BsonDocument>(CONFIG_MAPS_COLLECTION_NAME),
                ConfigMaps_ChangeStreamEventCallback, changeStreamParams, ChangeStreamCancellationTokenSource.Token, onChangeStreamOpened);
        }

        /// <summary>
        /// Adapts the generic collection callback to ChangeStreamConfigMapEventFunc by recovering
        /// map and key from the document id.
        /// </summary>
        private void ConfigMaps_ChangeStreamEventCallback(ChangeStreamOperationType operationType, string documentKey,
            Dictionary<string, string> updatedFields, BsonDocument entity, AuditUserInfo auditUserInfo, 
            MongoChangeStreamParams changeStreamParams)
        {
            // DocumentKey -> {{ "_id" : "Map.Key" }}; drop and invalidate events have none.
            if (documentKey == null) return;
            // documentKey is JSON such as {"_id":"Colors.bg"}; parsing it and reading _id gives
            // "Colors.bg".
            var id = BsonDocument.Parse(documentKey)["_id"].ToString();
            // "Colors.bg" splits into "Colors" and "bg". An id without any '.' gives one token and
            // the event is dropped.
            var tokens = id.Split(new [] {'.'}, 2); // Key can contain a "."
            if (tokens.Length != 2) return;
            (changeStreamParams.ExtraData as ChangeStreamConfigMapEventFunc)?.Invoke(
                operationType, documentKey, tokens[0], tokens[1], updatedFields, entity);
        }

        public string DatabaseName { get { return _database.DatabaseNamespace.DatabaseName; } }

        public IMongoDatabase MongoDatabase { get { return _database; } }

        public MongoClient MongoClient { get { return _client; } }

        /// <summary>
        /// Every read of the database goes through AssertTenant, so DatabaseName, MongoDatabase and
        /// the methods that use them are checked too. The setter writes the backing field directly
        /// and is used only during InitCore.
        /// </summary>
        protected internal IMongoDatabase _database
        {
            get
            {
                AssertTenant(nameof(_database));
                return _databaseValue;
            }
            set => _databaseValue = value;
        }

        private IMongoDatabase _databaseValue;

        protected internal MongoClient _client { get; set; }

        /// <summary>
        /// Static, so one audit sink serves every instance in the process. While it is null, every
        /// config write and delete skips auditing, even when AuditInfo is supplied.
        /// </summary>
        public static IAuditLog DbAuditLog { get; set; }

        /// <summary>
        /// Counter document in the NextIdentity collection. Id is the counter name and NextIdentity
        /// is the last id handed out.
        /// </summary>
        private class NextIdentityRecord
        {
            public string Id { get; set; }
            public int NextIdentity { get; set; }
        }

        /// <summary>
        /// Bucket used by the GridFS upload, download and delete methods, created in InitCore with
        /// the options given to Init.
        /// </summary>
        protected internal IGridFSBucket gridFS;

        /// <summary>
        /// Tenant-checked on every read, like _database.
        /// </summary>
        private IMongoCollection<NextIdentityRecord> _NextIdentity
        {
            get
            {
                AssertTenant(nameof(_NextIdentity));
                return _nextIdentityValue;
            }
            set => _nextIdentityValue = value;
        }
        private IMongoCollection<NextIdentityRecord> _nextIdentityValue;

        /// <summary>
        /// Null until SetMetricsRecordsManager is called.
        /// </summary>
        internal MetricsRecordsManager MetricsRecordsManager;

        /// <summary>
        /// True once Dispose() has been invoked.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Captured once in the constructor and passed to the tenant guard on each check.
        /// </summary>
        private readonly string _ownerTenant;
        /// <summary>
        /// True only while Init runs, which suspends AssertTenant so InitCore can use _database,
        /// including inside MigrateConfigs, before construction has finished.
        /// </summary>
        private bool _initializing;

        /// <summary>
        /// The tenant name (tenant connection string) this DAL instance was created for.
        /// </summary>
        public string OwnerTenant => _ownerTenant;

        /// <summary>
        /// Checks are skipped when the guard mode is Off or during Init; otherwise
        /// DalTenantGuard.Assert receives the owner tenant, the runtime class name and the member
        /// being accessed.
        /// </summary>
        internal void AssertTenant(string site)
        {
            if (DalTenantGuard.Mode == GuardMode.Off || _initializing) return;
            DalTenantGuard.Assert(_ownerTenant, GetType().Name, site);
        }

        /// <summary>
        /// Runs once, before the class is first used, so these conventions are in place before any
        /// class map in this class is built. Enums are stored as strings for every type, extra
        /// stored fields are ignored for every type, the serializers from BsonSerializerService are
        /// registered, and object-typed members are deserialized with an ObjectSerializer that
        /// allows every type.
        /// </summary>
        static BaseMongoDal()
        {
            var enumStringPack = new ConventionPack { new EnumRepresentationConvention(BsonType.String) };
            ConventionRegistry.Register("EnumStringConvention", enumStringPack, t => true);
            var ignoreExtraElementsPack = new ConventionPack { new IgnoreExtraElementsConvention(true) };
            ConventionRegistry.Register("IgnoreExtraElementsConvention", ignoreExtraElementsPack, type => true);
            new BsonSerializerService().RegisterSerializers();
            BsonSerializer.RegisterSerializer<object>(new ObjectSerializer(type => true));
        }

        protected BaseMongoDal(MongoConfig dbConfig) : this(dbConfig, null)
        {
        }

        /// <summary>
        /// Tenant-aware overload: <paramref name="ownerTenantName"/> is the tenant connection-string name the
        /// caller asked for.
        /// </summary>
        protected BaseMongoDal(MongoConfig dbConfig, string ownerTenantName)
        {
            // The owner is captured before Init, because the tenant check needs it for every later
            // database access.
            _ownerTenant = DalTenantGuard.CaptureOwner(ownerTenantName, GetType().Name);
            Init(dbConfig.ToMongoClientSettings(), dbConfig.DbName, null, dbConfig.GridFSBucketOptions);
        }

        protected BaseMongoDal(string connectionString, string dbName)
        {
            _ownerTenant = DalTenantGuard.CaptureOwner(null, GetType().Name);
            // When either value is empty, Init is skipped and the instance has no client or
            // database, so members that use _database fail.
            if (!string.IsNullOrEmpty(connectionString) && !string.IsNullOrEmpty(dbName))
            {
                Init(MongoClientSettings.FromConnectionString(connectionString), dbName);
            }
        }

        /// <summary>
        /// Builds a default MongoConfig holding only the database name and prints the name to the
        /// console.
        /// </summary>
        protected BaseMongoDal(string dbName) : this(new MongoConfig{DbName = dbName})
        {
            Console.WriteLine(dbName);
        }

        public void SetMetricsRecordsManager(MetricsRecordsManager.OnMetricsMinuteEventFunc onMetricsMinuteEventFunc, Action<Exception, string> onError = null)
        {
            MetricsRecordsManager = new MetricsRecordsManager(onMetricsMinuteEventFunc, onError);
        }

        public static void DropDatabase(string dbName)
        {
            DropDatabase("localhost", dbName);
        }

        /// <summary>
        /// Creates a new client for host:27017 on every call, outside the shared client cache, with
        /// no credentials or other settings.
        /// </summary>
        public static void DropDatabase(string host, string dbName)
        {
            MongoClient dbClient = new MongoClient("mongodb://" + host + ":27017");
            dbClient.DropDatabase(dbName);
        }

        public IMongoCollection<BsonDocument> GetCollection(string collectionName)
        {
            return  _database.GetCollection<BsonDocument>(collectionName);
        }

        public string GetClientSettingsString()
        {
            return _database.Client.Settings.ToString();
        }

        public IEnumerable<string> GetAllCollectionNames()
        {
            return _database.ListCollections().ToList().Select(x => x.GetValue("name").ToString()).ToList();
        }

        public string GetServerSettings()
        {
            List<string> hosts;
            if (_database.Client.Settings.Servers != null && _database.Client.Settings.Servers.Count() > 1)
            {
                hosts = _database.Client.Settings.Servers.Select(x => x.Host + ":" + x.Port).ToList();
            }
            else
            {
                hosts = new List<string> {_database.Client.Settings.Server.Host + ":" + _database.Client.Settings.Server.Port};
            }
            var replicaSetName = _database.Client.Settings.ReplicaSetName;
            return JsonConvert.SerializeObject(new {Hosts = hosts, ReplicaSetName = replicaSetName, DbName = _database.DatabaseNamespace.DatabaseName});
        }

        /// <summary>
        /// Registers T only the first time; later calls, and their initializers, have no effect
        /// even when they pass a different initializer.
        /// </summary>
        public static void RegisterClassMap<T>(Action<BsonClassMap<T>> classMapInitializer)
        {
            lock(lockRegisterClassMapObj)
            {
                if (!BsonClassMap.IsClassMapRegistered(typeof(T)))
                {
                    BsonClassMap.RegisterClassMap(classMapInitializer);
                }
            }
        }

        public static void RegisterClassMap<T>()
        {
            lock(lockRegisterClassMapObj)
            {
                if (!BsonClassMap.IsClassMapRegistered(typeof(T)))
                {
                    BsonClassMap.RegisterClassMap<T>();
                }
            }
        }

        /// <summary>
        /// Process-wide client cache keyed by the settings' string form, so instances with equal
        /// settings share one MongoClient and its connection pool. Guarded by locking the
        /// dictionary itself.
        /// </summary>
        private static Dictionary<string, MongoClient> _clientsMap = new Dictionary<string, MongoClient>();

        private static MongoClient GetMongoClient(MongoClientSettings mongoSettings)
        {
            var configStr = mongoSettings.ToString();
            lock (_clientsMap)
            {
                if (!_clientsMap.TryGetValue(configStr, out var client))
                {
                    // Both branches print the host string so the console shows whether a new
                    // connection was opened or an existing one reused.
                    Console.WriteLine("new mongo connection for " + GetHostForCommandLineParam(mongoSettings)); // allow viewing here in case of problems
                    client = new MongoClient(mongoSettings);
                    _clientsMap[configStr] = client;
                }
                else
                {
                    Console.WriteLine("reuse mongo connection for " + GetHostForCommandLineParam(mongoSettings)); // allow viewing here in case of problems
                }
                return client;
            }
        }

        /// <summary>
        /// Set by SetLicense and checked by CheckLicense; both stay null until SetLicense is
        /// called.
        /// </summary>
        private LicenseRecord _licenseRecord;
        private string _licenseSignature;

        /// <summary>
        /// Verification key passed to CryptoUtils.RsaVerifySign in CheckLicense.
        /// </summary>
        private string _publicKey = "<RSAKeyValue><Modulus>ndksgi7B92BubaWn8kDLtxrBrtuKlo3RxhOtdnsxIMq0SGJGEBrLNQE/jokuKRd/+tIEBPxweiGj3sZMvI0+5tP0due8A31D3kcwi1rkOPVxl8YAXQIxHzXMb4WLgAWjtbZ7Rq0/EZyRULl0Q20AwCbPXpfd1kJkf5XLwm21iruzo1PbZU7vFHErD6wxlfzc2fP2onuES5uNhn6zf8IQlxPoX+9cC/W+wA5kWdNZ3crY/ZZMvBIKVxFB2qafx6Hu06i+AZ6hyTWpqurtHozm6BluiZ1iW5x+4bsE81XqOFOzSu+7DdvDOlEJimRnO5vwJwogPBOr4VzzUtae6/B6XneCS5dMNt6RjFJNVAisDUJXwDlA2RDGlqSwWexn+4jXvrJHXGp87Z1hwZD5vLIuY4muO6wtGkP8+ck3HOSuw96DreEn1XY/3+QTv4v5hfo+l5TV/EQsRBxSQZBGeJh3JDP7v7Tc9nC9Z+ezTM2lvsZPqayHgYmzI2e/0Y4WFjruxHU3PF4I1JYRv8dGjH+she7IDHV0RTQNmbLRHB0TUvHRAcb5x6swosHQL1WsjpcQHoE6Lcs9VBE5s+NlEvNvCOZA87kUs2kBYB2TZSmAuC9leALSst4xyinRHUjFrGzpR3nAC+S9iHYEdYIf+B/9KDPmCmYdAEjL05EDR5YBdW0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Cache of public properties per type, keyed by the type's full name and filled by
        /// GetPropertyInfoMap under a lock on this dictionary.
        /// </summary>
        protected static Dictionary<string, Dictionary<string, PropertyInfo>> _propertyInfoByTypeMap = new Dictionary<string, Dictionary<string, PropertyInfo>>();

        /// <summary>
        /// Builds the DB clients / collections and assigns every member.
        /// </summary>
        protected void Init(MongoClientSettings mongoSettings, string dbName, ReadPreference readPreference = null,
            GridFSBucketOptions gridFSBucketOptions = null)
        {
            // The flag is cleared in finally, so a failed Init does not leave tenant checks
            // switched off.
            _initializing = true;
            try
            {
                InitCore(mongoSettings, dbName, readPreference, gridFSBucketOptions);
            }
            finally
            {
                _initializing = false;
            }
        }

        /// <summary>
        /// The order matters: the client and database come first, then the read preference, because
        /// every later collection and the GridFS bucket are taken from the resulting database. The
        /// migrations run last, against that database.
        /// </summary>
        private void InitCore(MongoClientSettings mongoSettings, string dbName, ReadPreference readPreference, GridFSBucketOptions gridFSBucketOptions)
        {
            _client = GetMongoClient(mongoSettings);
            _database = _client.GetDatabase(dbName);
            if (readPreference != null)
                _database = _database.WithReadPreference(readPreference);
            _NextIdentity = _database.GetCollection<NextIdentityRecord>("NextIdentity");
            var confMapCollection = _database.GetCollection<BsonDocument>(CONFIG_MAPS_COLLECTION_NAME);
            // Ascending indexes on Map and Key back the filters in GetConfigMapValuesWithTime.
            // Creating an index that already exists with the same spec leaves it in place, so this
            // can run on every Init.
            confMapCollection.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(Builders<BsonDocument>.IndexKeys.Ascending("Map")));
            confMapCollection.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(Builders<BsonDocument>.IndexKeys.Ascending("Key")));
            gridFS = new GridFSBucket(_database, gridFSBucketOptions);
            MigrateConfigs(CONFIGS_COLLECTION_NAME);
            MigrateConfigs(CONFIG_MAPS_COLLECTION_NAME);
        }

        internal static Dictionary<string, PropertyInfo> GetPropertyInfoMap(Type type)
        {
            lock (_propertyInfoByTypeMap)
            {
                if (!_propertyInfoByTypeMap.TryGetValue(type.FullName, out var map))
                {
                    map = type.GetProperties().ToDictionary(x => x.Name);
                    _propertyInfoByTypeMap[type.FullName] = map;
                }
                return map;
            }
        }

        /// <summary>
        /// Deletes only the first stored file with that name and returns false when none exists.
        /// </summary>
        public bool TryDeleteFileFromGridFSBucket(string filename)
        {
            AssertTenant(nameof(TryDeleteFileFromGridFSBucket));
            var fileFilter = Builders<GridFSFileInfo>.Filter.Eq(info => info.Filename, filename);
            var file = gridFS.Find(fileFilter).FirstOrDefault();
            if (file != null)
            {
                gridFS.Delete(file.Id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The local file must already exist, because it is opened with FileMode.Open.
        /// </summary>
        public void UploadFileToDBWithGridFS(string path, string filename)
        {
            AssertTenant(nameof(UploadFileToDBWithGridFS));
            using (Stream fileStream = new FileStream(path, FileMode.Open))
            {
                gridFS.UploadFromStream(filename, fileStream);
            }
        }

        /// <summary>
        /// Creates or overwrites the local file and fills it with the GridFS file of that name, by
        /// default its latest revision.
        /// </summary>
        public void DownloadFileFromDBWithGridFS(string path, string filename)
        {
            AssertTenant(nameof(DownloadFileFromDBWithGridFS));
            using (Stream fileStream = new FileStream(path, FileMode.Create))
            {
                gridFS.DownloadToStreamByName(filename, fileStream);
            }
        }

        /// <summary>
        /// Disposes this MongoDAL object.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return here, so the token is cancelled at most once. The shared
            // MongoClient is not disposed, because other instances may use it.
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;

            if (ChangeStreamCancellationTokenSource != null && !ChangeStreamCancellationTokenSource.IsCancellationRequested)
            {
                ChangeStreamCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Frame 0, this method itself, is skipped. Frames are read from min(FrameCount, maxFrames)
        /// down to 1, so the list runs from the outermost frame to the direct caller; with the
        /// default of 5 it holds up to five "Type.Method" entries.
        /// </summary>
        public static List<string> GetCallingMethodNames(int maxFrames = 5)
        {
            var methods = new List<string>();
            var st = new StackTrace();
            for (int i = Math.Min(st.FrameCount, maxFrames); i > 0; i--)
            {
                var sf = st.GetFrame(i);
                var method = sf?.GetMethod();
                methods.Add(method?.DeclaringType?.FullName + "." + method?.Name);
            }
            return methods;
        }

        public static (LicenseRecord licenseRecord, string licenseSignature) ReadLicense(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var lines = File.ReadAllLines(path);
                    if (lines.Length >= 3)
                    {
                        return (JsonConvert.DeserializeObject<LicenseRecord>(lines[0]), lines[2]);
                    }
                }
            }
            catch
            {
                // ignored
            }
            return (null, null);
        }

        public void SetLicense(LicenseRecord licenseRecord, string licenseSignature)
        {
            _licenseRecord = licenseRecord;
            _licenseSignature = licenseSignature;
        }

        /// <summary>
        /// <inheritdoc cref="IBaseDal.CheckLicense"/>
        /// </summary>
        public bool CheckLicense(out LicenseStatus licenseStatus)
        {
            var hosts = GetHosts();
            if (hosts.Count == 1)
            {
                if (hosts[0] == "localhost" || hosts[0] == "127.0.0.1")
                {
                    licenseStatus = LicenseStatus.LocalhostNoNeedLicense;
                    return true;
                }
            }
            if (_licenseRecord == null)
            {
                licenseStatus = LicenseStatus.LicenseNotSet;
                return false;
            }
            // The signature is checked against the canonical text built by
            // LicenseRecordToPlainText, so any change to that format invalidates every existing
            // signature.
            var message = LicenseRecordToPlainText(_licenseRecord);
            if (!CryptoUtils.RsaVerifySign(_publicKey, message, _licenseSignature))
            {
                licenseStatus = LicenseStatus.LicenseNotVerified;
                return false;
            }
            // The license counts as expired from the exact moment of ExpirationDate, compared in
            // UTC.
            if (_licenseRecord.ExpirationDate <= DateTime.UtcNow)
            {
                licenseStatus = LicenseStatus.LicenseExpired;
                return false;
            }

            // GetHosts lowercases host names, so the licensed host list has to hold lowercase
            // names for them to match.
            foreach (var host in hosts)
            {
                if (!_licenseRecord.Hosts.Contains(host))
                {
                    licenseStatus = LicenseStatus.HostNotLicensed;
                    return false;
                }
            }
            licenseStatus = LicenseStatus.LicenseOk;
            return true;
        }

        /// <summary>
        /// Produces "LicenseTo:X, ExpirationDate:yyyy-MM-dd, Hosts:a,b". Hosts are sorted, so their
        /// order in the record does not change the signed text, and only the date part of
        /// ExpirationDate is included.
        /// </summary>
        public static string LicenseRecordToPlainText(LicenseRecord licenseRecord)
        {
            return $"LicenseTo:{licenseRecord.LicenseTo}, " +
                   $"ExpirationDate:{licenseRecord.ExpirationDate:yyyy-MM-dd}, " +
                   $"Hosts:{string.Join(",", licenseRecord.Hosts.OrderBy(x => x))}";
        }

        /// <summary>
        /// IMongoDbConnection method
        /// </summary>
        public int GetNextIdentity(string name)
        {
            return GetNextIdentities(name, 1);
        }

        /// <summary>
        /// IMongoDbConnection method
        /// </summary>
        public int GetNextIdentities(string name, int count)
        {
            // This is done atomically so that read of the current NextIdentity and incrementing it by "count" afterwards
            // are done at the same time.
            // NOTE: On findOneAndUpdate the update is transparently wrapped into {$set {...}}, if entity doesn't contain $... styled
            // update operators! -> So we need to use $inc to increment the NextIdentity value atomically.
            var result = _NextIdentity.FindOneAndUpdate<NextIdentityRecord>(
                Builders<NextIdentityRecord>.Filter.Where(x => x.Id == name),
                Builders<NextIdentityRecord>.Update.Inc(x => x.NextIdentity, count),
                new FindOneAndUpdateOptions<NextIdentityRecord>
                {
                    IsUpsert = true,
                    // we want to return the updated document
                    ReturnDocument = ReturnDocument.After
                });
            // The counter then holds the last id of the reserved block. With a stored value of 10
            // and count 3, the update leaves 13 and the method returns 11, reserving 11 to 13. A
            // missing counter is created with the value count, so the first call returns 1.
            return result.NextIdentity - count + 1;
        }

        /// <summary>
        /// Moves the counter forward so that ids already used in the collection, or below minValue,
        /// are never handed out again. It never lowers an existing counter.
        /// </summary>
        public void VerifyNextIdentity<T>(string name, IQueryable<T> queryable, int minValue = 0) where T : IEntityIntId
        {
            // Reads only the highest Id. With no documents, the projected FirstOrDefault is null.
            var maxId = queryable.Select(x => new {Id = ((IEntityWithId<int>)x).Id}).OrderByDescending(x => x.Id).FirstOrDefault();
            var nextIdentity = _NextIdentity.AsQueryable().FirstOrDefault(x => x.Id == name);
            // An empty collection sets the counter to minValue when the counter is missing or
            // below it; with minValue 0, the next GetNextIdentity then returns 1.
            if (maxId == null)
            {
                if (nextIdentity == null)
                {
                    InitNextIdentity(name, minValue);
                }
                if (nextIdentity != null && nextIdentity.NextIdentity < minValue)
                {
                    InitNextIdentity(name, minValue);
                }
            }
            else
            {
                // With a maximum Id of 120, minValue 0 and a stored value of 100, the counter is
                // set to 120 and the next id is 121. A stored value of 500 is left as it is.
                var maxIdInt = Math.Max(maxId.Id, minValue);
                if (nextIdentity == null || nextIdentity.NextIdentity < maxIdInt)
                {
                    InitNextIdentity(name, maxIdInt);
                }
            }
        }

        /// <summary>
        /// Raises the counter to minValue when it is missing or lower; a higher counter is left
        /// unchanged.
        /// </summary>
        public void VerifyNextIdentity(string name, int minValue)
        {
            var nextIdentity = _NextIdentity.AsQueryable().FirstOrDefault(x => x.Id == name);
            if (nextIdentity == null || nextIdentity.NextIdentity < minValue)
            {
                InitNextIdentity(name, minValue);
            }
        }

        /// <summary>
        /// Upserts the counter to exactly value, so the next GetNextIdentity returns value + 1.
        /// Unlike VerifyNextIdentity, it can move the counter backwards.
        /// </summary>
        public void InitNextIdentity(string name, int value)
        {
            _NextIdentity.UpdateOne(x => x.Id == name, Builders<NextIdentityRecord>.Update.Set(x => x.NextIdentity, value),  new UpdateOptions {IsUpsert = true});
        }

        /// <summary>
        /// Clients for the Raw methods, keyed by connection string, and databases keyed by
        /// "connectionString|dbName". They are separate from _clientsMap and are never removed.
        /// </summary>
        private static ConcurrentDictionary<string, MongoClient> _rawClientMap = new ConcurrentDictionary<string, MongoClient>();
        private static ConcurrentDictionary<string, IMongoDatabase> _rawDatabaseMap = new ConcurrentDictionary<string, IMongoDatabase>();

        public static List<string> RawGetDbNames(string connectionString)
        {
            var cursor = GetRawClient(connectionString).ListDatabaseNames();
            return cursor.ToList();
        }

        public static List<string> RawGetAllCollectionNames(string connectionString, string dbName)
        {
            return GetRawDatabase(connectionString, dbName).ListCollections().ToList().Select(x => x.GetValue("name").ToString()).ToList();
        }

        /// <summary>
        /// Runs an ad hoc query against any database and collection and returns each document as a
        /// JSON string in outputMode, by default the first 50 after skip.
        /// </summary>
        public static List<string> ExecuteRawQuery(string connectionString, string dbName, string collectionName, string queryJson, string sortJson, int skip = 0, int limit = 50, JsonOutputMode outputMode = JsonOutputMode.Shell)
        {
            var buildCollection = GetRawDatabase(connectionString, dbName).GetCollection<BsonDocument>(collectionName);
            // A blank query or sort becomes "{}", which matches every document or leaves the order
            // unchanged.
            queryJson = string.IsNullOrWhiteSpace(queryJson) ? "{}" : queryJson;
            sortJson = string.IsNullOrWhiteSpace(sortJson) ? "{}" : sortJson;
            var filter = BsonDocument.Parse(queryJson);
            // Parsing the sort here makes malformed sort JSON fail before any query is sent.
            BsonDocument.Parse(sortJson); // To validate
            var cursor = buildCollection.Find(filter).Sort(sortJson).Skip(skip).Limit(limit).ToList();
            return cursor.Select(x => x.ToJson(new JsonWriterSettings {OutputMode = outputMode})).ToList();
        }

        /// <summary>
        /// A cached database is reused for the same connection string and name; otherwise one is
        /// taken from the cached client for that connection string.
        /// </summary>
        private static IMongoDatabase GetRawDatabase(string connectionString, string dbName)
        {
            var mapKey = connectionString + "|" + dbName;
            if (!_rawDatabaseMap.TryGetValue(mapKey, out var database))
            {
                database = GetRawClient(connectionString).GetDatabase(dbName);
                _rawDatabaseMap[mapKey] = database;
            }
            return database;
        }

        private static MongoClient GetRawClient(string connectionString)
        {
            if (!_rawClientMap.TryGetValue(connectionString, out var client))
            {
                client = new MongoClient(connectionString);
                _rawClientMap[connectionString] = client;
            }
            return client;
        }

        /// <summary>
        /// Upserts each record by Id, replacing the whole stored document. Records are split into
        /// chunks of maxBulkItems, and each chunk is one bulk write.
        /// </summary>
        protected internal void SaveBulkForRefId<T, ID>(List<T> records, IMongoCollection<T> collection, int maxBulkItems = 1000, int maxDegreeOfParallelism = 0)
            where T : IEntityRefId<ID>
            where ID : class
        {
            if (records == null || !records.Any()) return;
            var chunks = CollectionsUtils.Split(records, maxBulkItems);
            // The default of 0, or any value up to 1, runs sequentially. A larger value is capped
            // at the chunk count: 3 chunks with 8 requested start 3 threads.
            maxDegreeOfParallelism = Math.Min(maxDegreeOfParallelism, chunks.Count);
            if (maxDegreeOfParallelism <= 1)
            {
                // no parallel processing
                foreach (var chunk in chunks)
                {
                    SaveBulkForRefIdChunk<T, ID>(collection, chunk);
                }
                return;
            }
            // Every chunk is queued before any consumer starts, and nothing more is added later,
            // so a consumer stops when TryTake finds the queue empty.
            var blockingCollection = new BlockingCollection<List<T>>();
            var exceptions = new ConcurrentBag<Exception>();
            foreach (var chunk in chunks)
            {
                blockingCollection.Add(chunk);
            }
            // One event per thread, set when that thread finishes. WaitHandle.WaitAll accepts at
            // most 64 handles, so the effective parallelism must stay at or below 64.
            var autoResetEvents = new AutoResetEvent[maxDegreeOfParallelism];
            for (var i = 0; i < maxDegreeOfParallelism; i++)
            {
                var auto = new AutoResetEvent(false);
                autoResetEvents[i] = auto;
                new Thread(() => SaveBulkForRefIdConsumner<T, ID>(blockingCollection, collection, auto, exceptions)).Start();
            }
            WaitHandle.WaitAll(autoResetEvents);
            // Only one of the collected exceptions is rethrown, wrapped. Chunks written before the
            // failure stay in the database.
            if (exceptions.TryTake(out var exception))
            {
                throw new Exception("Exception in parallel SaveBulkForRefId", exception);
            }
        }

        /// <summary>
        /// Takes chunks until the queue is empty and writes each one. After an error it records the
        /// exception and empties the queue, so the other consumers stop after their current chunk.
        /// The finally block sets the event in every case, so WaitAll cannot hang on a failed
        /// thread.
        /// </summary>
        private void SaveBulkForRefIdConsumner<T, ID>(BlockingCollection<List<T>> blockingCollection, IMongoCollection<T> mongoCollection, AutoResetEvent autoResetEvent,
            ConcurrentBag<Exception> exceptions)
            where T : IEntityRefId<ID>
            where ID : class
        {
            try
            {
                while (true)
                {
                    if (!blockingCollection.TryTake(out var entities)) break;
                    SaveBulkForRefIdChunk<T, ID>(mongoCollection, entities);
                }
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
                while(blockingCollection.TryTake(out _));
            }
            finally
            {
                autoResetEvent.Set();
            }
        }

        /// <summary>
        /// One ReplaceOne upsert per record, all sent in one bulk write. Bulk writes are ordered by
        /// default, so an error stops the rest of that chunk.
        /// </summary>
        private void SaveBulkForRefIdChunk<T, ID>(IMongoCollection<T> collection, List<T> chunk)
            where T : IEntityRefId<ID>
            where ID : class
        {
            var writes = new List<WriteModel<T>>();
            foreach (var one in chunk)
            {
                var model = new ReplaceOneModel<T>(
                    Builders<T>.Filter.Where(x => x.Id == one.Id),
                    one) { IsUpsert = true };
                writes.Add(model);
            }
            collection.BulkWrite(writes);
        }

        /// <summary>
        /// Same chunking, threading and error handling as SaveBulkForRefId, for entities with
        /// integer Ids.
        /// </summary>
        protected internal void SaveBulkForIntId<T>(List<T> records, IMongoCollection<T> collection, int maxBulkItems = 1000, int maxDegreeOfParallelism = 0)
            where T : IEntityIntId
        {
            if (records == null || !records.Any()) return;
            var chunks = CollectionsUtils.Split(records, maxBulkItems);
            maxDegreeOfParallelism = Math.Min(maxDegreeOfParallelism, chunks.Count);
            if (maxDegreeOfParallelism <= 1)
            {
                // no parallel processing
                foreach (var chunk in chunks)
                {
                    SaveBulkForIntIdChunk(collection, chunk);
                }
                return;
            }
            var blockingCollection = new BlockingCollection<List<T>>();
            var exceptions = new ConcurrentBag<Exception>();
            foreach (var chunk in chunks)
            {
                blockingCollection.Add(chunk);
            }
            var autoResetEvents = new AutoResetEvent[maxDegreeOfParallelism];
            for (var i = 0; i < maxDegreeOfParallelism; i++)
            {
                var auto = new AutoResetEvent(false);
                autoResetEvents[i] = auto;
                new Thread(() => SaveBulkForIntIdConsumner(blockingCollection, collection, auto, exceptions)).Start();
            }
            WaitHandle.WaitAll(autoResetEvents);
            if (exceptions.TryTake(out var exception))
            {
                throw new Exception("Exception in parallel SaveBulkForIntId", exception);
            }
        }

        /// <summary>
        /// Same draining and signalling as SaveBulkForRefIdConsumner.
        /// </summary>
        private void SaveBulkForIntIdConsumner<T>(BlockingCollection<List<T>> blockingCollection, IMongoCollection<T> mongoCollection, AutoResetEvent autoResetEvent,
            ConcurrentBag<Exception> exceptions)
            where T : IEntityIntId
        {
            try
            {
                while (true)
                {
                    if (!blockingCollection.TryTake(out var entities)) break;
                    SaveBulkForIntIdChunk(mongoCollection, entities);
                }
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
                while(blockingCollection.TryTake(out _));
            }
            finally
            {
                autoResetEvent.Set();
            }
        }

        private void SaveBulkForIntIdChunk<T>(IMongoCollection<T> collection, List<T> chunk)
            where T : IEntityIntId
        {
            var writes = new List<WriteModel<T>>();
            foreach (var one in chunk)
            {
                var model = new ReplaceOneModel<T>(
                    Builders<T>.Filter.Where(x => x.Id == one.Id),
                    one) { IsUpsert = true };
                writes.Add(model);
            }
            collection.BulkWrite(writes);
        }

        /// <summary>
        /// Asynchronous form of SaveBulkForRefId. The consumers are tasks rather than threads, and
        /// the result is the total number of write requests sent.
        /// </summary>
        protected internal async Task<int> SaveBulkForRefIdAsync<T, ID>(List<T> records, IMongoCollection<T> collection, int maxBulkItems = 1000, int maxDegreeOfParallelism = 0)
            where T : IEntityRefId<ID>
            where ID : class
        {
            if (records == null || !records.Any()) return 0;
            var chunks = CollectionsUtils.Split(records, maxBulkItems);
            maxDegreeOfParallelism = Math.Min(maxDegreeOfParallelism, chunks.Count);
            if (maxDegreeOfParallelism <= 1)
            {
                var sum = 0;
                // no parallel processing
                foreach (var chunk in chunks)
                {
                    sum += await SaveBulkForRefIdChunkAsync<T, ID>(collection, chunk);
                }
                return sum;
            }
            var blockingCollection = new BlockingCollection<List<T>>();
            foreach (var chunk in chunks)
            {
                blockingCollection.Add(chunk);
            }

            var tasks = new List<Task<int>>();
            for (var i = 0; i < maxDegreeOfParallelism; i++)
            {
                tasks.Add(SaveBulkForRefIdConsumnerAsync<T, ID>(blockingCollection, collection));
            }

            // Task.WhenAll waits for every consumer and rethrows a consumer's exception instead of
            // returning a sum.
            return (await Task.WhenAll(tasks)).Sum();
        }

        /// <summary>
        /// Like the thread consumer, but returns the number of requests it wrote. On error it
        /// empties the queue so the other consumers stop, then rethrows.
        /// </summary>
        private async Task<int> SaveBulkForRefIdConsumnerAsync<T, ID>(BlockingCollection<List<T>> blockingCollection, IMongoCollection<T> mongoCollection)
            where T : IEntityRefId<ID>
            where ID : class
        {
            try
            {
                var sum = 0;
                while (true)
                {
                    if (!blockingCollection.TryTake(out var entities)) break;
                    sum += await SaveBulkForRefIdChunkAsync<T, ID>(mongoCollection, entities);
                }
                return sum;
            }
            catch (Exception ex)
            {
                while(blockingCollection.TryTake(out _));
                throw ex;
            }
        }

        private async Task<int> SaveBulkForRefIdChunkAsync<T, ID>(IMongoCollection<T> collection, List<T> chunk)
            where T : IEntityRefId<ID>
            where ID : class
        {
            var writes = new List<WriteModel<T>>();
            foreach (var one in chunk)
            {
                var model = new ReplaceOneModel<T>(
                    Builders<T>.Filter.Where(x => x.Id == one.Id),
                    one) { IsUpsert = true };
                writes.Add(model);
            }
            var bulkWriteResult = await collection.BulkWriteAsync(writes);
            // RequestCount is the number of models sent, one per record in the chunk, not the
            // number of documents that actually changed.
            return bulkWriteResult.RequestCount;
        }

        /// <summary>
        /// Asynchronous form of SaveBulkForIntId, with the same task-based consumers and summed
        /// request counts as SaveBulkForRefIdAsync.
        /// </summary>
        protected internal async Task<int> SaveBulkForIntIdAsync<T>(List<T> records, IMongoCollection<T> collection, int maxBulkItems = 1000, int maxDegreeOfParallelism = 0)
            where T : IEntityIntId
        {
            if (records == null || !records.Any()) return 0;
            var chunks = CollectionsUtils.Split(records, maxBulkItems);
            maxDegreeOfParallelism = Math.Min(maxDegreeOfParallelism, chunks.Count);
            if (maxDegreeOfParallelism <= 1)
            {
                var sum = 0;
                // no parallel processing
                foreach (var chunk in chunks)
                {
                    sum += await SaveBulkForIntIdChunkAsync(collection, chunk);
                }
                return sum;
            }
            var blockingCollection = new BlockingCollection<List<T>>();
            foreach (var chunk in chunks)
            {
                blockingCollection.Add(chunk);
            }

            var tasks = new List<Task<int>>();
            for (var i = 0; i < maxDegreeOfParallelism; i++)
            {
                tasks.Add(SaveBulkForIntIdConsumnerAsync(blockingCollection, collection));
            }

            return (await Task.WhenAll(tasks)).Sum();
        }

        private async Task<int> SaveBulkForIntIdConsumnerAsync<T>(BlockingCollection<List<T>> blockingCollection, IMongoCollection<T> mongoCollection)
            where T : IEntityIntId
        {
            try
            {
                var sum = 0;
                while (true)
                {
                    if (!blockingCollection.TryTake(out var entities)) break;
                    sum += await SaveBulkForIntIdChunkAsync(mongoCollection, entities);
                }
                return sum;
            }
            catch (Exception ex)
            {
                while(blockingCollection.TryTake(out _));
                throw ex;
            }
        }

        private async Task<int> SaveBulkForIntIdChunkAsync<T>(IMongoCollection<T> collection, List<T> chunk)
            where T : IEntityIntId
        {
            var writes = new List<WriteModel<T>>();
            foreach (var one in chunk)
            {
                var model = new ReplaceOneModel<T>(
                    Builders<T>.Filter.Where(x => x.Id == one.Id),
                    one) { IsUpsert = true };
                writes.Add(model);
            }
            var bulkWriteResult = await collection.BulkWriteAsync(writes);
            return bulkWriteResult.RequestCount;
        }

        /// <summary>
        /// Updates only selected fields: each partial record sets, on the document with the same
        /// Id, the properties it shares with T. Chunking, parallelism and error handling are the
        /// same as in SaveBulkForRefId.
        /// </summary>
        protected internal void UpdateFieldsByPartialEntityBulk<T, TPartial, ID>(List<TPartial> partialRecords,
          IMongoCollection<T> collection, int maxBulkItems = 1000, int maxDegreeOfParallelism = 0)
            where T : IEntityWithId<ID>
            where TPartial : IEntityWithId<ID>
        {
            if (partialRecords == null || !partialRecords.Any()) return;
            var chunks = CollectionsUtils.Split(partialRecords, maxBulkItems);
            maxDegreeOfParallelism = Math.Min(maxDegreeOfParallelism, chunks.Count);
            if (maxDegreeOfParallelism <= 1)
            {
                // no parallel processing
                foreach (var chunk in chunks)
                {
                    UpdateFieldsByPartialEntityBulkChunk<T, TPartial, ID>(collection, chunk);
                }
                return;
            }
            var blockingCollection = new BlockingCollection<List<TPartial>>();
            var exceptions = new ConcurrentBag<Exception>();
            foreach (var chunk in chunks)
            {
                blockingCollection.Add(chunk);
            }
            var autoResetEvents = new AutoResetEvent[maxDegreeOfParallelism];
            for (var i = 0; i < maxDegreeOfParallelism; i++)
            {
                var auto = new AutoResetEvent(false);
                autoResetEvents[i] = auto;
                new Thread(() => UpdateFieldsByPartialEntityBulkConsumner<T, TPartial, ID>(blockingCollection, collection, auto, exceptions)).Start();
            }
            WaitHandle.WaitAll(autoResetEvents);
            if (exceptions.TryTake(out var exception))
            {
                throw new Exception("Exception in parallel UpdateFieldsByPartialEntityBulk", exception);
            }
        }

        /// <summary>
        /// Same draining and signalling as the other thread consumers.
        /// </summary>
        private void UpdateFieldsByPartialEntityBulkConsumner<T, TPartial, ID>(BlockingCollection<List<TPartial>> blockingCollection, IMongoCollection<T> mongoCollection,
            AutoResetEvent autoResetEvent, ConcurrentBag<Exception> exceptions)
            where T : IEntityWithId<ID>
            where TPartial : IEntityWithId<ID>
        {
            try
            {
                while (true)
                {
                    if (!blockingCollection.TryTake(out var entities)) break;
                    UpdateFieldsByPartialEntityBulkChunk<T, TPartial, ID>(mongoCollection, entities);
                }
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
                while(blockingCollection.TryTake(out _));
            }
            finally
            {
                autoResetEvent.Set();
            }
        }

        /// <summary>
        /// Property maps come from the cache in GetPropertyInfoMap, so reflection runs once per
        /// type rather than per chunk.
        /// </summary>
        private void UpdateFieldsByPartialEntityBulkChunk<T, TPartial, ID>(IMongoCollection<T> collection, List<TPartial> chunk)
            where T : IEntityWithId<ID>
            where TPartial : IEntityWithId<ID>
        {
            var dataPartial = GetPropertyInfoMap(typeof(TPartial));
            var data = GetPropertyInfoMap(typeof(T));
            var writes = new List<WriteModel<T>>();
            foreach (var partial in chunk)
            {
                var updates = new List<UpdateDefinition<T>>();
                foreach (var propertyInfo in dataPartial.Values)
                {
                    // Id is skipped because it identifies the document in the filter below rather
                    // than being set.
                    if (propertyInfo.Name == "Id") continue;
                    // Names must match exactly. A partial property that T lacks is ignored: a
                    // partial with Id, Name and Score updates only Name when T has Name but no
                    // Score.
                    if (!data.ContainsKey(propertyInfo.Name)) continue;
                    // Every shared property is written, including null values, so a null in the
                    // partial clears that field in the stored document.
                    updates.Add(Builders<T>.Update.Set(propertyInfo.Name, propertyInfo.GetValue(partial)));
                }
                // No upsert, so a partial whose Id matches no document changes nothing.
                var model = new UpdateOneModel<T>(
                     Builders<T>.Filter.Eq("Id", partial.Id),
                     Builders<T>.Update.Combine(updates));
                writes.Add(model);
            }
            collection.BulkWrite(writes);
        }
    }
}
