using Xunit;

// The agent's configuration and server link are process-wide singletons: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
