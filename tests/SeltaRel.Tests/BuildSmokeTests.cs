using Xunit;

namespace SeltaRel.Tests;

public class BuildSmokeTests
{
    [Fact]
    public void CoreAssemblyLoads() => Assert.Equal("SeltaRel.Core", typeof(SeltaRel.Core.Models.ContentKind).Assembly.GetName().Name);
}
