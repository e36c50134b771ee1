// Stand-in for two servers that cannot be had here: the cloud licence API
// (CloudLicenseApiClient posts to {base}/activate and {base}/verify) and the
// update-manifest server (UpdateCheckService GETs the manifest URL).
// As the licence API it ALWAYS refuses: activate never succeeds or returns a
// token, verify always answers "invalid". The manifest route serves whatever
// text the server holds (it may be invalid JSON). Anything else gets 404.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ReceiptAssistant.Stubs;

public sealed class LicenseUpdateStubServer : IDisposable
{
    private const string LicensePath = "/v1/license";
    private const string ManifestPath = "/update/manifest.json";
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public LicenseUpdateStubServer(string manifestText = "")
    {
        ManifestText = manifestText;
        _root = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(_root + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string ManifestText { get; set; }
    public string LicenseApiBaseUrl => _root + LicensePath;
    public string ManifestUrl => _root + ManifestPath;

    /// <summary>Returns a loopback URL on a port with nothing listening.</summary>
    public static string UnboundUrl(string path) => $"http://127.0.0.1:{FreePort()}{path}";

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Handle(ctx); }
            catch { /* client went away */ }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var method = ctx.Request.HttpMethod;
        var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        var (status, body, type) = (method, path) switch
        {
            ("POST", LicensePath + "/activate") =>
                (200, "{\"success\":false,\"message\":\"激活被拒绝（本地替身服务器）\"}", "application/json"),
            ("POST", LicensePath + "/verify") =>
                (200, "{\"valid\":false,\"message\":\"订阅无效（本地替身服务器）\"}", "application/json"),
            ("GET", ManifestPath) => (200, ManifestText, "application/json"),
            _ => (404, "", "text/plain"),
        };
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type + "; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
