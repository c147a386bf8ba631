using System.Net;
using System.Net.Sockets;
using TorviLia.Services;
using Xunit;

namespace TorviLia.Tests;

public class DeviceLinkTests
{
    [Fact]
    public async Task Browser_sign_in_at_the_hub_returns_its_enroll_token_when_the_first_port_is_taken()
    {
        // The browser that Process.Start opens a URL with on Linux is xdg-open from PATH: here a curl
        // that follows the hub's redirect to the app's callback.
        var bin = Directory.CreateTempSubdirectory("torvilia-browser-").FullName;
        var open = Path.Combine(bin, "xdg-open");
        File.WriteAllText(open, "#!/bin/sh\nexec curl -sL \"$1\" >/dev/null\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(open, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var hub = await HubStandIn.StartAsync(bin);
        var path = Environment.GetEnvironmentVariable("PATH");
        var taken = new TcpListener(IPAddress.Loopback, 53120);
        try
        {
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            taken.Start();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var (token, wsUrl) = await DeviceLink.LinkViaBrowserAsync(hub.Url, timeout.Token);
            Assert.NotEmpty(token);
            Assert.Equal(hub.Url.Replace("http:", "ws:") + "/api/devices/ws", wsUrl);
        }
        finally
        {
            taken.Stop();
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, true);
        }
    }
}
