// Stand-in for the servers that FileUploaderApp talks to and that can't be reached here: the program's own
// server (/own), temp.sh (/tempsh), dro.pm (/dropm) and catbox.moe (/catbox), each under a path prefix of its
// own and speaking its protocol as Form1 reads it. Each upload is kept under --store (else a new temporary
// folder) as service/id/name and served back at the URL answered for it. The own server's one account is
// given with --user and --password. FileUploaderApp.exe.config beside this file points the program here.
// Run: dotnet run --project stubs -- --urls http://127.0.0.1:5099 --user demo --password demo
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = long.MaxValue);
var app = builder.Build();
string store = app.Configuration["store"] ?? Directory.CreateTempSubdirectory("stubs").FullName;
var droSecrets = new ConcurrentDictionary<string, string>();
var sessions = new ConcurrentDictionary<string, string>();

async Task<string> Keep(HttpRequest request, string service, IFormFile file, string id = null)
{
    id ??= Guid.NewGuid().ToString("N")[..8];
    string folder = Directory.CreateDirectory(Path.Combine(store, service, id)).FullName;
    using (var output = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName))))
    {
        await file.CopyToAsync(output);
    }
    return $"{request.Scheme}://{request.Host}/{service}/{id}";
}

app.MapGet("/{service}/{id}", (string service, string id) =>
{
    string folder = Path.Combine(store, service, id);
    return Directory.Exists(folder) ? Results.File(Directory.GetFiles(folder)[0], "application/octet-stream") : Results.NotFound();
});

app.MapPost("/own/upload", async (HttpRequest request) =>
    Results.Json(new { file_url = await Keep(request, "own", (await request.ReadFormAsync()).Files["file"]) }));

app.MapPost("/own/login", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    string user = app.Configuration["user"];
    if (user == null || form["username"] != user || form["password"] != app.Configuration["password"])
    {
        return Results.Unauthorized();
    }
    string session = Guid.NewGuid().ToString("N");
    sessions[session] = user;
    context.Response.Cookies.Append("session", session);
    return Results.Ok();
});

app.MapGet("/own/login/test", (HttpRequest request) =>
    Results.Json(new { loggedIn = request.Cookies["session"] is string session && sessions.ContainsKey(session) }));

app.MapPost("/tempsh/upload", async (HttpRequest request) =>
    await Keep(request, "tempsh", (await request.ReadFormAsync()).Files["file"]));

app.MapPost("/catbox/user/api.php", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return form["reqtype"] == "fileupload" ? Results.Text(await Keep(request, "catbox", form.Files["fileToUpload"])) : Results.BadRequest();
});

app.MapGet("/dropm/api/v1/allocate", () =>
{
    string secret = Guid.NewGuid().ToString("N"), suffix = Guid.NewGuid().ToString("N")[..6];
    droSecrets[secret] = suffix;
    return Results.Json(new[] { secret, suffix });
});

app.MapPost("/dropm/fileman.php", async (HttpRequest request, string secret) =>
{
    if (!droSecrets.TryRemove(secret, out string suffix))
    {
        return "0";
    }
    await Keep(request, "dropm", (await request.ReadFormAsync()).Files["f"], suffix);
    return "1";
});

app.Run();
