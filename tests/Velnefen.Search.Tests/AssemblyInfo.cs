using Xunit;

// The engines share static state (request counts, the proxy, the working folder), so the tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
