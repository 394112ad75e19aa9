// The module keeps process-wide caches and the server fixture changes the working folder and
// environment, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
