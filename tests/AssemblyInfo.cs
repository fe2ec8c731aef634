using Xunit;

// The program's managers are process-wide singletons (settings, listeners, the engine), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
