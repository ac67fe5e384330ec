using System;
using System.Collections.Generic;
using Xunit;

namespace BaseDal.Tests
{
    public class DalTenantGuardTests : IDisposable
    {
        private class Sink : IDalGuardSink
        {
            public int FailuresLeft;
            public int Calls;
            public readonly List<DalGuardReport> Reports = new List<DalGuardReport>();

            public void Report(DalGuardReport report)
            {
                Calls++;
                if (FailuresLeft-- > 0) throw new InvalidOperationException("sink down");
                Reports.Add(report);
            }
        }

        private string _ambient = "tenantA";

        public DalTenantGuardTests()
        {
            DalTenantGuard.ResetForTests();
        }

        public void Dispose()
        {
            DalTenantGuard.ResetForTests();
        }

        [Fact]
        public void ModesDecideWhetherAMismatchThrows()
        {
            var sink = new Sink();
            DalTenantGuard.Configure(() => _ambient, sink);

            DalTenantGuard.Assert("tenantB", "Dal", "site1");
            Assert.Equal(0, DalTenantGuard.TenantMismatchCount);

            DalTenantGuard.Mode = GuardMode.CountAndLog;
            DalTenantGuard.Assert("TENANTA", "Dal", "site1");
            DalTenantGuard.Assert("tenantB", "Dal", "site1");
            DalTenantGuard.Assert(null, "Dal", "site1");
            Assert.Equal(1, DalTenantGuard.TenantMismatchCount);

            DalTenantGuard.Mode = GuardMode.Throw;
            var ex = Assert.Throws<DalTenantMismatchException>(() => DalTenantGuard.Assert("tenantB", "Dal", "site2"));
            Assert.Equal(DalGuardKind.TenantMismatch, ex.Kind);
            Assert.Equal("tenantA", ex.AmbientTenant);

            _ambient = null;
            Assert.Equal(DalGuardKind.MissingAmbientUse,
                Assert.Throws<DalTenantMismatchException>(() => DalTenantGuard.Assert("tenantB", "Dal", "site3")).Kind);
            Assert.Equal(1, DalTenantGuard.MissingAmbientUseCount);
        }

        [Fact]
        public void ResolverFailureAndUnpinnedConstructionAreCounted()
        {
            DalTenantGuard.Configure(() => throw new InvalidOperationException("no context"), null);
            DalTenantGuard.Mode = GuardMode.CountAndLog;
            DalTenantGuard.Assert("tenantB", "Dal", "site");
            Assert.Equal(1, DalTenantGuard.ResolverFailureCount);
            DalTenantGuard.Mode = GuardMode.Throw;
            Assert.Equal(DalGuardKind.ResolverFailure,
                Assert.Throws<DalTenantMismatchException>(() => DalTenantGuard.Assert("tenantB", "Dal", "site")).Kind);

            Assert.Null(DalTenantGuard.CaptureOwner(null, "Dal"));
            Assert.Equal("owner", DalTenantGuard.CaptureOwner("owner", "Dal"));
            Assert.Equal(1, DalTenantGuard.UnpinnedConstructionCount);
        }

        [Fact]
        public void EachSiteIsReportedOnceWithRetries()
        {
            var sink = new Sink { FailuresLeft = 2 };
            DalTenantGuard.Configure(() => _ambient, sink);
            DalTenantGuard.Mode = GuardMode.CountAndLog;

            for (var i = 0; i < 5; i++) DalTenantGuard.Assert("tenantB", "Dal", "site1");
            Assert.Equal(3, sink.Calls);
            var report = Assert.Single(sink.Reports);
            Assert.Equal(3, report.Count);
            Assert.Equal(5, DalTenantGuard.TenantMismatchCount);

            // A sink that keeps failing is given up after three attempts.
            sink.FailuresLeft = 100;
            for (var i = 0; i < 5; i++) DalTenantGuard.Assert("tenantB", "Dal", "site2");
            Assert.Equal(6, sink.Calls);
        }

        [Fact]
        public void ConfigureRules()
        {
            Assert.Throws<ArgumentNullException>(() => DalTenantGuard.Configure(null, null));
            Func<string> resolver = () => "t";
            var sink = new Sink();
            DalTenantGuard.Configure(resolver, sink);
            DalTenantGuard.Configure(resolver, sink);
            Assert.True(DalTenantGuard.IsWired);
            Assert.Throws<InvalidOperationException>(() => DalTenantGuard.Configure(() => "other", sink));
        }
    }
}
