// The BASS stand-in, the OS bridge and the app's stores are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
