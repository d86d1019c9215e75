using Xunit;

// The readers and the Z80 keep their state in static fields, and the sound-card stand-in writes
// one WAV file, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
