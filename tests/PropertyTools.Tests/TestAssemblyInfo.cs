// The add-in keeps process-wide static state (licence state, configuration cache, log), so the
// test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
