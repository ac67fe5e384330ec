namespace BaseDal
{
    /// <summary>
    /// What a guard trip means.
    /// </summary>
    public enum DalGuardKind
    {
        /// <summary>Tenant-scoped collection read with a TenantId different from the context.</summary>
        TenantMismatch,

        /// <summary>TenantMongoDatabase invoked without Use having been called.</summary>
        MissingAmbientUse,

        /// <summary>Mongo client constructed without a pinned database.</summary>
        UnpinnedConstruction,

        /// <summary>Tenant-id resolver threw an exception.</summary>
        ResolverFailure,
    }

    /// <summary>
    /// What BaseDal does with a guard finding.
    /// </summary>
    public enum GuardMode
    {
        /// <summary>Guard inert.</summary>
        Off,

        /// <summary>Reports only.</summary>
        CountAndLog,

        /// <summary>Reports and throws.</summary>
        Throw,
    }
}
