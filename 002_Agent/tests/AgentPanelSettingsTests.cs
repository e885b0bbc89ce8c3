using Xunit;

namespace Agent.Tests;

public sealed class AgentPanelSettingsTests
{
    [Fact]
    public void BalloonTipsNeedTheMasterSwitchAndTheStatesOwnSwitch()
    {
        var settings = new AgentPanelSettings { EventNotifications = { [nameof(AgentConnectionState.Connected)] = false } };
        Assert.False(settings.ShouldNotify(nameof(AgentConnectionState.Connected)));
        Assert.True(settings.ShouldNotify(nameof(AgentConnectionState.Connecting)));

        settings.NotificationsEnabled = false;
        Assert.False(settings.ShouldNotify(nameof(AgentConnectionState.Connecting)));
    }
}
