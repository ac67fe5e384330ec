/*
 * Gives tests a database server on port 27017 for the whole run. A fixture shared by every class
 * in the "Mongod" collection starts the server script under Node only when nothing already answers
 * on that port, and it stops only a process it started itself. TestDal opens up BaseMongoDal's
 * protected constructors and builds configs that each point at a fresh database. EnvironmentTests
 * replaces MongoConfig's process-wide environment reader with a per-test dictionary and restores
 * the real reader on disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using BaseDal.Models;
using Xunit;

namespace BaseDal.Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/mongod) on 27017 for the tests that need one, reusing one
    /// that already listens there, and stops it after the run.
    /// </summary>
    public sealed class MongodFixture : IDisposable
    {
        /// <summary>
        /// Resolved once, when the type is first used. StartServer uses it as the working directory
        /// so that the relative script path resolves, and ToolsTests builds the tool bin path from
        /// it.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// Stays null when a server was already listening, so Dispose leaves a server it did not
        /// start running.
        /// </summary>
        private readonly Process _process;

        public MongodFixture()
        {
            if (!IsListening("127.0.0.1", 27017))
            {
                _process = StartServer(27017, "--bind_ip 127.0.0.1,127.0.0.2");
            }
        }

        public void Dispose()
        {
            Stop(_process);
        }

        public static Process StartServer(int port, string arguments, string host = "127.0.0.1")
        {
            // UseShellExecute must be false for WorkingDirectory to apply to the node process, so
            // that the relative script path resolves under RepoRoot.
            var process = Process.Start(new ProcessStartInfo("node", $"stubs/mongod/server.js --port {port} {arguments}")
            {
                WorkingDirectory = RepoRoot,
                UseShellExecute = false,
            });
            // Polls up to 100 times with 100 ms sleeps, about ten seconds in all. It returns the
            // process whether or not the port ever opened, so a failed start only shows up later
            // as a connection error in a test.
            for (var i = 0; i < 100 && !IsListening(host, port); i++)
            {
                Thread.Sleep(100);
            }
            return process;
        }

        public static void Stop(Process process)
        {
            if (process != null && !process.HasExited)
            {
                // Waiting after Kill means the process has ended before the caller continues, for
                // example before another server is started.
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// A completed TCP connect counts as listening, and any SocketException, such as a refused
        /// connection, counts as not listening.
        /// </summary>
        private static bool IsListening(string host, int port)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(host, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string FindRepoRoot()
        {
            // Walks up from the test binaries' folder to the first ancestor that contains
            // BaseDal.sln.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "BaseDal.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }

    /// <summary>
    /// Every class marked [Collection("Mongod")] shares one MongodFixture instance, which is
    /// created before the first of them runs and disposed after the last.
    /// </summary>
    [CollectionDefinition("Mongod")]
    public class MongodCollection : ICollectionFixture<MongodFixture>
    {
    }

    /// <summary>A caller's DAL: BaseMongoDal's constructors are protected.</summary>
    public class TestDal : BaseMongoDal
    {
        public TestDal(MongoConfig config) : base(config)
        {
        }

        public TestDal(MongoConfig config, string ownerTenant) : base(config, ownerTenant)
        {
        }

        public TestDal(string connectionString, string dbName) : base(connectionString, dbName)
        {
        }

        public static TestDal Create(string prefix, string host = "localhost", int port = 27017)
        {
            return new TestDal(NewConfig(prefix, host, port));
        }

        public static MongoConfig NewConfig(string prefix, string host = "localhost", int port = 27017)
        {
            // The name ends in the first eight hex digits of a hyphen-free GUID, so prefix "tools"
            // gives a name like "tools_3f2a9c1b" and each call targets a database no other test
            // uses.
            return new MongoConfig
            {
                Servers = new System.Collections.Generic.List<MongoHost> { new MongoHost { Host = host, Port = port } },
                DbName = prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8),
            };
        }
    }

    /// <summary>Tests whose environment variables come from <c>Env</c> through MongoConfig.EnvironmentReader.</summary>
    public abstract class EnvironmentTests : IDisposable
    {
        protected readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        protected EnvironmentTests()
        {
            // Any name missing from Env reads as null, just as an unset variable would.
            MongoConfig.EnvironmentReader = name => Env.TryGetValue(name, out var value) ? value : null;
        }

        public virtual void Dispose()
        {
            // Puts the real reader back so that later tests do not read this instance's
            // dictionary.
            MongoConfig.EnvironmentReader = Environment.GetEnvironmentVariable;
        }
    }
}
