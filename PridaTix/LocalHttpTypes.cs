/*
 * Lets one request handler run under either HttpListener or Kestrel by wrapping each server's
 * request and response in a common shape. PortableHttp hosts Kestrel on loopback, converts each
 * request with FromKestrel, calls ready once the server has started, and keeps running until the
 * token is cancelled.
 */
using System.Collections.Specialized;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Net;

namespace PridaTix;
internal sealed class LocalHttpContext {
    public required LocalHttpRequest Request { get; init; }
    public required LocalHttpResponse Response { get; init; }
    public static LocalHttpContext FromListener(HttpListenerContext c) => new() { Request = new(c.Request.Headers, c.Request.HttpMethod, c.Request.Url, c.Request.ContentType, c.Request.ContentLength64, c.Request.InputStream), Response = new(c.Response) };
    public static LocalHttpContext FromKestrel(HttpContext c) {
        // Several values of one header are joined by StringValues.ToString into a single
        // comma-separated string.
        var headers = new NameValueCollection(); foreach (var h in c.Request.Headers) headers[h.Key] = h.Value.ToString();
        // Only the path is carried into the Url, on a fixed loopback origin, and a missing length
        // becomes -1, as HttpListener reports an unknown length.
        return new() { Request = new(headers, c.Request.Method, new("http://127.0.0.1:17321" + c.Request.Path), c.Request.ContentType, c.Request.ContentLength ?? -1, c.Request.Body), Response = new(c.Response) };
    }
}
internal sealed class LocalHttpHeaders { private readonly Action<string, string> writer; public LocalHttpHeaders(Action<string, string> write) => writer = write; public string this[string name] { set => writer(name, value); } }
internal sealed class LocalHttpResponse {
    /// <summary>
    /// Exactly one of these is set, by the constructor used, and every setter writes to the
    /// listener when present and otherwise to Kestrel.
    /// </summary>
    private readonly HttpListenerResponse? listener; private readonly HttpResponse? kestrel;
    public LocalHttpHeaders Headers { get; }
    public LocalHttpResponse(HttpListenerResponse r) { listener = r; Headers = new((k, v) => r.Headers[k] = v); }
    public LocalHttpResponse(HttpResponse r) { kestrel = r; Headers = new((k, v) => r.Headers[k] = v); }
    public int StatusCode { set { if (listener != null) listener.StatusCode = value; else kestrel!.StatusCode = value; } }
    public string ContentType { set { if (listener != null) listener.ContentType = value; else kestrel!.ContentType = value; } }
    public long ContentLength64 { set { if (listener != null) listener.ContentLength64 = value; else kestrel!.ContentLength = value; } }
    public Stream OutputStream => listener?.OutputStream ?? kestrel!.Body;
    /// <summary>
    /// Kestrel flushes the response and completes it when the handler returns, without closing
    /// the connection; the listener closes it.
    /// </summary>
    public Task CloseAsync() { if (listener != null) { listener.Close(); return Task.CompletedTask; } return kestrel!.Body.FlushAsync(); }
}
internal static class PortableHttp {
    public static async Task RunAsync(int port, Func<LocalHttpContext, Task> handle, Action ready, CancellationToken token) {
        // Clearing configuration sources and logging providers keeps the host from reading outside
        // settings or writing logs.
        var builder = new WebHostBuilder().ConfigureAppConfiguration(c => c.Sources.Clear()).ConfigureLogging(l => l.ClearProviders());
        builder.UseKestrel(o => {
            // Requests beyond these limits, such as a body over 4096 bytes or more than 32
            // headers, are rejected by Kestrel before the handler runs.
            o.AddServerHeader = false; o.Limits.MaxRequestBodySize = 4096; o.Limits.MaxRequestHeaderCount = 32; o.Limits.MaxRequestHeadersTotalSize = 8192; o.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
            // Bound to loopback only, HTTP/1.1 (Kestrel 2.3 serves only HTTP/1.x here).
            o.Listen(IPAddress.Loopback, port);
        });
        // Every method and path reaches the same handler.
        builder.Configure(a => a.Run(c => handle(LocalHttpContext.FromKestrel(c))));
        var app = builder.Build();
        try {
            // If start fails, for example because the port is taken, ready never runs and the
            // exception propagates after disposal.
            await app.StartAsync(token); ready();
            // Stopping with no token lets shutdown finish even though the wait token is already
            // cancelled.
            try { await Task.Delay(Timeout.Infinite, token); } catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            await app.StopAsync(CancellationToken.None);
        } finally { app?.Dispose(); }
    }
}
