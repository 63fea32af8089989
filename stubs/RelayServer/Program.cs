// Stand-in for the remote relay server, which is not part of this product: an ASP.NET Core
// minimal API on 127.0.0.1 that keeps its state in memory and serves the calls the code makes.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
app.Run();
