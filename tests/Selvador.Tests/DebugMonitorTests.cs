/*
 * The debug monitor's HTTP handling against a host started from the environment on a free port:
 * the published state, a queued teleport, bad bodies answering ok:false, other requests 405, and
 * SEYMOUR_DEBUG_MONITOR=0 starting nothing. In the Graphics collection because the environment
 * and the static teleport queue are shared with the game tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Selvador.DebugMonitor;
using Xunit;

namespace Selvador.Tests;

/// <summary>
/// Environment values are read when each test instance is built, so Dispose can put back whatever
/// the process had before Start overwrote them; a null value removes the variable again.
/// </summary>
[Collection("Graphics")]
public sealed class DebugMonitorTests : IDisposable
{
    private readonly string? _enabled = Environment.GetEnvironmentVariable("SEYMOUR_DEBUG_MONITOR");
    private readonly string? _port = Environment.GetEnvironmentVariable("SEYMOUR_DEBUG_MONITOR_PORT");
    private readonly HttpClient _client = new HttpClient();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SEYMOUR_DEBUG_MONITOR", _enabled);
        Environment.SetEnvironmentVariable("SEYMOUR_DEBUG_MONITOR_PORT", _port);
        _client.Dispose();
    }

    /// <summary>
    /// Binding a listener to port 0 makes the OS pick a free loopback port, which is read and then
    /// released so the host can bind it. The port reaches the host only through
    /// SEYMOUR_DEBUG_MONITOR_PORT, and with "0" the disabled test expects a null host back.
    /// </summary>
    private static DebugMonitorHost? Start(string enabled, out int port)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("SEYMOUR_DEBUG_MONITOR", enabled);
        Environment.SetEnvironmentVariable("SEYMOUR_DEBUG_MONITOR_PORT", port.ToString());
        return DebugMonitorHost.TryStartFromEnvironment();
    }

    /// <summary>
    /// Blocks on .Result to keep each test synchronous, and returns the body whatever the status
    /// code, so ok:false answers can be compared as text.
    /// </summary>
    private string Post(int port, string body)
        => _client.PostAsync($"http://127.0.0.1:{port}/api/teleport", new StringContent(body, Encoding.UTF8))
            .Result.Content.ReadAsStringAsync().Result;

    [Fact]
    public void StateIsEmptyUntilPublishedThenCarriesThePayload()
    {
        using var host = Start("1", out int port);
        string url = $"http://127.0.0.1:{port}/api/state";
        Assert.Equal("{}", _client.GetStringAsync(url).Result);

        host!.Publish(new DebugMonitorPayload { PlayerRoomId = 1, PlayerX = 100, Lives = 3 });
        string state = _client.GetStringAsync(url).Result;
        Assert.Contains("\"playerRoomId\":1", state);
        Assert.Contains("\"playerX\":100", state);
    }

    [Fact]
    public void TeleportIsQueuedAndBadBodiesAnswerOkFalse()
    {
        using var host = Start("1", out int port);
        // The teleport queue is static, so entries left by earlier tests are drained first;
        // otherwise the dequeue below could see one of them instead of this post.
        while (DebugTeleportQueue.TryDequeue(out _, out _, out _)) { }

        // The body mixes "RoomId" with lower-case "x" and "y", and the entry that comes out of the
        // queue still carries room 1 and position 100, 150.
        Assert.Equal("{\"ok\":true,\"queued\":true}", Post(port, "{\"RoomId\":1,\"x\":100,\"y\":150}"));
        Assert.True(DebugTeleportQueue.TryDequeue(out int room, out float x, out float y));
        Assert.Equal((1, 100f, 150f), (room, x, y));

        Assert.StartsWith("{\"ok\":false,\"error\":", Post(port, "hello"));
        Assert.Equal("{\"ok\":false,\"error\":\"Invalid body length\"}", Post(port, ""));
        // Neither bad body may leave an entry behind, so the queue must be empty after both failed
        // posts.
        Assert.False(DebugTeleportQueue.TryDequeue(out _, out _, out _));
    }

    [Fact]
    public void OtherRequestsAnswer405()
    {
        using var host = Start("1", out int port);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, _client.GetAsync($"http://127.0.0.1:{port}/api/teleport").Result.StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, _client.PostAsync($"http://127.0.0.1:{port}/api/state", new StringContent("{}")).Result.StatusCode);
    }

    [Fact]
    public void DisabledMonitorListensNowhere()
    {
        Assert.Null(Start("0", out int port));
        // With the monitor off, nothing listens on the probed port, so the connection fails, the
        // task faults and .Result throws.
        Assert.ThrowsAny<Exception>(() => _client.GetStringAsync($"http://127.0.0.1:{port}/api/state").Result);
    }
}
