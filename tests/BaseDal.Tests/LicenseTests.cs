using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BaseDal.Tests
{
    [Collection("Mongod")]
    public class LicenseTests
    {
        // 127.0.0.2 reaches the stand-in on this machine (the fixture binds it) but is not a local
        // name to the license check.
        private const string NonLocalHost = "127.0.0.2";

        [Fact]
        public void SavesNeedALicenseOnANonLocalHost()
        {
            using var local = TestDal.Create("license");
            new EntitiesCollectionRef<Doc>("Docs", local).Save(new Doc { Id = "1" });
            Assert.True(local.CheckLicense(out var localStatus));
            Assert.Equal(LicenseStatus.LocalhostNoNeedLicense, localStatus);

            using var remote = TestDal.Create("license", NonLocalHost);
            var docs = new EntitiesCollectionRef<Doc>("Docs", remote);
            var doc = new Doc { Id = "2" };
            Assert.Contains(nameof(LicenseStatus.LicenseNotSet), Assert.ThrowsAny<Exception>(() => docs.Save(doc)).Message);
            Assert.Equal(default, doc.UpdatedOn);

            var path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "{\"LicenseTo\":\"Acme\",\"ExpirationDate\":\"2099-01-01\",\"Hosts\":[\"127.0.0.2\"]}", "", "bm90IGEgc2lnbmF0dXJl" });
            var (record, signature) = BaseMongoDal.ReadLicense(path);
            File.Delete(path);
            Assert.Equal(("Acme", "bm90IGEgc2lnbmF0dXJl"), (record.LicenseTo, signature));
            Assert.Equal("LicenseTo:Acme, ExpirationDate:2099-01-01, Hosts:127.0.0.2", BaseMongoDal.LicenseRecordToPlainText(record));
            Assert.Equal((null, null), BaseMongoDal.ReadLicense(path));

            remote.SetLicense(record, signature);
            Assert.Contains(nameof(LicenseStatus.LicenseNotVerified),
                Assert.ThrowsAny<Exception>(() => new EntitiesCollection<Item>("Items", remote).SaveBulk(new List<Item> { new Item() })).Message);
            Assert.Equal(0, docs.Count(x => true));
        }
    }
}
