using Xunit;

// MTBSimBase keeps every device in one static list, as in a host that sets up its devices one
// after another: the tests do the same.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
