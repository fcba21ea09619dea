using System.Net;
using System.Net.Sockets;
using Dravodex.Core.Agent;
using Dravodex.Core.Protocol;
using Dravodex.Windows.Platform;

namespace Dravodex.Tests;

public class PlatformTests
{
    public PlatformTests()
    {
        // The store keeps its files under the user's local application data; here, a fresh folder.
        var home = Path.Combine(Path.GetTempPath(), "dravodex-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", home);
    }

    private static AgentSettings Settings(string server) => new()
    {
        DeviceId = 4,
        DeviceName = "Back office",
        ServerUrl = server,
        Reverb = new ReverbSettings { Key = "k", Host = "127.0.0.1", Port = 1, Scheme = "http" },
    };

    [Fact]
    public void The_credential_and_settings_are_stored_read_back_and_deleted()
    {
        var store = new DpapiCredentialStore();
        Assert.Null(store.ReadToken());
        Assert.Null(store.ReadSettings());

        store.SaveToken("secret-token");
        store.SaveSettings(Settings("https://dravodex.test/"));

        Assert.DoesNotContain("secret-token", File.ReadAllText(Path.Combine(DpapiCredentialStore.Folder, "token.bin")));
        Assert.Equal("secret-token", new DpapiCredentialStore().ReadToken());
        Assert.Equal(Settings("https://dravodex.test/"), new DpapiCredentialStore().ReadSettings());

        store.DeleteToken();
        store.DeleteSettings();
        Assert.Null(store.ReadToken());
        Assert.Null(store.ReadSettings());
    }

    [Fact]
    public async Task The_host_prepares_nothing_until_set_up_then_runs_the_agent_against_the_server()
    {
        using (var bare = new AgentHost(new ListLogger(), AgentVersion.Current))
        {
            Assert.False(bare.TryPrepare());
            Assert.Null(bare.Settings);
        }

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var store = new DpapiCredentialStore();
        store.SaveToken("host-token");
        store.SaveSettings(Settings($"http://127.0.0.1:{port}/"));

        using var host = new AgentHost(new ListLogger(), AgentVersion.Current);
        Assert.True(host.TryPrepare());
        using var stop = new CancellationTokenSource();
        var run = host.RunAsync(stop.Token);

        var heard = new List<string>();
        while (!heard.Contains("POST /api/v1/devices/4/heartbeat"))
        {
            var context = await server.GetContextAsync();
            Assert.Equal("Bearer host-token", context.Request.Headers["Authorization"]);
            heard.Add($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}");
            context.Response.StatusCode = 200;
            context.Response.Close(System.Text.Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath.EndsWith("pending") ? """{"jobs":[]}""" : "{}"), false);
        }
        stop.Cancel();
        await run;
        Assert.Equal(AgentStatus.Stopped, host.Agent.Status);
    }
}
