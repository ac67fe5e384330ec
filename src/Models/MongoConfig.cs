/*
 * Holds MongoDB connection settings and turns them into either a connection string or a
 * MongoClientSettings object. Both paths resolve credentials the same way: the configured user and
 * password come first and are decrypted when flagged, with the MONGO_USERNAME/MONGO_PASSWORD
 * environment variables as a fallback. TLS, the CA file and the application name are read from the
 * environment through EnvironmentReader. Both paths also share HostsOrLocalhost, so an empty
 * server list yields localhost:27017.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Proline.CommonUtils.Misc;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;
using System.Text;

namespace BaseDal.Models
{
    public class MongoConfig
    {
        public const string EnvUserName = "MONGO_USERNAME";
        public const string EnvPassword = "MONGO_PASSWORD";

        public const string EnvTls = "MONGO_TLS";
        public const string EnvTlsCaFile = "MONGO_TLS_CA_FILE";
        public const string EnvAppName = "MONGO_APP_NAME";
        public const string EnvYamlPath = "MONGO_YAML_PATH";
        private const string AuthMechanism = "SCRAM-SHA-256";
        private const string AuthSource = "admin";

        // environment variable reader, internal so that unit tests can replace it
        internal static Func<string, string> EnvironmentReader { get; set; } =
            Environment.GetEnvironmentVariable;

        /// <summary>
        /// Validators are keyed by CA file path only, so they are reused across calls and clients.
        /// Once a path is cached, later changes to that file's contents are not picked up in the
        /// same process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RemoteCertificateValidationCallback>
            _caValidators = new ConcurrentDictionary<string, RemoteCertificateValidationCallback>();

        public List<MongoHost> Servers { get; set; }
        public string DbName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public string ReplicaSetName { get; set; }
        public GridFSBucketOptions GridFSBucketOptions { get; set; }

        public bool IsReplica => !string.IsNullOrEmpty(ReplicaSetName);

        public string ReadPreference { get; set; }
        public bool IsPasswordEncrypted { get; set; }
        public bool DirectConnection { get; set; }
        
        /// <summary>
        /// Both values must be non-empty for a source to count. A config with a user name but no
        /// password falls through to the environment variables, and environment passwords are never
        /// decrypted. The result is always either a full pair or (null, null).
        /// </summary>
        public (string userName, string password) ResolveCredentials()
        {
            if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password))
                return (UserName, IsPasswordEncrypted
                    ? EncryptionUtils.Decrypt(Password, null)
                    : Password);

            var envUser = EnvironmentReader(EnvUserName);
            var envPassword = EnvironmentReader(EnvPassword);
            if (!string.IsNullOrEmpty(envUser) && !string.IsNullOrEmpty(envPassword))
                return (envUser, envPassword);

            return (null, null);
        }

        /// <summary>
        /// bool.TryParse accepts "true" case-insensitively. A missing or unparsable MONGO_TLS value
        /// means TLS is off.
        /// </summary>
        public bool UseTls =>
            bool.TryParse(EnvironmentReader(EnvTls), out var flag) && flag;

        public string ApplicationName
        {
            get
            {
                var appName = EnvironmentReader(EnvAppName);
                if (string.IsNullOrWhiteSpace(appName)) return null;

                appName = appName.Trim();
                // Trims one character at a time until the name fits in 128 UTF-8 bytes. For
                // example, 70 two-byte characters (140 bytes) drop 6 characters, leaving 64
                // characters at 128 bytes.
                while (Encoding.UTF8.GetByteCount(appName) > 128)
                    appName = appName.Substring(0, appName.Length - 1);

                return appName;
            }
        }

        public string ToConnectionString() => BuildConnectionString(maskPassword: false);

        /// <summary>
        /// Identical to the full string except the password is replaced by "***". The user name and
        /// hosts remain visible.
        /// </summary>
        public string ToSafeConnectionString() => BuildConnectionString(maskPassword: true);

        private string BuildConnectionString(bool maskPassword)
        {
            var sb = new StringBuilder();
            sb.Append("mongodb://");

            var (userName, password) = ResolveCredentials();
            // Testing the user name alone is enough because ResolveCredentials returns both values
            // or neither.
            var hasCredentials = userName != null;
            if (hasCredentials)
            {
                sb.Append(Uri.EscapeDataString(userName));
                sb.Append(':');
                // Escaping keeps characters such as ':', '@' or '/' in a user name or password
                // from breaking the URI structure.
                sb.Append(maskPassword ? "***" : Uri.EscapeDataString(password));
                sb.Append('@');
            }

            sb.Append(string.Join(",", HostsOrLocalhost().Select(s => $"{s.Host}:{s.Port}")));
            if (!string.IsNullOrEmpty(DbName))
                sb.Append($"/{DbName}");

            var query = new List<string>();
            if (IsReplica)
                query.Add("replicaSet=" + ReplicaSetName);
            if (hasCredentials)
            {
                query.Add("authSource=" + AuthSource);
                query.Add("authMechanism=" + AuthMechanism);
            }

            if (UseTls)
                query.Add("tls=true");

            var appName = ApplicationName;
            if (appName != null)
                query.Add("appName=" + Uri.EscapeDataString(appName));

            // The '?' is added only when at least one option exists. For example, replica set
            // "rs0" with credentials and no TLS or app name gives
            // "?replicaSet=rs0&authSource=admin&authMechanism=SCRAM-SHA-256".
            if (query.Count > 0)
                sb.Append('?').Append(string.Join("&", query));

            return sb.ToString();
        }

        public MongoClientSettings ToMongoClientSettings()
        {
            var hosts = HostsOrLocalhost();
            // Configured servers use the multi-server property. Otherwise hosts holds only the
            // localhost fallback, so hosts[0] is localhost:27017.
            var settings = Servers != null && Servers.Count > 0
                ? new MongoClientSettings()
                {
                    Servers = hosts.Select(s => new MongoServerAddress(s.Host, s.Port)),
                }
                : new MongoClientSettings()
                {
                    Server = new MongoServerAddress(hosts[0].Host, hosts[0].Port),
                };

            var (userName, password) = ResolveCredentials();
            if (userName != null)
            {
                MongoIdentity identity = new MongoInternalIdentity(AuthSource, userName);
                MongoIdentityEvidence evidence = new PasswordEvidence(password);
                settings.Credential = new MongoCredential(AuthMechanism, identity, evidence);
            }

            // DirectConnection is applied only when a replica set name is present. Otherwise the
            // driver default is left unchanged.
            if (IsReplica)
            {
                settings.ReplicaSetName = ReplicaSetName;
                settings.DirectConnection = DirectConnection;
            }

            // The string must match a ReadPreferenceMode name. Anything unrecognized is ignored
            // silently, leaving the driver default.
            if (!string.IsNullOrEmpty(ReadPreference)
                && Enum.TryParse<ReadPreferenceMode>(ReadPreference, out var readPref))
                settings.ReadPreference = new ReadPreference(readPref);

            var appName = ApplicationName;
            if (appName != null)
                settings.ApplicationName = appName;

            if (UseTls)
            {
                settings.UseTls = true;
                var caFile = EnvironmentReader(EnvTlsCaFile);
                // The CA file is consulted only when TLS is on. Without a CA file, the driver's
                // standard certificate validation applies.
                if (!string.IsNullOrWhiteSpace(caFile))
                    settings.SslSettings = new SslSettings
                    {
                        ServerCertificateValidationCallback = CaValidator(caFile),
                    };
            }

            return settings;
        }

        private List<MongoHost> HostsOrLocalhost()
        {
            if (Servers == null || Servers.Count == 0)
                return new List<MongoHost> { new MongoHost() { Host = "localhost", Port = 27017 }, };

            return Servers;
        }

        private static RemoteCertificateValidationCallback CaValidator(string caFile)
        {
            return _caValidators.GetOrAdd(caFile, (path) =>
            {
                var ca = LoadCertificate(path);
                return (sender, certificate, chain, errors) =>
                {
                    if (errors == SslPolicyErrors.None) return true;

                    // A missing certificate or a host-name mismatch is rejected outright. Only
                    // chain errors get a second chance against the custom CA.
                    if ((errors & (SslPolicyErrors.RemoteCertificateNotAvailable
                                   | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0
                        || certificate == null)
                        return false;

                    using var customChain = new X509Chain();
                    // CustomRootTrust makes the loaded CA the only accepted root for this rebuild,
                    // and revocation is not checked.
                    customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    customChain.ChainPolicy.CustomTrustStore.Add(ca);
                    customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return customChain.Build(new X509Certificate2(certificate));
                };
            });
        }

        private static X509Certificate2 LoadCertificate(string path)
        {
            var content = System.IO.File.ReadAllText(path);
            // PEM is detected by the certificate header text. Any other content is handed to the
            // X509Certificate2 byte-array constructor.
            return content.Contains("-----BEGIN CERTIFICATE-----")
                ? X509Certificate2.CreateFromPem(content)
                : new X509Certificate2(System.IO.File.ReadAllBytes(path));
        }
    }

    public class MongoHost
    {
        public string Host { get; set; }
        /// <summary>
        /// Defaults to 27017, so a host entry without an explicit port uses that port in both the
        /// connection string and the client settings.
        /// </summary>
        public int Port { get; set; } = 27017;
    }
}
