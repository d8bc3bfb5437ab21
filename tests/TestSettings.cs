using Xunit;

// The parts share process-wide state (the registry, the licence engine's thread, Trace), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
