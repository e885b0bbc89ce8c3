using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests;

public sealed class StreamSessionTests
{
    /// <summary>
    /// The default levels are HD, SD, Low, VeryLow and Min; they drop at 5% loss from HD and 10%
    /// below it, or at an average round trip over 400 ms, and rise after 4 clean reports in a row.
    /// </summary>
    [Fact]
    public async Task LevelsDropOnLossOrRoundTripAndRiseAfterCleanReports()
    {
        await using var session = new StreamSession(new AgentConfiguration(), NullLoggerFactory.Instance, _ => Task.CompletedTask, 1000);
        string Report(int lossPct)
        {
            session.HandleChannelMessage($"@IceReport {lossPct}");
            return session.CurrentLevel.Name;
        }

        Assert.Equal(1000, session.CurrentLevel.BitrateKbps);
        Assert.Equal(new[] { "HD", "SD", "SD", "Low" }, new[] { Report(4), Report(5), Report(9), Report(10) });
        session.HandleChannelMessage($"@Pong {Environment.TickCount - 1000}");
        Assert.Equal("VeryLow", Report(0));
        session.HandleChannelMessage($"@Pong {Environment.TickCount}");
        Assert.Equal(new[] { "Min", "Min" }, new[] { Report(50), Report(50) });
        Assert.Equal(new[] { "Min", "Min", "Min", "VeryLow" }, new[] { Report(0), Report(0), Report(0), Report(0) });

        // Without adaptive streaming the reports change nothing, and the fixed rate is capped too.
        var fixedRate = new AgentConfiguration { AdaptiveStreaming = { Enabled = false } };
        await using var fixedSession = new StreamSession(fixedRate, NullLoggerFactory.Instance, _ => Task.CompletedTask, 1000);
        fixedSession.HandleChannelMessage("@IceReport 50");
        Assert.Equal((30, 1000), (fixedSession.CurrentLevel.Fps, fixedSession.CurrentLevel.BitrateKbps));
    }
}
