// HubService binds the fixed ports 49275 and 49276, so no two tests run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
