// The host's tests share process-wide state (Console, environment settings, loopback ports), so they
// run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
