using System.Net;
using System.Net.Sockets;
using System.Text;
using norveRio;
using Xunit;

namespace GalleZo.Tests;

public class HttpClientTests
{
    static readonly HashSet<HttpStatusCode> successStatus = [HttpStatusCode.OK, HttpStatusCode.Unauthorized];

    internal static int freePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Answers every request with the given status and body and keeps what it received.
    /// </summary>
    sealed class Listener : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly string domain;
        public readonly List<(string method, string path, string? auth, string contentType, string body)> received = new();

        public Listener(HttpStatusCode status, string body)
        {
            domain = $"127.0.0.1:{freePort()}";
            listener.Prefixes.Add($"http://{domain}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream);
                    lock (received)
                        received.Add((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, context.Request.Headers["__auth"], context.Request.ContentType ?? "", reader.ReadToEnd()));
                    context.Response.StatusCode = (int)status;
                    context.Response.AddHeader("Hash", "123");
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    [Fact]
    public async Task request_sends_header_and_body_and_reads_the_answer()
    {
        using var server = new Listener(HttpStatusCode.OK, "answer");
        var context = new wHttpClientContext { requestContent = "_storeId=S1", requestTimeout = 5000 };
        context.addRequestHeader("__auth", "AB12");

        await wHttpClient.request("http", new wDomainSet([server.domain]), "/Manager/StoreGet", successStatus, context);

        Assert.Equal(HttpStatusCode.OK, context.responseStatusCode);
        Assert.Equal("answer", Encoding.UTF8.GetString(context.responseContentBytes!));
        Assert.Equal("123", context.tryGetFirstResponseHeader("hash"));
        var request = Assert.Single(server.received);
        Assert.Equal(("POST", "/Manager/StoreGet", "AB12", "_storeId=S1"), (request.method, request.path, request.auth, request.body));
        Assert.StartsWith("application/x-www-form-urlencoded", request.contentType);
    }

    [Fact]
    public async Task failover_skips_dead_and_unlisted_answers_and_remembers_the_domain()
    {
        using var failing = new Listener(HttpStatusCode.BadGateway, "");
        using var good = new Listener(HttpStatusCode.Unauthorized, "");
        var domainSet = new wDomainSet([$"127.0.0.1:{freePort()}", failing.domain, good.domain]);
        var context = new wHttpClientContext { requestTimeout = 5000 };

        await wHttpClient.request("http", domainSet, "/Manager/Login", successStatus, context);

        Assert.Equal(HttpStatusCode.Unauthorized, context.responseStatusCode);
        Assert.Equal(good.domain, domainSet.lastDomain);
        Assert.Single(failing.received);

        await wHttpClient.request("http", domainSet, "/Manager/Login", successStatus, context);
        Assert.Single(failing.received);
        Assert.Equal(2, good.received.Count);
    }

    [Fact]
    public async Task no_answer_gives_status_zero()
    {
        var context = new wHttpClientContext { requestTimeout = 5000 };
        await wHttpClient.request("http", new wDomainSet([$"127.0.0.1:{freePort()}"]), "/Manager/Login", successStatus, context);
        Assert.Equal((HttpStatusCode)0, context.responseStatusCode);
        Assert.Null(context.responseContentBytes);

        var single = await wHttpClient.request($"http://127.0.0.1:{freePort()}/x");
        Assert.Equal((HttpStatusCode)0, single.responseStatusCode);
    }
}
