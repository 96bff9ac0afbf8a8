extern alias stub;
using System.Net;
using System.Net.Sockets;
using norveRio;
using Syravan;

namespace GalleZo.Tests;

/// <summary>
/// The web server stand-in (stubs/ManagerServer) started on a loopback port, and the program's
/// request forms for logging in and registering.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    public static readonly HashSet<HttpStatusCode> successStatus = [HttpStatusCode.OK, HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden, HttpStatusCode.NotFound, HttpStatusCode.Conflict];
    public static readonly wEncDec encDec = new();

    readonly Microsoft.AspNetCore.Builder.WebApplication app;
    public readonly wDomainSet domainSet;

    StandIn(Microsoft.AspNetCore.Builder.WebApplication app, string domain)
    {
        this.app = app;
        domainSet = new wDomainSet([domain]);
    }

    public static async Task<StandIn> start()
    {
        string domain = $"127.0.0.1:{freePort()}";
        var app = stub::ManagerServer.ManagerServerApp.build(["--urls", $"https://{domain}"]);
        await app.StartAsync();
        return new StandIn(app, domain);
    }

    internal static int freePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    /// <summary>
    /// The __auth value of LoginWindow: the encrypted id (trimmed, lower case) and password.
    /// </summary>
    public static string auth(string id, string pw) => encDec.encryptStr("_id=" + encDec.encryptStr(id.Trim().ToLowerInvariant()) + "&pw=" + encDec.encryptStr(pw));

    public async Task<wHttpClientContext> call(string path, string? auth, string? content = null, bool json = false)
    {
        var context = new wHttpClientContext { requestContent = content, requestTimeout = 10000 };
        if (json)
            context.requestContentType = "application/json";
        if (auth != null)
            context.addRequestHeader("__auth", auth);
        return await wHttpClient.request("https", domainSet, path, successStatus, context);
    }

    /// <summary>
    /// ManagerWindow's register/edit request and what it reads of the answer: type 0 (register me),
    /// or with the logged-in manager's auth as admin, type 1 (register another under boss), 2 (edit
    /// me) or 3 (edit another); 1 and 3 send the manager type, as the window does.
    /// </summary>
    public async Task<(NetworkCredentialStatus status, RegisterResult result)> register(string id, string pw, string tel, string? admin = null, string boss = "boss", ManagerType managerType = ManagerType.Admin, int type = 1)
    {
        var form = new Dictionary<string, string> { { "type", admin == null ? "0" : type.ToString() }, { "id", id }, { "pw", pw }, { "name", "관리자" }, { "tel", tel } };
        if (admin != null && type == 1)
            form.Add("_bossId", boss);
        if (admin != null && type is 1 or 3)
            form.Add("managerType", ((int)managerType).ToString());
        var context = new wHttpClientContext("Manager/Register", BuilderObject.format(form));
        await context.run(admin, domainSet, successStatus);
        return (context.result.status, BuilderObject.parse(context.resultString));
    }
}
