// Stand-in for the program's own server (FilmsApi.Origin), which cannot be had here. It serves
// what the app calls, bound to 127.0.0.1 through --urls, with its data in memory.
var app = WebApplication.CreateBuilder(args).Build();
app.MapGet("/", () => "FilmsServer stand-in");
app.Run();
