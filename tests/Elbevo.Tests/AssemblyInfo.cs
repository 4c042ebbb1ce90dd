using Xunit;

// The engine stand-in keeps one set of scenes and objects, as a player does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
