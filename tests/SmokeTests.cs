using EVRARO.Shot;
using Xunit;

namespace EVRARO.Shot.Tests;

public class SmokeTests
{
    [Fact]
    public void EmptySceneIsValid() => Assert.Empty(ShotRules.Check(ShotScene.Empty(10, 10)));
}
