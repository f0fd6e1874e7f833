// The tests share the component's configuration file and its static intervals.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
