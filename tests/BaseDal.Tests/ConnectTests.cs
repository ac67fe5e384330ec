using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BaseDal.Models;
using MongoDB.Driver;
using Xunit;

namespace BaseDal.Tests
{
    [Collection("Mongod")]
    public class ConnectTests : EnvironmentTests
    {

        private static void AssertConfigRoundTrip(BaseMongoDal dal)
        {
            dal.SaveConfig("greeting", "hello");
            Assert.Equal("hello", dal.GetConfig<string>("greeting"));
        }

        [Fact]
        public void ConnectsFromConfigAndFromConnectionString()
        {
            var config = TestDal.NewConfig("connect");
            using var dal = new TestDal(config);
            AssertConfigRoundTrip(dal);
            var indexes = dal.GetCollection("ConfigMaps").Indexes.List().ToList().Select(x => x["key"].ToJson());
            Assert.Equal(new[] { "{ \"_id\" : 1 }", "{ \"Map\" : 1 }", "{ \"Key\" : 1 }" }, indexes);

            using var second = new TestDal(config.ToConnectionString(), config.DbName);
            Assert.Equal("hello", second.GetConfig<string>("greeting"));
        }

        [Fact]
        public void ConnectsWithCredentialsAgainstAuth()
        {
            var server = MongodFixture.StartServer(27018, "--auth admin:s3cret");
            try
            {
                Env["MONGO_USERNAME"] = "admin";
                Env["MONGO_PASSWORD"] = "s3cret";
                using var dal = new TestDal(TestDal.NewConfig("auth", port: 27018));
                AssertConfigRoundTrip(dal);

                Env["MONGO_USERNAME"] = "intruder";
                Assert.ThrowsAny<MongoException>(() => new TestDal(TestDal.NewConfig("auth", port: 27018)));
            }
            finally
            {
                MongodFixture.Stop(server);
            }
        }

        [Fact]
        public void ConnectsWithTlsAgainstAPrivateCa()
        {
            var dir = Directory.CreateTempSubdirectory("basedal-tls").FullName;
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=BaseDal Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
            using var serverKey = RSA.Create(2048);
            var serverRequest = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            serverRequest.CertificateExtensions.Add(names.Build());
            using var serverCert = serverRequest.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), new byte[] { 1, 2, 3, 4 });
            File.WriteAllText(Path.Combine(dir, "server.pem"), serverCert.ExportCertificatePem() + "\n" + serverKey.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(Path.Combine(dir, "ca.pem"), ca.ExportCertificatePem());

            var server = MongodFixture.StartServer(27019, $"--tlsCertificateKeyFile {Path.Combine(dir, "server.pem")}");
            try
            {
                Env["MONGO_TLS"] = "true";
                Env["MONGO_TLS_CA_FILE"] = Path.Combine(dir, "ca.pem");
                using var dal = new TestDal(TestDal.NewConfig("tls", port: 27019));
                AssertConfigRoundTrip(dal);
            }
            finally
            {
                MongodFixture.Stop(server);
                Directory.Delete(dir, true);
            }
        }
    }
}
