using Xunit;

// The Unity stand-in keeps one world: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
