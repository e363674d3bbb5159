// Stand-in for the release feed (GitHub's "list releases" API) that 002's /sain/updates page reads:
// GET /releases answers with the releases in a small feed file (releases.json beside the program, or --feed <path>),
// read on every request so edits show up on the page's Refresh. Listens on 127.0.0.1:5380 unless --urls says otherwise.
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5380");

var app = builder.Build();
var feed = app.Configuration["feed"] ?? Path.Combine(AppContext.BaseDirectory, "releases.json");

app.MapGet("/releases", () => Results.Text(File.ReadAllText(feed), "application/json"));

app.Run();
