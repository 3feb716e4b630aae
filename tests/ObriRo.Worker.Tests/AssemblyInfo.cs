using Xunit;

// The Worker reads its files beside the test binaries and the stand-ins listen on fixed ports,
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
