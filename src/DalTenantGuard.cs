namespace BaseDal
{
/// <summary>What the guard observed.</summary>
    public sealed class DalGuardReport
{
        public DalGuardReport(DalGuardKind kind, string ownerTenant, string ambientTenant, string dalType, string site, long count)
        {
            Kind = kind;
            OwnerTenant = ownerTenant;
            AmbientTenant = ambientTenant;
            DalType = dalType;
            Site = site;
            Count = count;
        }

        public DalGuardKind Kind { get; }
        public string OwnerTenant { get; }
        public string AmbientTenant { get; }
        public string DalType { get; }
        public string Site { get; }
    /// <summary>
    /// Running total for this kind when the report was built, not the number of reports sent.
    /// </summary>
    public long Count { get; }
        public override string ToString()
        {
            return $"{Kind} owner={OwnerTenant ?? "-"} ambient={AmbientTenant ?? "-"} dal={DalType} site={Site} count={Count}";
        }
    }
    /// <summary>What <see cref="GuardMode.Throw"/> raises.</summary>
    public sealed class DalTenantMismatchException : System.InvalidOperationException
{
        public DalTenantMismatchException(DalGuardKind kind, string ownerTenant, string ambientTenant, string dalType, string site)
            : base(Message(kind, ownerTenant, ambientTenant, dalType, site))
        {
            Kind = kind;
            OwnerTenant = ownerTenant;
            AmbientTenant = ambientTenant;
            DalType = dalType;
            Site = site;
        }

        public DalGuardKind Kind { get; }
        public string OwnerTenant { get; }
        public string AmbientTenant { get; }
        public string DalType { get; }
        public string Site { get; }

        private static string Message(DalGuardKind kind, string ownerTenant, string ambientTenant, string dalType, string site)
        {
            if (kind == DalGuardKind.MissingAmbientUse)
            {
                return $"DAL '{dalType}' owned by tenant '{ownerTenant}' was used with no ambient tenant at {site}.";
            }
            if (kind == DalGuardKind.ResolverFailure)
            {
                return $"DAL '{dalType}' owned by tenant '{ownerTenant}': the ambient-tenant resolver failed at {site}; in Throw mode the operation is refused rather than run unguarded.";
            }
            return $"DAL '{dalType}' owned by tenant '{ownerTenant}' was used under tenant '{ambientTenant}' at {site}.";
        }
    }

    public static class DalTenantGuard
    {
        // Read lock-free on every guarded read, so volatile.
        private static volatile GuardMode _mode = GuardMode.Off;
        private static readonly object _gate = new object();
        private static System.Func<string> _ambient;
        private static IDalGuardSink _sink;
        // Raw counters.
        private static long _tenantMismatch;
        private static long _missingAmbientUse;
        private static long _unpinnedConstruction;
        private static long _resolverFailure;

        // Per-site retry budget. A failed sink call may be transient, so a site is retried up to
        // MaxSinkAttempts times, then it is never reported again.
        private static void ReportOnce(DalGuardReport report)
        {
            var sink = _sink;
            if (sink == null)
            {
                return;
            }
            // Tenants, DAL type and site all form the key, so the same site under another tenant
            // pair is reported separately. A null tenant becomes an empty segment.
            var key = report.Kind + "|" + report.OwnerTenant + "|" + report.AmbientTenant + "|" + report.DalType + "|" + report.Site;
            int attemptedBefore;
            while (true)
            {
                if (!_reportedSites.TryGetValue(key, out attemptedBefore))
                {
                    // Losing this race means another thread added the key first; the loop rereads
                    // its state.
                    if (_reportedSites.TryAdd(key, InFlight))
                    {
                        attemptedBefore = 0;
                        break;
                    }
                    continue;
                }
                // Skips when already reported, when another thread is reporting now, or when
                // attempts are used up. With MaxSinkAttempts 3, states 0, 1 and 2 may retry and 3
                // stops.
                if (attemptedBefore == Reported || attemptedBefore == InFlight || attemptedBefore >= MaxSinkAttempts)
                {
                    return;
                }
                // Compare-and-swap from the count that was read, so only one thread moves a site
                // into InFlight.
                if (_reportedSites.TryUpdate(key, InFlight, attemptedBefore))
                {
                    break;
                }
            }
            try
            {
                sink.Report(report);
                // Plain writes are enough here: while the key is InFlight, only this thread
                // changes it.
                _reportedSites[key] = Reported;
            }
            catch
            {
                // Returns the slot to the next attempt count; a later occurrence at the same site
                // tries again.
                _reportedSites[key] = attemptedBefore + 1;
            }
        }

        // Once per site: a bad caller must not be able to spin the reporting loop it triggers.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _reportedSites =
            new System.Collections.Concurrent.ConcurrentDictionary<string, int>(System.StringComparer.Ordinal);
        // Sentinel: reported successfully, never retried.
        private const int Reported = -1;
        // Sentinel: a thread won the report slot and is reporting NOW, so two threads cannot both fire
        // for the same site; the winner converts it to the next count or to Reported.
        private const int InFlight = int.MinValue;
        // Three attempts ride out a transient sink failure without permanently losing the report.
        private const int MaxSinkAttempts = 3;

        /// <summary>How a mismatch is reported. Defaults to <see cref="GuardMode.Off"/>.</summary>
        public static GuardMode Mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        /// <summary>Whether a resolver has been supplied.</summary>
        public static bool IsWired => _ambient != null;

        /// <summary>
        /// Volatile reads, so a monitoring thread sees the latest Interlocked increments.
        /// </summary>
        public static long TenantMismatchCount => System.Threading.Volatile.Read(ref _tenantMismatch);
        public static long MissingAmbientUseCount => System.Threading.Volatile.Read(ref _missingAmbientUse);
        public static long UnpinnedConstructionCount => System.Threading.Volatile.Read(ref _unpinnedConstruction);
        public static long ResolverFailureCount => System.Threading.Volatile.Read(ref _resolverFailure);

        public static void Configure(System.Func<string> ambientTenantOrNull, IDalGuardSink sink)
        {
            if (ambientTenantOrNull == null)
            {
                throw new System.ArgumentNullException(nameof(ambientTenantOrNull));
            }
            lock (_gate)
            {
                // The first call wins; the sink may be null, and then reports are skipped while
                // counters still run.
                if (_ambient == null)
                {
                    _ambient = ambientTenantOrNull;
                    _sink = sink;
                    return;
                }
                // Idempotent with the same resolver and sink; different delegates throw.
                if (object.Equals(_ambient, ambientTenantOrNull) && object.Equals(_sink, sink))
                {
                    return;
                }
                throw new System.InvalidOperationException("DalTenantGuard is already configured with different delegates.");
            }
        }

        // Explicit owner first, ambient only as a fallback. A null result is the unpinned-construction
        // class itself - counted here, where the allocation is.
        internal static string CaptureOwner(string explicitOwner, string dalType)
        {
            string owner = explicitOwner;
            if (owner == null)
            {
                var ambient = _ambient;
                if (ambient != null)
                {
                    try
                    {
                        owner = ambient();
                    }
                    catch
                    {
                        // Observation never breaks the DAL it observes.
                        owner = null;
                    }
                }
            }
            if (owner == null)
            {
                // Counted even in Off mode, because construction does not check the mode.
                var count = System.Threading.Interlocked.Increment(ref _unpinnedConstruction);
                ReportOnce(new DalGuardReport(DalGuardKind.UnpinnedConstruction, null, null, dalType, ".ctor", count));
            }
            return owner;
        }

        // In Throw mode this throws out of the guarded read; callers must treat that as "abort the read".
        internal static void Assert(string ownerTenant, string dalType, string site)
        {
            var mode = _mode;
            // An unowned DAL has nothing to compare, so it is never checked, not even in Throw
            // mode.
            if (mode == GuardMode.Off || ownerTenant == null)
            {
                return;
            }
            var resolver = _ambient;
            // Without a resolver the guard has no ambient tenant to compare, so it allows the read
            // in every mode.
            if (resolver == null)
            {
                return;
            }
            string ambient;
            try
            {
                ambient = resolver();
            }
            catch
            {
                // A broken resolver is counted under its own kind, not as a missing ambient tenant.
                var resolverFailures = System.Threading.Interlocked.Increment(ref _resolverFailure);
                ReportOnce(new DalGuardReport(DalGuardKind.ResolverFailure, ownerTenant, null, dalType, site, resolverFailures));
                // Throw mode fails closed rather than letting the read pass unguarded.
                if (mode == GuardMode.Throw)
                {
                    throw new DalTenantMismatchException(DalGuardKind.ResolverFailure, ownerTenant, null, dalType, site);
                }
                return;
            }
            if (ambient == null)
            {
                var missing = System.Threading.Interlocked.Increment(ref _missingAmbientUse);
                ReportOnce(new DalGuardReport(DalGuardKind.MissingAmbientUse, ownerTenant, null, dalType, site, missing));
                if (mode == GuardMode.Throw)
                {
                    throw new DalTenantMismatchException(DalGuardKind.MissingAmbientUse, ownerTenant, null, dalType, site);
                }
                return;
            }
            // Tenant names compare ordinally without regard to case, so "A" and "a" are the same
            // tenant.
            if (string.Equals(ownerTenant, ambient, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var mismatch = System.Threading.Interlocked.Increment(ref _tenantMismatch);
            ReportOnce(new DalGuardReport(DalGuardKind.TenantMismatch, ownerTenant, ambient, dalType, site, mismatch));
            if (mode == GuardMode.Throw)
            {
                throw new DalTenantMismatchException(DalGuardKind.TenantMismatch, ownerTenant, ambient, dalType, site);
            }
        }

        // Test-only. Zeroes the mode, the resolver, the counters and the per-site dedup so the next test
        // starts clean.
        internal static void ResetForTests()
        {
            // Under the same lock as Configure, so a reset cannot interleave with a concurrent
            // configuration.
            lock (_gate)
            {
                _mode = GuardMode.Off;
                _ambient = null;
                _sink = null;
                System.Threading.Interlocked.Exchange(ref _tenantMismatch, 0);
                System.Threading.Interlocked.Exchange(ref _missingAmbientUse, 0);
                System.Threading.Interlocked.Exchange(ref _unpinnedConstruction, 0);
                System.Threading.Interlocked.Exchange(ref _resolverFailure, 0);
                _reportedSites.Clear();
            }
        }
    }
}
