using Xunit;

// The parts keep process-wide state (the log, the replication manager), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
