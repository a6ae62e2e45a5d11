/*
 * Serves HTTP on a loopback port for a single test. The constructor picks a port, starts the
 * listener and runs a background loop. For each request the loop reads the body, records the path
 * and body in Requests, and writes back the handler's status and body as JSON. Dispose closes the
 * listener, which makes the pending GetContextAsync throw and ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SshTunnelManager.Tests;

/// <summary>A small HTTP server on 127.0.0.1 for one test: answers each request with the handler's status and body.</summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalHttpServer(Func<string, string, (int Status, string Body)> handler)
    {
        // Binding a TcpListener to port 0 lets the OS choose a free port. The probe is stopped at
        // once so HttpListener can take that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                // The path and body are recorded before the handler runs, so tests can count
                // requests by their path.
                Requests.Add((context.Request.Url!.AbsolutePath, body));
                var (status, responseBody) = handler(context.Request.Url.AbsolutePath, body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                // The handler's body is sent as UTF-8 bytes. Closing the response lets the client
                // see it as complete.
                var bytes = Encoding.UTF8.GetBytes(responseBody);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public List<(string Path, string Body)> Requests { get; } = [];

    public void Dispose() => _listener.Close();
}
