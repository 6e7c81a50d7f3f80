/*
 * Passes when BalloonRound.Verify reports a result beginning with PASS.
 */
using Xunit;

public class BalloonRoundTests
{
    [Fact]
    public void RoundRulesHoldTheirSelfCheck()
    {
        Assert.StartsWith("PASS", BalloonRound.Verify());
    }
}
