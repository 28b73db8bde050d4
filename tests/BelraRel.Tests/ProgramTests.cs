/*
 * Builds the whole app through MauiProgram.CreateMauiApp and checks its service container: one
 * bridge connection object must serve as its own type and as the host connector, and IBClient must
 * resolve as a single shared instance.
 */
using BelraRel.Maui.Services;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BelraRel.Tests;

/// <summary>What MauiProgram joins: the services that no screen reaches on its own.</summary>
[Collection(AppCollection.Name)]
public class ProgramTests
{
    [Fact]
    public void CreateMauiApp_RegistersPlaywright_AndOneBridgeConnectionForEveryRole()
    {
        var services = MauiProgram.CreateMauiApp().Services;

        Assert.NotNull(services.GetService<PlaywrightService>());
        var connection = services.GetRequiredService<IbBridgeConnectionService>();
        Assert.Same(connection, services.GetRequiredService<IIbBridgeHostConnector>());
        Assert.Same(services.GetRequiredService<IBClient>(), services.GetRequiredService<IBClient>());
        Assert.IsType<MauiIbBridgeStatusService>(services.GetRequiredService<IIbBridgeStatusService>());
        // The client the app builds reports that it does not send cloud requests through the
        // bridge.
        Assert.False(services.GetRequiredService<IBClient>().CloudUsesIbBridge);
    }
}
