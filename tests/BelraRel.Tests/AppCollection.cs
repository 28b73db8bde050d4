using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelraRel.Tests;

[CollectionDefinition(Name)]
public class AppCollection
{
    public const string Name = "App";
}
