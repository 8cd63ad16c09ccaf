using Xunit;

// The pairing stand-in keeps one native SDK per process and its sockets live across a test: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
