using Xunit;

// The tenant guard, the environment reader and the class maps are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
