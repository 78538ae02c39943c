// Stand-in for the Lemon Squeezy licence server (https://api.lemonsqueezy.com/v1/licenses),
// which cannot be reached from here. It knows no licence key and always refuses:
// POST …/activate and POST …/validate answer 404. Listens on 127.0.0.1, port from the
// first argument (default 8787). Point AmbientFlow at it with
// AMBIENTFLOW_LICENSE_API=http://127.0.0.1:8787/v1/licenses
using System.Net;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in listening on http://127.0.0.1:{port}/ (refuses every key)");

while (true)
{
    var context = await listener.GetContextAsync();
    string path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
    string? body = context.Request.HttpMethod != "POST" ? null
        : path.EndsWith("/activate") ? """{"activated":false,"error":"license_key not found"}"""
        : path.EndsWith("/validate") ? """{"valid":false,"error":"license_key not found","license_key":null}"""
        : null;

    Console.WriteLine($"{context.Request.HttpMethod} {path} -> 404");
    context.Response.StatusCode = 404;
    if (body is not null)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    context.Response.Close();
}
