using Xunit;

// The tests share the RcpProtocol and Sio singletons, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
