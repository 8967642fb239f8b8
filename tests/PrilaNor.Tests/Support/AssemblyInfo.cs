using Xunit;

// The tests share one web server, one ProSim stand-in and ProgramData's files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
