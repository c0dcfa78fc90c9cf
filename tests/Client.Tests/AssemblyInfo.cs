// The engine stand-in is one player loop for the whole process: test classes that run frames must not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
