using Xunit;

// The fabric's CommunicationManager and RemoteConnection are one per process, so tests that use
// them must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
