/*
 * Stands in for a remote HTTP server in tests by listening on a free loopback port and answering
 * every request from a background loop with the current Status and a UTF-8 JSON Body, which tests
 * may change between calls; Dispose closes the listener and so ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorviRex.Tests.App;

/// <summary>Plays the NorviRex server on 127.0.0.1: every request gets the status and body set last.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalServer()
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    public string Url { get; }
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
    public string Body { get; set; } = "{}";

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused port, which is read back and then released so
    /// HttpListener can take it.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                // Closing the listener makes the pending wait throw, and returning here ends the
                // loop without an unobserved error.
                return;
            }
            // Body and Status are read per request, so a change made by a test applies to the next
            // response.
            var bytes = Encoding.UTF8.GetBytes(Body);
            context.Response.StatusCode = (int)Status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
