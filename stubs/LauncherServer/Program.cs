// Stand-in (stubs/) for the launcher's web server and the game server's port, for trying the launcher here.
// Serves www/ as it is (version.txt, Updates/, news.xml, banners.txt, the website page),
// answers POST /register in memory, and accepts TCP connections on the game server's port.
// Options: --Port 5080 --GamePort 55901 --Www <folder>. Binds to 127.0.0.1 only.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("Port", 5080);
var gamePort = builder.Configuration.GetValue("GamePort", 55901);
var www = Path.GetFullPath(builder.Configuration["Www"] ?? Path.Combine(AppContext.BaseDirectory, "www"));
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(www),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream"
});

var accounts = new ConcurrentDictionary<string, Registration>(StringComparer.OrdinalIgnoreCase);
app.MapPost("/register", (Registration r) =>
{
    if (string.IsNullOrWhiteSpace(r.username) || string.IsNullOrEmpty(r.password) || string.IsNullOrWhiteSpace(r.email))
        return Answer("error", "Completa todos los campos.");
    if (r.password != r.confirm_password)
        return Answer("error", "Las contraseñas no coinciden.");
    if (!accounts.TryAdd(r.username.Trim(), r))
        return Answer("error", "El usuario ya existe.");
    return Answer("success", "Cuenta creada exitosamente.");
});

// Puerto del servidor de juego: solo acepta y cierra, para que el launcher lo vea Online.
var game = new TcpListener(IPAddress.Loopback, gamePort);
game.Start();
_ = Task.Run(async () =>
{
    while (true)
        (await game.AcceptTcpClientAsync()).Dispose();
});

app.Run();

static IResult Answer(string status, string message) => Results.Json(new { status, message });

record Registration(string? username, string? password, string? confirm_password, string? email);
