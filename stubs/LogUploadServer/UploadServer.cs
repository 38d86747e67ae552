// Stands in for the log upload server, which can't be reached from here. It takes the plugin's
// multipart POST (fields file and filename, header X-API-KEY) on 127.0.0.1 at a free port, stores
// the zip under the given name in its folder and answers {"success":…,"message":…}.
namespace LogUploadServer
{
    public sealed class UploadServer : IAsyncDisposable
    {
        private UploadServer(WebApplication app, string folder)
        {
            App = app;
            Folder = folder;
        }

        public WebApplication App { get; }

        public string Folder { get; }

        public string UploadUrl => App.Urls.First() + "/logfiles/upload.php";

        public static async Task<UploadServer> StartAsync(string folder, Action<string> print)
        {
            Directory.CreateDirectory(folder);
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.MapPost("/logfiles/upload.php", async (HttpRequest request) =>
            {
                var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
                if (file == null || file.Length == 0) return Results.Json(new { success = false, message = "No file, or an empty one, was sent." });
                if (string.IsNullOrEmpty(request.Headers["X-API-KEY"])) return Results.Json(new { success = false, message = "No X-API-KEY header was sent." });
                string name = Path.GetFileName(request.Form["filename"].FirstOrDefault() ?? file.FileName);
                using (var stored = File.Create(Path.Combine(folder, name)))
                {
                    await file.CopyToAsync(stored);
                }
                print($"Stored {name} ({file.Length} bytes)");
                return Results.Json(new { success = true, message = $"Stored {name}." });
            });
            await app.StartAsync();
            return new UploadServer(app, folder);
        }

        public ValueTask DisposeAsync() => App.DisposeAsync();
    }
}
