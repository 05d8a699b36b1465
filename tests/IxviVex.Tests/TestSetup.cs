using Xunit;

// The program keeps its log in static state and the stand-in servers listen on fixed ports,
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
