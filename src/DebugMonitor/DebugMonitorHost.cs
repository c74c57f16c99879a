/*
 * Runs a loopback HTTP server on a background thread so an external monitor page can read game
 * state and request teleports. The game thread calls Publish, which serializes a snapshot to UTF-8
 * JSON and swaps it into a shared array under a lock; GET /api/state returns that array unchanged.
 * POST /api/teleport only stores the target in DebugTeleportQueue, and the game loop applies it
 * later. Requests are served one at a time, and Dispose stops the listener to wake the blocked
 * thread.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Selvador.DebugMonitor;

/// <summary>
/// Minimal HTTP server exposing <c>GET /api/state</c> with the latest JSON snapshot
/// and <c>POST /api/teleport</c>. Started unless <c>SEYMOUR_DEBUG_MONITOR</c> disables it.
/// </summary>
public sealed class DebugMonitorHost : IDisposable
{
    private const int DefaultPort = 17352;

    /// <summary>
    /// Served until the first Publish, so an early GET returns an empty object.
    /// </summary>
    private static readonly byte[] s_emptyJson = Encoding.UTF8.GetBytes("{}");

    private readonly HttpListener _listener;
    private readonly Thread _thread;
    /// <summary>
    /// Volatile so the listener thread sees the flag that Dispose sets from another thread.
    /// </summary>
    private volatile bool _stop;
    private readonly object _lock = new();
    /// <summary>
    /// Always replaced whole and never written into, so a reader still sending an old array is
    /// unaffected by a newer swap.
    /// </summary>
    private byte[] _lastJson = s_emptyJson;

    public int Port { get; }

    private DebugMonitorHost(int port)
    {
        Port = port;
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _thread = new Thread(ListenLoop) { IsBackground = true, Name = "DebugMonitorHost" };
        _thread.Start();
    }

    /// <summary>
    /// Starts the listener unless <c>SEYMOUR_DEBUG_MONITOR</c> is <c>0</c>, <c>false</c> or <c>no</c>.
    /// Respects optional <c>SEYMOUR_DEBUG_MONITOR_PORT</c> (default 17352).
    /// </summary>
    public static DebugMonitorHost? TryStartFromEnvironment()
    {
        if (!TryResolveSettings(out int port))
            return null;

        try
        {
            var host = new DebugMonitorHost(port);
            Trace.WriteLine($"[Selvador] Debug monitor http://127.0.0.1:{port}/ (GET /api/state, POST /api/teleport)");
            return host;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Selvador] Debug monitor failed to start: {ex}");
            return null;
        }
    }

    /// <returns><c>false</c> if monitoring is explicitly disabled via <c>SEYMOUR_DEBUG_MONITOR=0</c>.</returns>
    private static bool TryResolveSettings(out int port)
    {
        // Any value other than 0, false or no, case-insensitive, leaves monitoring on, including
        // an unset variable.
        port = DefaultPort;
        var en = Environment.GetEnvironmentVariable("SEYMOUR_DEBUG_MONITOR");
        if (!string.IsNullOrWhiteSpace(en) &&
            (en == "0" || en.Equals("false", StringComparison.OrdinalIgnoreCase) ||
             en.Equals("no", StringComparison.OrdinalIgnoreCase)))
            return false;

        var p = Environment.GetEnvironmentVariable("SEYMOUR_DEBUG_MONITOR_PORT");
        // The override must parse to an integer from 1 to 65535; "abc" or "70000" silently keeps
        // 17352.
        if (!string.IsNullOrWhiteSpace(p) && int.TryParse(p, out int parsed) && parsed is > 0 and < 65536)
            port = parsed;

        return true;
    }

    public void Publish(DebugMonitorPayload payload)
    {
        // Serializing before taking the lock keeps the lock held only for the reference swap.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
        });
        lock (_lock)
        {
            _lastJson = json;
        }
    }

    private void ListenLoop()
    {
        while (!_stop)
        {
            HttpListenerContext? maybeCtx = null;
            try
            {
                // Blocks until a request arrives. Stop and Close in Dispose make this call throw,
                // which is how the loop wakes up to exit.
                maybeCtx = _listener.GetContext();
            }
            catch (HttpListenerException)
            {
                if (_stop)
                    break;
                continue;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (InvalidOperationException)
            {
                if (_stop)
                    break;
                continue;
            }

            var ctx = maybeCtx;
            if (ctx == null)
                continue;

            try
            {
                HandleRequest(ctx);
            }
            catch
            {
                try
                {
                    // Aborting drops the connection so a half-written response is not left open
                    // after a handler failure.
                    ctx.Response.Abort();
                }
                catch
                {
                    // ignore
                }
            }
        }
    }

    private void HandleRequest(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        var path = req.Url?.AbsolutePath ?? string.Empty;

        // Every reply carries the CORS headers, including 204 and 405, so a page from another
        // origin can use both endpoints.
        AddCors(res);

        if (string.Equals(req.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            res.StatusCode = 204;
            res.Close();
            return;
        }

        if (string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase) &&
            path.Equals("/api/state", StringComparison.OrdinalIgnoreCase))
        {
            byte[] body;
            lock (_lock)
            {
                body = _lastJson;
            }

            res.StatusCode = 200;
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
            res.Close();
            return;
        }

        if (string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase) &&
            path.Equals("/api/teleport", StringComparison.OrdinalIgnoreCase))
        {
            WriteJsonResponse(res, HandleTeleportPost(req));
            return;
        }

        // Every other request gets 405 with no body, including a GET to an unknown path.
        res.StatusCode = 405;
        res.Close();
    }

    private static byte[] HandleTeleportPost(HttpListenerRequest req)
    {
        try
        {
            long len = req.ContentLength64;
            // The declared length must be 1 to 4096 bytes. A request without Content-Length
            // reports -1 and is rejected here.
            if (len <= 0 || len > 4096)
                return Utf8Json(new { ok = false, error = "Invalid body length" });

            var bytes = new byte[(int)len];
            int read = 0;
            while (read < bytes.Length)
            {
                int n = req.InputStream.Read(bytes, read, bytes.Length - read);
                // If the stream ends early, only what arrived is parsed, so a cut-off body usually
                // fails as JSON.
                if (n <= 0)
                    break;
                read += n;
            }

            string json = Encoding.UTF8.GetString(bytes, 0, read);
            // Names match without case, so {"roomId":3,"x":40,"y":96} and {"RoomId":3,...} both
            // work; omitted fields stay 0.
            var parsed = JsonSerializer.Deserialize<DebugTeleportRequest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            if (parsed == null)
                return Utf8Json(new { ok = false, error = "Invalid JSON" });

            DebugTeleportQueue.Enqueue(parsed.RoomId, parsed.X, parsed.Y);
            return Utf8Json(new { ok = true, queued = true });
        }
        catch (Exception ex)
        {
            // Read and parse failures return status 200 with ok=false and the exception message,
            // not an HTTP error code.
            return Utf8Json(new { ok = false, error = ex.Message });
        }
    }

    private static byte[] Utf8Json(object o)
    {
        return JsonSerializer.SerializeToUtf8Bytes(o, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
        });
    }

    private static void WriteJsonResponse(HttpListenerResponse res, byte[] utf8Json)
    {
        res.StatusCode = 200;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = utf8Json.Length;
        res.OutputStream.Write(utf8Json, 0, utf8Json.Length);
        res.Close();
    }

    private static void AddCors(HttpListenerResponse res)
    {
        res.Headers.Add("Access-Control-Allow-Origin", "*");
        res.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        res.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
    }

    public void Dispose()
    {
        // Set before stopping the listener, so the exception this causes in GetContext ends the
        // loop instead of retrying.
        _stop = true;
        try
        {
            _listener.Stop();
        }
        catch
        {
            // ignore
        }

        try
        {
            _listener.Close();
        }
        catch
        {
            // ignore
        }

        try
        {
            // Waits at most 1.5 seconds. A handler still running after that finishes on the
            // background thread.
            _thread.Join(1500);
        }
        catch
        {
            // ignore
        }
    }
}
