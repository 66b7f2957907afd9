using Xunit;

// The stand-in world and the mod's config and profile folders are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
