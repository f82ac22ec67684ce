using Xunit;

// Part 002 caches per process (the execution context, tables, cabinets), and the driver store
// stand-in is chosen by an environment variable, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
