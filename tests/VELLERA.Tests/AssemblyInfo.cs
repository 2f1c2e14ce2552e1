using Xunit;

// The driver keeps static state and fixed file paths under /user: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
