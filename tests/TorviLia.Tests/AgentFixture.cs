using TorviLia.Services;
using Xunit;

// AgentService, Loc and DiagLog are process-wide singletons, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorviLia.Tests;

/// <summary>Starts the stand-in agent through AgentService once, on a temporary data folder.</summary>
public sealed class AgentFixture : IAsyncLifetime
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("torvilia-test-").FullName;

    public Task InitializeAsync() => AgentService.Current.StartAsync(DataDir, "any-licence-key");

    public Task DisposeAsync()
    {
        AgentService.Current.Shutdown();
        try { Directory.Delete(DataDir, true); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>A new server of the game, in its own folder under the data folder.</summary>
    public async Task<ServerDto> NewServer(string gameId, bool install = true)
    {
        var dir = Path.Combine(DataDir, "servers", Guid.NewGuid().ToString("n"));
        var s = (await AgentService.Current.CreateServerAsync(gameId, "Test " + gameId, dir))!;
        if (install) await AgentService.Current.InstallAsync(s.id, _ => { }, CancellationToken.None);
        return (await AgentService.Current.GetServersAsync())!.Single(x => x.id == s.id);
    }

    public static async Task Eventually(Func<bool> condition, string what)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition(), what);
    }
}

[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<AgentFixture> { }
