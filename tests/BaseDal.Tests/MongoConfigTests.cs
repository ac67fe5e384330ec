using System;
using System.Collections.Generic;
using System.Linq;
using BaseDal.Models;
using MongoDB.Driver;
using Proline.CommonUtils.Misc.Crypto;
using Xunit;

namespace BaseDal.Tests
{
    public class MongoConfigTests : EnvironmentTests
    {

        [Fact]
        public void ConfigGivesConnectionStringAndClientSettings()
        {
            Env["MONGO_TLS"] = "true";
            Env["MONGO_APP_NAME"] = "  reports  ";
            var config = new MongoConfig
            {
                Servers = new List<MongoHost> { new MongoHost { Host = "db1", Port = 27018 }, new MongoHost { Host = "db2" } },
                DbName = "Shop",
                ReplicaSetName = "rs0",
                ReadPreference = "SecondaryPreferred",
                UserName = "app",
                Password = "p@ss:word",
            };

            Assert.Equal("mongodb://app:p%40ss%3Aword@db1:27018,db2:27017/Shop?replicaSet=rs0&authSource=admin&authMechanism=SCRAM-SHA-256&tls=true&appName=reports",
                config.ToConnectionString());
            Assert.StartsWith("mongodb://app:***@db1:27018", config.ToSafeConnectionString());

            var settings = config.ToMongoClientSettings();
            Assert.Equal(new[] { "db1:27018", "db2:27017" }, settings.Servers.Select(x => x.ToString()));
            Assert.Equal("rs0", settings.ReplicaSetName);
            Assert.Equal(ReadPreferenceMode.SecondaryPreferred, settings.ReadPreference.ReadPreferenceMode);
            Assert.Equal("app", settings.Credential.Username);
            Assert.Equal("admin", settings.Credential.Source);
            Assert.Equal("SCRAM-SHA-256", settings.Credential.Mechanism);
            Assert.Equal("reports", settings.ApplicationName);
            Assert.True(settings.UseTls);
        }

        [Fact]
        public void EncryptedPasswordIsDecrypted()
        {
            var config = new MongoConfig
            {
                UserName = "app",
                Password = AvaAesCrypto.EncryptString("secret", 16, false),
                IsPasswordEncrypted = true,
            };
            Assert.Equal(("app", "secret"), config.ResolveCredentials());
            Assert.Equal("mongodb://app:secret@localhost:27017?authSource=admin&authMechanism=SCRAM-SHA-256", config.ToConnectionString());
        }

        [Fact]
        public void EnvironmentCredentialsServeOnlyWhenConfigLacksEither()
        {
            Env["MONGO_USERNAME"] = "envUser";
            Env["MONGO_PASSWORD"] = "envPass";
            Assert.Equal(("envUser", "envPass"), new MongoConfig { UserName = "app" }.ResolveCredentials());
            Assert.Equal(("app", "pw"), new MongoConfig { UserName = "app", Password = "pw" }.ResolveCredentials());

            Env.Remove("MONGO_PASSWORD");
            var config = new MongoConfig { DbName = "Shop" };
            Assert.Equal(((string)null, (string)null), config.ResolveCredentials());
            Assert.Null(config.ToMongoClientSettings().Credential);
            Assert.Equal("mongodb://localhost:27017/Shop", config.ToConnectionString());
        }

        [Fact]
        public void AppNameIsTrimmedTo128Bytes()
        {
            Env["MONGO_APP_NAME"] = new string('a', 127) + "é";
            Assert.Equal(new string('a', 127), new MongoConfig().ApplicationName);
            Env["MONGO_APP_NAME"] = "   ";
            Assert.Null(new MongoConfig().ApplicationName);
        }

        [Fact]
        public void TlsOnlyForAValueParsedAsTrue()
        {
            Env["MONGO_TLS"] = "yes";
            Assert.False(new MongoConfig().UseTls);
            Assert.False(new MongoConfig().ToMongoClientSettings().UseTls);
            Env["MONGO_TLS"] = "True";
            Assert.True(new MongoConfig().UseTls);
        }
    }
}
