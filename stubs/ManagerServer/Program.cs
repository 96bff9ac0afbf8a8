// Stand-in for GalleZo's web server. The real server is not in this repository: it is a server
// that commands the stores' machines, so it is not rebuilt. This one keeps managers, stores (with
// their servers, clients, disks and settings) and a log in memory and answers the calls the
// program makes, in the forms the program uses. Start it with
//   dotnet run --project stubs/ManagerServer -- --urls https://127.0.0.1:5080
// and list "127.0.0.1:5080" in the program's GalleZo.json "domains".
using System.Text;

namespace ManagerServer;

public static class ManagerServerApp
{
    public static void Main(string[] args) => build(args).Run();

    public static WebApplication build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var data = new Data();

        app.MapGet("/Home/History", () => page("업데이트 내역", "이 서버는 GalleZo 웹 서버의 대역입니다. 업데이트 내역이 없습니다."));
        app.MapGet("/Home/Term", () => page("이용 약관", "이 서버는 GalleZo 웹 서버의 대역이며, 시험용으로만 씁니다."));
        app.MapPost("/Manager/{name}", async (string name, HttpContext http) => data.handle(name, await Request.read(http)));
        app.UseWebSockets();
        var hub = new Hub(data);
        app.Map("/Wmsc", hub.run);
        return app;
    }

    static IResult page(string title, string text)
    {
        return Results.Content($"<!DOCTYPE html><html lang=\"ko\"><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1><p>{text}</p></body></html>", "text/html; charset=utf-8", Encoding.UTF8);
    }
}
