/*
 * Runs BaseMongoDal's wrappers around the dump, restore, export and import tools, using the
 * executables under stubs/mongod/bin, and checks the results by reading collections back through
 * the driver. Each test gets its own temporary folder and its own uniquely named database, seeded
 * with five Scores documents, plus the environment dictionary from EnvironmentTests. Most wrappers
 * report the tool's exit code as a string, "0" for success and "1" for failure. The gzip archive
 * wrappers instead throw Exception on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseDal.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace BaseDal.Tests
{
    [Collection("Mongod")]
    public class ToolsTests : EnvironmentTests
    {
        private const string Host = "localhost:27017";
        private static readonly string Bin = Path.Combine(MongodFixture.RepoRoot, "stubs", "mongod", "bin");
        private readonly string _dir = Directory.CreateTempSubdirectory("basedal-tools").FullName;
        private readonly TestDal _dal = TestDal.Create("tools");
        private readonly string _db;

        public ToolsTests()
        {
            _db = _dal.DatabaseName;
            Seed(_dal);
        }

        /// <summary>
        /// The base call restores the real environment reader first. The DAL and the temporary
        /// folder, which is deleted recursively, go afterwards.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _dal.Dispose();
            Directory.Delete(_dir, true);
        }

        private static void Seed(BaseMongoDal dal)
        {
            // Ids 1 to 5 with Type = id % 2, so ids 1, 3 and 5 have Type 1 and ids 2 and 4 have
            // Type 0. Names run from "n1" to "n5".
            dal.GetCollection("Scores").InsertMany(Enumerable.Range(1, 5).Select(x => new BsonDocument { { "_id", x }, { "Type", x % 2 }, { "Name", "n" + x }, { "At", new DateTime(2026, 1, x, 0, 0, 0, DateTimeKind.Utc) } }));
        }

        private List<BsonDocument> Read(string collection, string db = null)
        {
            // Sorting by _id lets whole lists be compared with Assert.Equal no matter what order
            // documents were inserted in.
            return _dal.MongoClient.GetDatabase(db ?? _db).GetCollection<BsonDocument>(collection).Find("{}").Sort("{ _id: 1 }").ToList();
        }

        [Fact]
        public void DumpThenRestoreIntoAnotherCollection()
        {
            Assert.Equal("0", BaseMongoDal.MongoDump(Bin, _dir, Host, _db, "Scores"));
            var file = $"dump/{_db}/Scores.bson";
            Assert.True(File.Exists(Path.Combine(_dir, file)));

            Assert.Equal("0", BaseMongoDal.MongoRestore(Bin, _dir, Host, _db, file, "Copy"));
            // The second restore of the same file must still leave exactly the five source
            // documents, as the next assertion checks.
            Assert.Equal("0", BaseMongoDal.MongoRestore(Bin, _dir, Host, _db, file, "Copy"));
            Assert.Equal(Read("Scores"), Read("Copy"));
            // Unlike MongoRestore, this overload takes the target collection before the file path.
            Assert.Equal("0", BaseMongoDal.MongoRestoreFromFile(Bin, _dir, Host, _db, "Copy2", file));
            Assert.Equal(5, Read("Copy2").Count);
            Assert.Equal("1", BaseMongoDal.MongoRestoreFromFile(Bin, _dir, Host, _db, "Copy3", "missing.bson"));
        }

        [Fact]
        public void ExportWithQuerySortAndFieldsThenImport()
        {
            // Query {Type:1} matches ids 1, 3 and 5, and sort {_id:-1} orders them 5, 3, 1. Only
            // _id and Name are written, under a header line, to odd.csv, named from the last
            // argument.
            Assert.Equal("0", BaseMongoDal.MongoExport(Bin, _dir, Host, _db, "Scores", new List<string> { "_id", "Name" }, "{Type:1}", "{_id:-1}", "csv", "odd"));
            Assert.Equal(new[] { "_id,Name", "5,n5", "3,n3", "1,n1" }, File.ReadAllLines(Path.Combine(_dir, "odd.csv")));
            Assert.Equal("0", BaseMongoDal.MongoExport(Bin, _dir, Host, _db, "Scores", query: "{Type:0}"));
            // With the defaults the output is Scores.json, one line per document: ids 2 and 4 give
            // two lines.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(_dir, "Scores.json")).Length);

            Assert.Equal("0", BaseMongoDal.MongoImport(Bin, _dir, Host, _db, "FromCsv", "odd.csv", "csv"));
            // Importing the CSV brings back integer ids and only the two exported fields.
            Assert.Equal(new[] { "{ \"_id\" : 1, \"Name\" : \"n1\" }", "{ \"_id\" : 3, \"Name\" : \"n3\" }", "{ \"_id\" : 5, \"Name\" : \"n5\" }" },
                Read("FromCsv").Select(x => x.ToJson()));
            Assert.Equal("0", BaseMongoDal.MongoImport(Bin, _dir, Host, _db, "FromJson", "Scores.json"));
            Assert.Equal(Read("Scores").Where(x => x["Type"] == 0), Read("FromJson"));
        }

        [Fact]
        public void ArchiveDumpThenRestoreUnderAnotherName()
        {
            BaseMongoDal.MongoDumpAsGzipToArchive(Bin, _dir, Host, _db, "Scores", "scores.gz");
            var otherDb = _db + "_copy";
            // The last two arguments give the database and collection stored in the archive, so
            // they can be mapped to otherDb and Renamed.
            BaseMongoDal.MongoRestoreArchivedGzip(Bin, _dir, Host, otherDb, "scores.gz", "Renamed", _db, "Scores");
            Assert.Equal(Read("Scores"), Read("Renamed", otherDb));

            _dal.GetCollection("Scores").DeleteOne("{ _id: 1 }");
            // Restoring over the collection after _id 1 was deleted brings the count back to five.
            BaseMongoDal.MongoRestoreArchivedGzip(Bin, _dir, Host, _db, "scores.gz", "Scores");
            Assert.Equal(5, Read("Scores").Count);

            var ex = Assert.Throws<Exception>(() => BaseMongoDal.MongoRestoreArchivedGzip(Bin, _dir, Host, _db, "missing.gz", "Scores"));
            Assert.StartsWith("Please verify file path", ex.Message);

            File.WriteAllText(Path.Combine(_dir, "plain.gz"), "not an archive");
            Assert.Throws<Exception>(() => BaseMongoDal.MongoRestoreArchivedGzip(Bin, _dir, Host, _db, "plain.gz", "Scores"));
            Assert.Throws<Exception>(() => BaseMongoDal.MongoDumpAsGzipToArchive(Bin, _dir, Host, _db, "Scores", "no-such-dir/scores.gz"));
        }

        [Fact]
        public void ToolsLogInFromTheEnvironment()
        {
            var yaml = Path.Combine(_dir, "mongo.yaml");
            // The config file carries the password that the tools read once MONGO_PASSWORD is
            // removed.
            File.WriteAllText(yaml, "net:\n  port: 27018\npassword: s3cret\n");
            var server = MongodFixture.StartServer(27018, "--auth admin:s3cret");
            try
            {
                Env["MONGO_USERNAME"] = "admin";
                Env["MONGO_PASSWORD"] = "s3cret";
                using var secured = TestDal.Create("tools", port: 27018);
                Seed(secured);
                // From here the tools log in with the environment username and the password taken
                // from the YAML file.
                Env.Remove("MONGO_PASSWORD");
                Env["MONGO_YAML_PATH"] = yaml;

                Assert.Equal("0", BaseMongoDal.MongoDump(Bin, _dir, "localhost:27018", secured.DatabaseName, "Scores"));
                Assert.True(new FileInfo(Path.Combine(_dir, "dump", secured.DatabaseName, "Scores.bson")).Length > 0);
                Env["MONGO_USERNAME"] = "intruder";
                // The same password under a different username fails the login, so the dump
                // returns "1".
                Assert.Equal("1", BaseMongoDal.MongoDump(Bin, _dir, "localhost:27018", secured.DatabaseName, "Scores"));
            }
            finally
            {
                MongodFixture.Stop(server);
            }

            // Arguments that already contain --username= are returned unchanged.
            Assert.Equal(" -h x --username=u", BaseMongoDal.AddToolsLogin(" -h x --username=u"));
            Env["MONGO_TLS"] = "true";
            Env["MONGO_TLS_CA_FILE"] = "/ca.pem";
            // Login options are placed before the original arguments: username, admin as the
            // authentication database, the quoted config path, then --ssl and the quoted CA file
            // when MONGO_TLS is "true".
            Assert.Equal($" --username=intruder --authenticationDatabase=admin --config=\"{yaml}\" --ssl --sslCAFile=\"/ca.pem\"  -h x",
                BaseMongoDal.AddToolsLogin(" -h x"));
            Env.Remove("MONGO_YAML_PATH");
            // Without MONGO_YAML_PATH nothing is added, even though a username and the TLS
            // settings are still set.
            Assert.Equal(" -h x", BaseMongoDal.AddToolsLogin(" -h x"));
        }
    }
}
