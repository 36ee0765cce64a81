using Xunit;

// The service, its host and its blob files are one per machine: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
